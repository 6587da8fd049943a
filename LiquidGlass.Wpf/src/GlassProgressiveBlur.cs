/*
 * Draws a veil of blur along one edge by stacking six clipped copies of a backdrop, each blurred
 * in one or more passes and faded by its own gradient mask. Rebuild tears down and recreates every
 * level whenever the edge, size, blur, source, scale override, pass mode or DPI changes, but only
 * once the element is loaded and a backdrop is found. ArrangeOverride then places each level's
 * clip over the band, sizes its intermediate stages and rebuilds masks when the band changes size.
 * Loading finds the scene and registers with it, every layout pass realigns the copies, and
 * unloading unregisters and clears everything.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using LiquidGlass.Core.Effects;
using LiquidGlass.Wpf.Rendering;

namespace LiquidGlass.Wpf;

/// <summary>
/// A blur that ramps up toward an edge like a veil: six copies of the content,
/// each blurred at its own strength and masked to a gradient across the band,
/// so the blur strengthens toward the edge.
///
/// The copies are taken from <see cref="Source"/> when it is set, otherwise
/// from the scene's <see cref="BackdropHost"/>.
/// </summary>
public class GlassProgressiveBlur : FrameworkElement
{
    /// <summary>
    /// The edge the veil runs along. Blur is strongest at this edge and near
    /// enough to nothing at the opposite one.
    /// </summary>
    public static readonly DependencyProperty EdgeProperty =
        DependencyProperty.Register(nameof(Edge), typeof(GlassEdge), typeof(GlassProgressiveBlur),
            new FrameworkPropertyMetadata(GlassEdge.Top,
                FrameworkPropertyMetadataOptions.AffectsMeasure,
                OnBandChanged));

    /// <summary>
    /// The thickness of the band the veil progresses over:
    /// the height for a top or bottom edge, the width for a left or right one.
    /// </summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(GlassProgressiveBlur),
            new FrameworkPropertyMetadata(80d,
                FrameworkPropertyMetadataOptions.AffectsMeasure,
                OnBandChanged),
            value => value is double size && size >= 0 && !double.IsInfinity(size));

    /// <summary>
    /// The strongest blur radius, reached at the edge.
    /// </summary>
    public static readonly DependencyProperty BlurProperty =
        DependencyProperty.Register(nameof(Blur), typeof(double), typeof(GlassProgressiveBlur),
            new FrameworkPropertyMetadata(20d,
                OnBandChanged),
            value => value is double blur && blur >= 0 && blur <= MaxBlur);

    /// <summary>The largest value <see cref="Blur"/> accepts.</summary>
    public const double MaxBlur = 33;

    /// <summary>
    /// What the veil blurs: an explicit element, or the scene's
    /// <see cref="BackdropHost"/> when this is not set.
    /// </summary>
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(nameof(Source), typeof(UIElement), typeof(GlassProgressiveBlur),
            new FrameworkPropertyMetadata(null,
                OnSourceChanged));

    /// <summary>The stops the veil's falloff is sampled at across the band.</summary>
    private const int GradientStops = 32;

    /// <summary>
    /// The only visual child: it holds the hidden stages grid first, then one clip border per level
    /// in order 1 to 6, so later levels draw over earlier ones.
    /// </summary>
    private readonly Grid _host;

    /// <summary>
    /// Opacity 0 keeps the intermediate passes in layout without painting them directly; the bridge
    /// rectangles show them through their brushes.
    /// </summary>
    private readonly Grid _stages;

    /// <summary>
    /// One entry per built level, refilled by Rebuild and emptied by Clear; it stays empty before
    /// load or when there is no backdrop.
    /// </summary>
    private readonly List<Level> _levels;

    /// <summary>
    /// Chooses how passes after the first are chained: nested borders when true, stages with live
    /// brushes when false.
    /// </summary>
    private bool _nestPasses;

    /// <summary>
    /// Found on load and cleared on unload; its BackdropHost is the fallback when Source is not
    /// set.
    /// </summary>
    private GlassScene? _scene;

    /// <summary>
    /// When null, Rebuild asks GlassResolve.Scale for the scale instead.
    /// </summary>
    private double? _scaleOverride;

    static GlassProgressiveBlur()
    {
        // Off by default, so the veil does not take input meant for the content beneath it.
        IsHitTestVisibleProperty.OverrideMetadata(
            typeof(GlassProgressiveBlur), new UIPropertyMetadata(false));
    }

    /// <summary>Creates a progressive blur.</summary>
    public GlassProgressiveBlur()
    {
        _host = new Grid { IsHitTestVisible = false };
        // The stages grid is not added to the host here; Rebuild adds it each time it builds.
        _stages = new Grid { Opacity = 0, IsHitTestVisible = false };
        _levels = [];

        // Registers the host as the sole visual child, which VisualChildrenCount and
        // GetVisualChild must match.
        AddVisualChild(_host);
        // Rebuild does nothing until IsLoaded, so property changes made before load build nothing;
        // OnLoaded does the first build.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>Gets or sets the edge the veil progresses along.</summary>
    public GlassEdge Edge
    {
        get => (GlassEdge)GetValue(EdgeProperty);
        set => SetValue(EdgeProperty, value);
    }

    /// <summary>
    /// Gets or sets the thickness of the band the veil progresses over: the
    /// height for a top or bottom edge, the width for a left or right one.
    /// </summary>
    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    /// <summary>
    /// Gets or sets the strongest blur radius, reached at the edge; nearer the
    /// opposite edge the veil falls off to nothing.
    /// </summary>
    public double Blur
    {
        get => (double)GetValue(BlurProperty);
        set => SetValue(BlurProperty, value);
    }

    /// <summary>
    /// Gets or sets what the veil blurs; when this is not set the scene's
    /// <see cref="BackdropHost"/> is used.
    /// </summary>
    public UIElement? Source
    {
        get => (UIElement?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    /// <summary>
    /// The visual that holds the blurred copies.
    /// </summary>
    internal Visual BrushTarget => _host;

    /// <summary>
    /// Pins the device-to-DIP scale the copies are sized at instead of reading
    /// it from the visual tree.
    /// </summary>
    internal double? ScaleOverride
    {
        get => _scaleOverride;
        set
        {
            // Every set reruns a full Rebuild, even when the value is unchanged.
            _scaleOverride = value;
            Rebuild();
        }
    }

    /// <summary>
    /// When set, passes past the first wrap the previous pass in a plain
    /// border instead of a stage that repeats it through a live brush.
    /// </summary>
    internal bool NestPasses
    {
        get => _nestPasses;
        set
        {
            _nestPasses = value;
            Rebuild();
        }
    }

    /// <summary>The blur radii of each level's passes, in copy order, after the last device-scale resolve.</summary>
    internal IReadOnlyList<IReadOnlyList<double>> LevelRadii
    {
        get
        {
            // A fresh list is built on each read; it is empty when no levels have been built.
            var levels = new List<IReadOnlyList<double>>();
            foreach (var level in _levels)
            {
                levels.Add(level.Radii);
            }

            return levels;
        }
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index)
    {
        if (index != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        return _host;
    }

    /// <summary>
    /// Asks only for the band thickness across the edge and zero along it, leaving the length to
    /// alignment; a top edge with Size 80 measures as (0, 80).
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        _host.Measure(availableSize);

        return Edge is GlassEdge.Top or GlassEdge.Bottom
            ? new Size(0, Size)
            : new Size(Size, 0);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _host.Arrange(new Rect(finalSize));

        var band = Band(finalSize);

        foreach (var level in _levels)
        {
            // The clip is left/top aligned, so the left and top margin position it; for 400x300
            // with a bottom edge and Size 80, the band is (0, 220, 400, 80) and the margin is (0,
            // 220, 0, 0).
            level.Clip.Margin = new Thickness(band.X, band.Y,
                Math.Max(0, finalSize.Width - band.Right),
                Math.Max(0, finalSize.Height - band.Bottom));
            level.Clip.Width = band.Width;
            level.Clip.Height = band.Height;

            // MaskSize starts as Empty, so the first arrange of a new level always builds a mask;
            // after that it is rebuilt only when the band size changes.
            if (level.MaskSize != band.Size)
            {
                level.MaskSize = band.Size;
                level.Clip.OpacityMask = Mask(level.Index, band.Size);
            }

            // Each stage covers the band grown by the level's reach on every side; with reach 10,
            // band (0, 220, 400, 80) becomes (-10, 210, 420, 100).
            var inner = new Rect(band.X - level.Reach, band.Y - level.Reach,
                band.Width + 2 * level.Reach, band.Height + 2 * level.Reach);

            foreach (var stage in level.Stages)
            {
                stage.Margin = new Thickness(inner.X, inner.Y, 0, 0);
                stage.Width = inner.Width;
                stage.Height = inner.Height;
                // With absolute viewbox units and Fill stretch, the brush maps this whole region
                // of the pass onto its bridge rectangle.
                stage.Brush.Viewbox = new Rect(inner.Size);
            }
        }

        return finalSize;
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // The pass radii depend on the device scale, so a DPI change rebuilds every level.
        Rebuild();
    }

    /// <summary>
    /// Puts each copy back under its source.
    /// </summary>
    internal void Realign()
    {
        foreach (var level in _levels)
        {
            level.Copy.Align(level.Copy.Rectangle, level.Copy.Rectangle.RenderSize);
        }
    }

    /// <summary>
    /// Edge, Size and Blur changes all rebuild every level, not just the masks.
    /// </summary>
    private static void OnBandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((GlassProgressiveBlur)d).Rebuild();

    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((GlassProgressiveBlur)d).Rebuild();

    private Rect Band(Size size)
    {
        // The thickness is capped by the element's extent across the edge; Size 80 on a left edge
        // of a 50-wide element gives a band (0, 0, 50, height).
        var thickness = Math.Min(Size,
            Edge is GlassEdge.Top or GlassEdge.Bottom ? size.Height : size.Width);

        // Any edge not listed, including Top, gets the top strip.
        return Edge switch
        {
            GlassEdge.Bottom => new Rect(0, size.Height - thickness, size.Width, thickness),
            GlassEdge.Left => new Rect(0, 0, thickness, size.Height),
            GlassEdge.Right => new Rect(size.Width - thickness, 0, thickness, size.Height),
            _ => new Rect(0, 0, size.Width, thickness)
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The scene is resolved before Rebuild so its BackdropHost can serve as the fallback
        // source.
        _scene = GlassScene.FindScene(this);
        Rebuild();
        // Registration is skipped when the scene reports this element as inside its backdrop.
        if (_scene is not null && !_scene.IsInBackdrop(this))
        {
            _scene.Register(this);
        }

        // Removing the handler first keeps repeated Loaded events from subscribing twice.
        LayoutUpdated -= OnLayoutUpdated;
        LayoutUpdated += OnLayoutUpdated;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        LayoutUpdated -= OnLayoutUpdated;
        // Undoes OnLoaded in reverse: stop realigning, leave the scene, then drop every level.
        _scene?.Unregister(this);
        _scene = null;
        Clear();
    }

    private void OnLayoutUpdated(object? sender, EventArgs e) => Realign();

    /// <summary>
    /// Detaches every level's copy and the stages' brushes from their visuals,
    /// then empties the host.
    /// </summary>
    private void Clear()
    {
        // Each copy is detached and each stage brush loses its visual before the lists and grids
        // are emptied.
        foreach (var level in _levels)
        {
            level.Copy.Detach();
            foreach (var stage in level.Stages)
            {
                stage.Brush.Visual = null;
            }
        }

        _levels.Clear();
        _stages.Children.Clear();
        _host.Children.Clear();
    }

    private void Rebuild()
    {
        Clear();

        // Clear has already run, so with no Source, no scene backdrop, or no load, the old levels
        // are gone and none replace them.
        if ((Source ?? _scene?.BackdropHost) is not { } backdrop || !IsLoaded)
        {
            return;
        }

        var scale = _scaleOverride ?? GlassResolve.Scale(this);

        // The stages grid goes in first, so the level containers added after it draw above it.
        _host.Children.Add(_stages);

        // Copy n is level n's content: its blur is the level's radius, split
        // across its own passes.
        for (var level = 1; level <= 6; level++)
        {
            // The level's total blur comes from GlassProgressive.LevelBlur and is split into
            // passes at the device scale; the number of passes is radii.Length.
            var radii = BlurPasses.Radii(GlassProgressive.LevelBlur(level, Blur), scale);

            // The blurred content needs a margin as wide as the passes reach,
            // plus a small pad that keeps its border outside the clip.
            var reach = BlurPasses.Reach(radii) + 1;
            // Each level owns its own copy of the backdrop, which Clear later detaches.
            var copy = new BackdropCopy(backdrop);
            var chain = new List<Stage>();

            // This tracks the outermost element of the pass chain, starting with the copy's
            // rectangle.
            FrameworkElement content = copy.Rectangle;

            for (var pass = 0; pass < radii.Length; pass++)
            {
                var effect = new BlurEffect
                {
                    Radius = radii[pass],
                    KernelType = KernelType.Gaussian,
                    RenderingBias = RenderingBias.Quality
                };

                // In nested mode each later pass wraps the previous one in a border, so its blur
                // applies to content that is already blurred, with no stages or brushes.
                if (pass > 0 && _nestPasses)
                {
                    content = new Border { Child = content, IsHitTestVisible = false };
                }
                else if (pass > 0)
                {
                    // The stage keeps the previous pass in the hidden grid, where ArrangeOverride
                    // sizes it to the band plus reach.
                    var stage = new Stage(content);
                    chain.Add(stage);
                    _stages.Children.Add(stage);

                    // The rectangle paints the previous pass through the
                    // stage's live brush and carries the next blur.
                    content = new Rectangle { Fill = stage.Brush, IsHitTestVisible = false };
                }

                // The blur goes on whichever element is now outermost; when radii is empty the
                // loop never runs and the rectangle stays unblurred.
                content.Effect = effect;
            }

            // Pad out by the whole reach to keep the content's edge outside the clip.
            content.Margin = new Thickness(-reach);

            // The clip is a plain border; its gradient mask is set at arrange time.
            var container = new Border
            {
                ClipToBounds = true,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Child = content
            };

            // The level keeps what arrange needs: the clip, reach and stages, plus the copy, which
            // Realign and Clear use.
            _levels.Add(new Level(level, container, copy, radii, reach, chain));

            _host.Children.Add(container);
        }

        // Only arrange is invalidated, since the new containers and stages are sized in
        // ArrangeOverride and the desired size does not change.
        InvalidateArrange();
    }

    /// <summary>The gradient mask for one level across the band, oriented to the chosen edge.</summary>
    private Brush Mask(int level, Size band)
    {
        var width = band.Width;
        var height = band.Height;

        // Run from the opposite side toward the edge, so the end of the
        // gradient sits at the edge.
        var (from, to) = Edge switch
        {
            GlassEdge.Bottom => (new Point(0, 0), new Point(0, height)),
            GlassEdge.Left => (new Point(width, 0), new Point(0, 0)),
            GlassEdge.Right => (new Point(0, 0), new Point(width, 0)),
            _ => (new Point(0, height), new Point(0, 0))
        };

        // Absolute mapping puts the start and end points in band coordinates.
        var brush = new LinearGradientBrush
        {
            StartPoint = from,
            EndPoint = to,
            MappingMode = BrushMappingMode.Absolute
        };

        // GradientStops 32 gives 33 stops at offsets 0, 1/32 and so on up to 1; an opacity of 0.5
        // becomes alpha round(127.5) = 128, and only alpha matters in an opacity mask.
        for (var stop = 0; stop <= GradientStops; stop++)
        {
            var offset = (double)stop / GradientStops;
            var opacity = GlassProgressive.LayerOpacity(level, offset);
            brush.GradientStops.Add(new GradientStop(
                Color.FromArgb((byte)Math.Round(opacity * 255), 0, 0, 0), offset));
        }

        // The mask is frozen and never changed; ArrangeOverride replaces it when the band changes
        // size.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// An intermediate pass that holds the previous pass and repeats it
    /// through a live brush.
    /// </summary>
    private sealed class Stage : Border
    {
        public Stage(FrameworkElement pass)
        {
            // Left/top alignment lets ArrangeOverride place the stage by its left and top margin
            // alone.
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;
            IsHitTestVisible = false;
            Child = pass;

            // The brush fills its whole target through Viewport (0, 0, 1, 1); its viewbox is set
            // in ArrangeOverride, and AutoLayoutContent false leaves the pass's layout to the
            // stages grid.
            Brush = new VisualBrush(pass)
            {
                ViewboxUnits = BrushMappingMode.Absolute,
                ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
                Viewport = new Rect(0, 0, 1, 1),
                Stretch = Stretch.Fill,
                TileMode = TileMode.None,
                AutoLayoutContent = false
            };
        }

        /// <summary>Gets the brush that repeats the pass.</summary>
        public VisualBrush Brush { get; }
    }

    /// <summary>Carries one level's clip, copy and band geometry through a rebuild.</summary>
    private sealed class Level
    {
        public Level(int index, Border clip, BackdropCopy copy, double[] radii, double reach,
            List<Stage> stages)
        {
            Index = index;
            Clip = clip;
            Copy = copy;
            Radii = radii;
            Reach = reach;
            Stages = stages;
        }

        /// <summary>Gets the gradiated container whose clip is set to the band at arrange time.</summary>
        public Border Clip { get; }

        /// <summary>Gets the size the current mask was built for; the mask is rebuilt when the band changes size.</summary>
        public Size MaskSize { get; set; } = System.Windows.Size.Empty;

        /// <summary>Gets the copy of the content this level blurs.</summary>
        public BackdropCopy Copy { get; }

        /// <summary>Gets the pass radii this level builds from.</summary>
        public double[] Radii { get; }

        /// <summary>Gets the padding the blur reaches beyond the band.</summary>
        public double Reach { get; }

        /// <summary>Gets the intermediate passes past the first, each carrying a brush.</summary>
        public List<Stage> Stages { get; }

        /// <summary>Gets the level's one-based index.</summary>
        public int Index { get; }
    }
}
