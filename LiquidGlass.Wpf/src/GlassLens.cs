/*
 * Draws a rounded glass panel by stacking copies of the backdrop in a grid and showing them either
 * through a pixel shader, clipped directly, or not at all. Refresh is the hub: it re-reads
 * appearance settings, picks a mode, sizes the lens rectangle, sets host clips and visibility,
 * rebuilds the frost blur chain, pushes shader constants, and rebuilds the backdrop copies when
 * they are marked dirty. The _sourcesDirty flag is shared by Refresh, Realign and
 * InvalidateSources, so copies are rebuilt lazily at most once per pass. On load the lens
 * registers with its scene, and a mode change makes the scene invalidate the other lenses' copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using LiquidGlass.Wpf.Rendering;

namespace LiquidGlass.Wpf;

/// <summary>
/// The element every glass surface is built on.
///
/// It draws one rounded rectangle from copies of what sits behind it. In shader
/// mode those copies pass through the lens shader, which magnifies, tints and
/// lights them; frosted material blurs them first. Where the shader is
/// unavailable the clipped copies are shown directly, and the opaque and
/// high-contrast modes show no copies at all.
/// </summary>
public sealed class GlassLens : FrameworkElement
{
    /// <summary>
    /// Changing the radius re-runs Refresh through OnOpticsChanged, which rebuilds the clips and
    /// the shader constants.
    /// </summary>
    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.Register(nameof(Radius), typeof(GlassRadius), typeof(GlassLens),
            new FrameworkPropertyMetadata(GlassRadius.FromValue(16), OnOpticsChanged));

    /// <summary>
    /// NaN means unset, and ResolvedRefraction then derives a default from the rendered size;
    /// values are checked by GlassSurface.IsRefraction.
    /// </summary>
    public static readonly DependencyProperty RefractionProperty =
        DependencyProperty.Register(nameof(Refraction), typeof(double), typeof(GlassLens),
            new FrameworkPropertyMetadata(double.NaN, OnOpticsChanged), GlassSurface.IsRefraction);

    /// <summary>
    /// Null means untinted; EffectiveTint also treats a colour with zero alpha as untinted.
    /// </summary>
    public static readonly DependencyProperty TintProperty =
        DependencyProperty.Register(nameof(Tint), typeof(Color?), typeof(GlassLens),
            new FrameworkPropertyMetadata(null, OnOpticsChanged));

    /// <summary>
    /// The focus ring only affects the overlay, so a change redraws the overlay instead of running
    /// a full Refresh.
    /// </summary>
    public static readonly DependencyProperty IsFocusRingVisibleProperty =
        DependencyProperty.Register(nameof(IsFocusRingVisible), typeof(bool), typeof(GlassLens),
            new FrameworkPropertyMetadata(false, OnOverlayChanged));

    private const double RimReach = 3d;
    /// <summary>
    /// Converted by BlurPasses.Radii into per-pass blur radii for the current display scale.
    /// </summary>
    private const double FrostSigma = 7.333333333333333;

    static GlassLens()
    {
        // Pointer hit tests skip the lens and its visual children by default, and it never takes
        // keyboard focus unless these are set locally.
        IsHitTestVisibleProperty.OverrideMetadata(typeof(GlassLens), new UIPropertyMetadata(false));
        FocusableProperty.OverrideMetadata(typeof(GlassLens), new FrameworkPropertyMetadata(false));
    }

    /// <summary>
    /// Builds the three children: the copy host, whose root holds the frame around the backdrop
    /// copies, the clip host carrying the shader over its bounds rectangle, and the overlay.
    /// </summary>
    public GlassLens()
    {
        _sources = new Grid();
        // SetFrost swaps the frame's child for the blur chain; without frost it is the copies.
        _frame = new Border { Child = _sources };
        _copyRoot = new Border { Child = _frame };
        _copyHost = new Border { Child = _copyRoot };

        // The brush draws the root, not the host, so the copies still reach the shader while the
        // host is at opacity 0 in shader mode.
        _input = new VisualBrush(_copyRoot)
        {
            ViewboxUnits = BrushMappingMode.Absolute,
            ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
            Viewport = new Rect(0, 0, 1, 1),
            Stretch = Stretch.Fill,
            TileMode = TileMode.None,
            AutoLayoutContent = false,
        };

        // The effect shades only what its element draws, so a transparent rectangle gives it the
        // whole lens rectangle to work over.
        _effectBounds = new Rectangle { Fill = Brushes.Transparent };
        _effectHost = new Border { Child = _effectBounds };
        _clipHost = new Border { Child = _effectHost };
        _overlay = new LensOverlay(this);

        AddVisualChild(_copyHost);
        AddVisualChild(_clipHost);
        AddVisualChild(_overlay);

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public GlassRadius Radius
    {
        get => (GlassRadius)GetValue(RadiusProperty);
        set => SetValue(RadiusProperty, value);
    }

    public double Refraction
    {
        get => (double)GetValue(RefractionProperty);
        set => SetValue(RefractionProperty, value);
    }

    public Color? Tint
    {
        get => (Color?)GetValue(TintProperty);
        set => SetValue(TintProperty, value);
    }

    public bool IsFocusRingVisible
    {
        get => (bool)GetValue(IsFocusRingVisibleProperty);
        set => SetValue(IsFocusRingVisibleProperty, value);
    }

    /// <summary>
    /// Only Refresh assigns this, from ResolveMode.
    /// </summary>
    public GlassLensMode Mode { get; private set; }

    /// <summary>
    /// The explicit refraction, or the default for the rendered size when none
    /// is set.
    /// </summary>
    internal double ResolvedRefraction
    {
        get
        {
            if (!double.IsNaN(Refraction))
                return Refraction;

            return GlassRefraction.Default(RenderSize.Width, RenderSize.Height);
        }
    }

    /// <summary>The rendered rectangle, in this element's own coordinates.</summary>
    internal Rect ShapeBounds => _shapeOverride ?? new Rect(RenderSize);

    internal bool IsDark { get; private set; }

    internal GlassMaterial Material { get; private set; }

    internal bool IncreaseContrast { get; private set; }

    internal Color? EffectiveTint => Tint is { A: > 0 } tint ? tint : null;

    internal Point GlowCenter => _glowCenter;

    internal bool IsNested => _nested;

    internal double Legibility
    {
        get => _legibility;
        set
        {
            // The value is passed through GlassMath.Sat before the comparison, so setting the same
            // stored value again does nothing.
            var sat = GlassMath.Sat(value);

            if (_legibility.Equals(sat))
                return;

            _legibility = sat;
            // Both the shader constants and the overlay read the legibility value, so both are
            // updated.
            UpdateShaderConstants(ShapeBounds);
            _overlay.InvalidateVisual();
        }
    }

    internal double GlowAmount => _glowAmount;

    internal LensOverlay Overlay => _overlay;

    /// <summary>
    /// Each field below is assigned once and reused, and Refresh only toggles their visibility,
    /// clips and effects.
    /// </summary>
    private readonly Border _clipHost;
    private readonly Border _effectHost;
    private readonly Rectangle _effectBounds;
    private readonly VisualBrush _input;
    private readonly Border _copyHost;
    private readonly Border _copyRoot;
    private readonly Border _frame;
    private readonly Grid _sources;
    private readonly LensOverlay _overlay;
    /// <summary>
    /// The wrapping borders of the frost chain beyond its first pass, innermost first.
    /// </summary>
    private readonly List<Border> _frostPasses = [];
    private double[] _frostRadii = [];

    /// <summary>
    /// Kept parallel to _sources.Children: AddLayer adds each copy's rectangle, and ClearSources
    /// clears both lists together.
    /// </summary>
    private readonly List<BackdropCopy> _layers = [];
    private GlassShaderEffect? _shader;
    private GlassScene? _scene;
    private Rect? _shapeOverride;
    private Visual? _localBackdrop;
    private Point _glowCenter;
    private double _glowAmount;
    private bool _sourcesDirty;
    private bool _nested;
    private double _legibility;

    /// <summary>
    /// The rectangle actually rendered. In shader mode it is the shape inflated
    /// by a margin that leaves room for refraction and frost.
    /// </summary>
    private Rect _lensRect;

    /// <summary>
    /// A fixed three-child paint order: backdrop copies, then the shaded clip host, then the
    /// overlay on top.
    /// </summary>
    protected override int VisualChildrenCount => 3;

    internal Visual? LocalBackdrop
    {
        get => _localBackdrop;
        set
        {
            if (ReferenceEquals(_localBackdrop, value))
                return;

            _localBackdrop = value;
            InvalidateSources();
        }
    }

    internal void SetShape(Rect? bounds)
    {
        // A null bounds value falls back to the full RenderSize rectangle through ShapeBounds.
        if (Nullable.Equals(_shapeOverride, bounds))
            return;

        _shapeOverride = bounds;
        Refresh();
    }

    internal void SetGlow(Point center, double amount)
    {
        if (_glowCenter == center && _glowAmount.Equals(amount))
            return;

        _glowCenter = center;
        _glowAmount = amount;
        UpdateGlow();

        // Outside shader mode UpdateGlow returns early, so the overlay is redrawn instead to
        // reflect the new glow values.
        if (Mode != GlassLensMode.Shader)
            _overlay.InvalidateVisual();
    }

    /// <summary>
    /// Marks the backdrop copies stale and refreshes, so they are rebuilt.
    /// </summary>
    internal void InvalidateSources()
    {
        _sourcesDirty = true;
        Refresh();
    }

    /// <summary>
    /// Marks the backdrop copies stale without refreshing anything; the next
    /// <see cref="Realign"/> rebuilds them.
    /// </summary>
    internal void MarkSourcesDirty()
    {
        _sourcesDirty = true;
    }

    internal void Realign()
    {
        // Copies are rebuilt before alignment, so a dirty lens never aligns stale layers.
        if (_sourcesDirty)
            RebuildSources();

        var size = _sources.RenderSize;

        // Skipped until _sources has been arranged with a non-empty size.
        if (size.Width <= 0 || size.Height <= 0)
            return;

        foreach (var layer in _layers)
            layer.Align(_sources, size);
    }

    #region Visual children

    protected override Visual GetVisualChild(int index) => index switch
    {
        0 => _copyHost,
        1 => _clipHost,
        2 => _overlay,
        _ => throw new ArgumentOutOfRangeException(nameof(index)),
    };

    protected override Size MeasureOverride(Size availableSize)
    {
        // The hosts are measured at the lens rectangle, which in shader mode exceeds the shape by
        // the margin. Returning a zero size means the lens asks for no layout space and takes
        // whatever its parent arranges.
        _copyHost.Measure(_lensRect.Size);
        _clipHost.Measure(_lensRect.Size);
        _overlay.Measure(availableSize);
        return default;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // In shader mode _lensRect has a negative origin, so these hosts extend past the element's
        // own bounds.
        _copyHost.Arrange(_lensRect);
        _clipHost.Arrange(_lensRect);
        _input.Viewbox = new Rect(_lensRect.Size);
        _overlay.Arrange(new Rect(finalSize));
        return finalSize;
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        Refresh();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        Refresh();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // Properties that GlassAppearanceTracker reports as appearance inputs trigger a full
        // Refresh.
        if (GlassAppearanceTracker.Affects(e.Property))
            Refresh();
    }

    #endregion

    private static void OnOpticsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((GlassLens)d).Refresh();

    private static void OnOverlayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((GlassLens)d)._overlay.InvalidateVisual();

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        GlassShaderLibrary.EnsureBadShaderHandler();
        GlassSystemSettings.EnsureTierHandler();
        // Unsubscribing first keeps repeated Loaded events from adding duplicate handlers.
        GlassSystemSettings.Changed -= OnSettingsChanged;
        GlassSystemSettings.Changed += OnSettingsChanged;
        GlassSystemSettings.Watch(this);

        var scene = GlassScene.FindScene(this);

        // When the element moves to another scene, it leaves the old one before joining the new
        // one.
        if (!ReferenceEquals(scene, _scene))
        {
            _scene?.Unregister(this);
            _scene = scene;
        }

        // Unloading cleared the copies, so they are rebuilt on every load.
        _sourcesDirty = true;
        Refresh();

        _scene?.Register(this);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // This undoes OnLoaded: the subscription, the scene registration, the copies and the
        // shader. OnLoaded recreates them.
        GlassSystemSettings.Changed -= OnSettingsChanged;
        _scene?.Unregister(this);
        _scene = null;
        ClearSources();
        ReleaseShader();
    }

    /// <summary>
    /// Detaches and releases the shader; it is rebuilt the next time
    /// <see cref="EnsureShader"/> is called.
    /// </summary>
    private void ReleaseShader()
    {
        if (_shader is null)
            return;

        // The effect is detached before release, so the host never holds a released shader.
        _effectHost.Effect = null;
        _shader.Release();
        _shader = null;
    }

    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        // Changed may be raised off the UI thread, so Refresh is marshalled onto this element's
        // dispatcher.
        if (Dispatcher.CheckAccess())
            Refresh();
        else
            Dispatcher.BeginInvoke(Refresh);
    }

    private void Refresh()
    {
        IsDark = GlassResolve.IsDark(this);
        IncreaseContrast = GlassScene.GetIncreaseContrast(this);
        Material = GlassResolve.Material(this);

        var mode = ResolveMode();

        // Other lenses include this one as a layer only in shader or fallback mode, so a mode
        // change also invalidates their copies.
        if (mode != Mode)
        {
            Mode = mode;
            _sourcesDirty = true;
            _scene?.InvalidateSourcesExcept(this);
        }

        var b = ShapeBounds;
        var scale = GlassResolve.Scale(this);
        var frosted = Material == GlassMaterial.Regular;
        var frostRadii = frosted ? BlurPasses.Radii(FrostSigma, scale) : [];
        // The pad is the frost chain's reach plus one, rounded up to whole device pixels at the
        // current scale.
        var frostPad = frosted ? GlassResolve.CeilToPixels(BlurPasses.Reach(frostRadii) + 1, scale) : 0;
        if (mode == GlassLensMode.Shader)
        {
            // The margin leaves room for refraction that reaches past the
            // shape's smaller side.
            var refraction = ResolvedRefraction;
            // Example: refraction 20 on a 100×12 shape gives max(0, 20 − 12) + 2 = 10. A 100×50
            // shape gives 2, which the Math.Max below raises to 3.
            var halo = Math.Max(0, refraction - Math.Min(b.Width, b.Height)) + 2;
            if (frosted)
            {
                // Frost also needs room for the fill kernel's reach.
                halo += 4 * FrostFillKernel.For(IsDark).Spacing + 1;
            }
            var margin = GlassResolve.CeilToPixels(Math.Max(halo, RimReach), scale);

            _lensRect = Inflate(b, margin);
            _effectHost.Effect = EnsureShader();
            // The clip is the shape moved into lens-rectangle coordinates and widened by 3 through
            // GlassGeometry.Inflate, so only the shaded shape shows.
            _clipHost.Clip = GlassGeometry.Inflate(Offset(b, _lensRect), Radius, RimReach);
            _clipHost.Visibility = Visibility.Visible;
            // With opacity 0 the copies stay in the tree but are not drawn directly; the clip host
            // shows the shaded result.
            _copyHost.Opacity = 0;
            _copyHost.Clip = null;
            _copyHost.Visibility = Visibility.Visible;
        }
        else if (mode == GlassLensMode.Fallback)
        {
            _lensRect = b;
            _effectHost.Effect = null;
            _clipHost.Visibility = Visibility.Collapsed;
            _copyHost.Opacity = 1;
            // Here _lensRect equals the shape, so Offset yields a rectangle at the origin and the
            // copies are clipped to the rounded shape.
            _copyHost.Clip = GlassGeometry.Create(Offset(b, _lensRect), Radius);
            _copyHost.Visibility = Visibility.Visible;
        }
        else
        {
            // Opaque and high-contrast modes hide both hosts, leaving only the overlay.
            _lensRect = b;
            _effectHost.Effect = null;
            _clipHost.Visibility = Visibility.Collapsed;
            _copyHost.Visibility = Visibility.Collapsed;
        }

        SetFrost(frostRadii, frostPad);
        UpdateShaderConstants(b);
        _overlay.Refresh();
        InvalidateMeasure();
        InvalidateArrange();

        // Layout is invalidated before the rebuild, and the scene is asked to realign after it, so
        // the new copies get positioned.
        if (_sourcesDirty)
            RebuildSources();

        _scene?.RequestRealign();
    }

    /// <summary>
    /// Chains the frost blur passes: the first blurs the sources directly, and
    /// each further pass wraps the previous one in a border carrying its own
    /// blur. The chain is rebuilt only when the radii change.
    /// </summary>
    private void SetFrost(double[] radii, double pad)
    {
        // The chain is kept when the radii are unchanged, for instance on a refresh at the same
        // scale.
        if (!radii.SequenceEqual(_frostRadii))
        {
            _frostRadii = radii;
            // Each element is detached from its old parent before it is reparented, because a WPF
            // element can have only one parent.
            _frame.Child = null;

            foreach (var pass in _frostPasses)
                pass.Child = null;

            _frostPasses.Clear();

            FrameworkElement source = _sources;

            // Example with three radii: pass 0 blurs _sources itself, and passes 1 and 2 become
            // Border2(Border1(_sources)), which is put in _frame.
            for (var i = 0; i < radii.Length; i++)
            {
                var blur = new BlurEffect
                {
                    Radius = radii[i],
                    KernelType = KernelType.Gaussian,
                    RenderingBias = RenderingBias.Quality,
                };

                if (i == 0)
                {
                    _sources.Effect = blur;
                    continue;
                }

                var pass = new Border { Child = source, Effect = blur };
                _frostPasses.Add(pass);
                source = pass;
            }

            // Without frost the blur left on _sources by an earlier chain is removed.
            if (radii.Length == 0)
                _sources.Effect = null;

            _frame.Child = source;
        }

        // The last pass reaches `pad` beyond the lens region so the blur's
        // edge falls outside it.
        var last = _frostPasses.Count > 0 ? (FrameworkElement)_frostPasses[^1] : _sources;
        last.Margin = new Thickness(-pad);

        // An earlier, shorter chain may have left the pad on _sources, so its margin is reset when
        // it is no longer the outermost element.
        if (!ReferenceEquals(last, _sources))
            _sources.Margin = default;
    }

    private GlassLensMode ResolveMode()
    {
        // High contrast wins over every other mode.
        if (SystemParameters.HighContrast)
            return GlassLensMode.HighContrast;

        var scene = _scene;

        // Without a scene, under reduced transparency, or when this lens is itself in the
        // backdrop, the lens draws as an opaque fill.
        if (scene is null || GlassResolve.ReduceTransparency(this) || scene.IsInBackdrop(this))
            return GlassLensMode.Opaque;

        // Shader mode needs both a render mode that is not forced to Fallback and shader
        // capability; otherwise clipped copies are used.
        return GlassScene.GetRenderMode(this) != GlassRenderMode.Fallback
            && GlassRenderCapability.CanUseShader(this)
            ? GlassLensMode.Shader
            : GlassLensMode.Fallback;
    }

    private GlassShaderEffect? EnsureShader()
    {
        if (_shader is not null)
            return _shader;

        var pixel = GlassShaderLibrary.SurfacePixelShader;

        // With no pixel shader available the effect stays null even in shader mode, and the
        // constant updates then return early.
        if (pixel is null)
            return null;

        _shader = new GlassShaderEffect(pixel) { Input = _input };
        return _shader;
    }

    private void UpdateShaderConstants(Rect shape)
    {
        if (_shader is null || Mode != GlassLensMode.Shader)
            return;

        var parameters = GlassShape.Parameters(shape.Width, shape.Height, Radius);

        // Packs the lens rectangle size (margin included) and the shape size into one vector.
        _shader.LensGeometry = new Point4D(_lensRect.Width, _lensRect.Height, shape.Width, shape.Height);
        _shader.ShapeOptics = new Point4D(parameters.Extent, parameters.Exponent, ResolvedRefraction, 0);
        _shader.MaterialOptics = new Point4D(
            Material == GlassMaterial.Regular ? 1 : 0,
            IsDark ? 1 : 0,
            _nested ? 1 : 0,
            IncreaseContrast ? 1 : 0);
        // Channels are scaled to 0..1, so R = 255 becomes 1.0. The fourth component flags that a
        // tint is present, and no tint sends a zero vector.
        _shader.TintOptics = EffectiveTint is { } tint
            ? new Point4D(tint.R / 255.0, tint.G / 255.0, tint.B / 255.0, 1)
            : new Point4D();

        var fill = FrostFillKernel.For(IsDark);
        // The five fill weights are split across two vectors: four here and the fifth beside the
        // spacing in FillOptics.
        _shader.FillWeights = new Point4D(fill.Weights[0], fill.Weights[1], fill.Weights[2], fill.Weights[3]);
        _shader.FillOptics = new Point4D(fill.Weights[4], fill.Spacing, 0, 0);
        _shader.LegibilityOptics = new Point4D(_legibility, 0, 0, 0);
        UpdateGlow();
    }

    private void UpdateGlow()
    {
        if (_shader is null || Mode != GlassLensMode.Shader)
            return;

        var shape = ShapeBounds;
        var glow = GlassInteractionModel.Glow(shape.Width, shape.Height, IsDark);
        // The glow centre is sent relative to the shape's centre. For a shape at (0, 0, 200, 100)
        // and a glow at (150, 20) this gives (50, −30).
        _shader.GlowOptics = new Point4D(
            _glowCenter.X - (shape.X + shape.Width / 2),
            _glowCenter.Y - (shape.Y + shape.Height / 2),
            glow.Radius,
            _glowAmount);
    }

    private void RebuildSources()
    {
        // The flag is cleared first, so every exit leaves the lens marked clean.
        _sourcesDirty = false;
        ClearSources();

        var scene = _scene;
        var enclosing = EnclosingLenses(scene);
        var nested = enclosing.Count > 0;

        // Nesting is recomputed in every mode, before the early return, and a change updates the
        // shader flag and the overlay.
        if (nested != _nested)
        {
            _nested = nested;
            UpdateShaderConstants(ShapeBounds);
            _overlay.InvalidateVisual();
        }

        if (scene is null || Mode is not (GlassLensMode.Shader or GlassLensMode.Fallback))
            return;

        // The order of layers is their paint order, later layers on top: the scene backdrop, the
        // earlier blur ranges, the enclosing lenses from outermost in, then the local backdrop.
        AddLayer(scene.BackdropHost);

        // Progressive blur ranges painted before this lens contribute their
        // brush target.
        foreach (var range in scene.BackdropLayers)
        {
            if (IsPaintedBefore(range, this, scene))
                AddLayer(range.BrushTarget);
        }

        // A shader or fallback friend contributes its rendered output; opaque
        // and high-contrast ones do not.
        foreach (var lens in enclosing)
        {
            if (lens.Mode is GlassLensMode.Shader or GlassLensMode.Fallback)
                AddLayer(lens);
        }

        if (_localBackdrop is not null)
            AddLayer(_localBackdrop);
    }

    private void AddLayer(Visual target)
    {
        var layer = new BackdropCopy(target);
        _layers.Add(layer);
        _sources.Children.Add(layer.Rectangle);
    }

    private void ClearSources()
    {
        foreach (var layer in _layers)
            layer.Detach();

        _layers.Clear();
        _sources.Children.Clear();
    }

    /// <summary>
    /// The other lenses that are children of this lens's ancestors, up to the
    /// scene, with the outermost first.
    /// </summary>
    private List<GlassLens> EnclosingLenses(GlassScene? scene)
    {
        var lenses = new List<GlassLens>();

        // The walk stops before the scene, or at the tree root when there is no scene. It collects
        // every lens that is a child of an ancestor, and Insert(0) puts those of higher ancestors
        // first.
        for (DependencyObject? node = VisualTreeHelper.GetParent(this);
             node is not null && !ReferenceEquals(node, scene);
             node = VisualTreeHelper.GetParent(node))
        {
            // Nodes that are not Visual are skipped because their children cannot be listed this
            // way.
            if (node is not Visual visual)
                continue;

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++)
            {
                if (VisualTreeHelper.GetChild(visual, i) is GlassLens lens && !ReferenceEquals(lens, this))
                    lenses.Insert(0, lens);
            }
        }

        return lenses;
    }

    /// <summary>
    /// Whether <paramref name="first"/> is painted before <paramref name="second"/>
    /// in the visual tree both descend from, i.e. its content is behind the
    /// second's wherever they overlap.
    /// </summary>
    private static bool IsPaintedBefore(Visual first, Visual second, Visual root)
    {
        // Both root-to-element paths are built, and the first position where they differ
        // identifies the two siblings under their nearest common parent.
        var a = PathFrom(root, first);
        var b = PathFrom(root, second);

        for (var i = 0; i < Math.Min(a.Count, b.Count); i++)
        {
            if (ReferenceEquals(a[i], b[i]))
                continue;

            // A difference at the first entry leaves no shared parent to compare under.
            if (i == 0)
                return false;

            var parent = a[i - 1];
            var fi = -1;
            var si = -1;

            for (var c = 0; c < VisualTreeHelper.GetChildrenCount(parent); c++)
            {
                var child = VisualTreeHelper.GetChild(parent, c);

                if (ReferenceEquals(child, a[i]))
                    fi = c;

                if (ReferenceEquals(child, b[i]))
                    si = c;
            }

            // A lower child index paints first. With children [range, lens], fi = 0 < si = 1 gives
            // true.
            return fi >= 0 && si >= 0 && fi < si;
        }

        // This is reached when one path is a prefix of the other or either is empty, because the
        // element is not under root.
        return false;
    }

    private static List<DependencyObject> PathFrom(Visual root, Visual element)
    {
        var path = new List<DependencyObject>();

        for (DependencyObject? node = element; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            path.Insert(0, node);

            if (ReferenceEquals(node, root))
                return path;
        }

        // An empty list signals that root was never reached from element.
        return [];
    }

    /// <summary>
    /// Grows the rectangle equally on all sides: (10, 10, 100, 50) inflated by 4 becomes (6, 6,
    /// 108, 58).
    /// </summary>
    private static Rect Inflate(Rect rect, double amount)
        => new(rect.X - amount, rect.Y - amount, rect.Width + 2 * amount, rect.Height + 2 * amount);

    /// <summary>
    /// Re-expresses rect relative to origin's top-left corner, keeping its size.
    /// </summary>
    private static Rect Offset(Rect rect, Rect origin)
        => new(rect.X - origin.X, rect.Y - origin.Y, rect.Width, rect.Height);
}
