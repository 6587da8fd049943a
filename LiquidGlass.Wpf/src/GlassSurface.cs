/*
 * Hosts content in a bordered glass region and wires three behaviours onto its template parts.
 * Material, appearance and motion are shared with the scene's properties and inherit down the
 * tree. Hit testing follows the rounded shape. When interactive, a GlassInteraction drives the
 * root's RenderTransform and the pressed state. When fluid, the nested FluidShape listens to
 * layout passes and springs the rim from the old rectangle to the new one, handing each interim
 * rectangle to the lens until it settles. The interaction is built when the template is applied,
 * and the fluid listener only attaches while the surface is loaded.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using LiquidGlass.Wpf.Rendering;

namespace LiquidGlass.Wpf;

// A bordered region that bends what lies behind it.
[TemplatePart(Name = RootPart, Type = typeof(FrameworkElement))]
[TemplatePart(Name = LensPart, Type = typeof(GlassLens))]
public class GlassSurface : ContentControl
{
    /// <summary>
    /// Added as an owner of the scene's property with Inherits, so a value set on an enclosing
    /// scene flows down to this surface unless the surface sets its own.
    /// </summary>
    public static readonly DependencyProperty MaterialProperty =
        GlassScene.MaterialProperty.AddOwner(typeof(GlassSurface),
            new FrameworkPropertyMetadata(GlassMaterial.Regular,
                FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty AppearanceProperty =
        GlassScene.AppearanceProperty.AddOwner(typeof(GlassSurface),
            new FrameworkPropertyMetadata(GlassAppearance.Automatic,
                FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty MotionProperty =
        GlassScene.MotionProperty.AddOwner(typeof(GlassSurface),
            new FrameworkPropertyMetadata(GlassMotion.Full,
                FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.Register(
            nameof(Radius), typeof(GlassRadius), typeof(GlassSurface),
            new FrameworkPropertyMetadata(GlassRadius.FromValue(16)));

    /// <summary>
    /// The validation callback accepts NaN, which is also the default, or any finite non-negative
    /// number; WPF rejects any other value with an ArgumentException when it is set.
    /// </summary>
    public static readonly DependencyProperty RefractionProperty =
        DependencyProperty.Register(
            nameof(Refraction), typeof(double), typeof(GlassSurface),
            new FrameworkPropertyMetadata(double.NaN),
            IsRefraction);

    public static readonly DependencyProperty TintProperty =
        DependencyProperty.Register(
            nameof(Tint), typeof(Color?), typeof(GlassSurface),
            new FrameworkPropertyMetadata(null, OnTintChanged));

    public static readonly DependencyProperty IsInteractiveProperty =
        DependencyProperty.Register(
            nameof(IsInteractive), typeof(bool), typeof(GlassSurface),
            new FrameworkPropertyMetadata(false, OnInteractiveChanged));

    public static readonly DependencyProperty IsFluidProperty =
        DependencyProperty.Register(
            nameof(IsFluid), typeof(bool), typeof(GlassSurface),
            new FrameworkPropertyMetadata(false, OnFluidChanged));

    public static readonly DependencyProperty IsFocusRingVisibleProperty =
        DependencyProperty.Register(
            nameof(IsFocusRingVisible), typeof(bool), typeof(GlassSurface),
            new FrameworkPropertyMetadata(false));

    /// <summary>
    /// The key stays private, so only SetIsPressed can write the public read-only property.
    /// </summary>
    private static readonly DependencyPropertyKey IsPressedPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsPressed), typeof(bool), typeof(GlassSurface),
            new FrameworkPropertyMetadata(false));

    public static readonly DependencyProperty IsPressedProperty =
        IsPressedPropertyKey.DependencyProperty;

    private const string RootPart = "PART_Root";
    private const string LensPart = "PART_Lens";

    /// <summary>
    /// Created once in the constructor; OnPropertyChanged and OnTintChanged call Update on it.
    /// </summary>
    private readonly GlassAppearanceTracker _appearance;
    /// <summary>
    /// Set from the template; while it is null, AttachInteraction builds nothing.
    /// </summary>
    private FrameworkElement? _root;
    private GlassInteraction? _interaction;
    /// <summary>
    /// Null means the surface itself supplies the input.
    /// </summary>
    private UIElement? _inputSource;
    /// <summary>
    /// Exists only while IsFluid is true; it is discarded when IsFluid is turned off.
    /// </summary>
    private FluidShape? _fluid;

    public GlassSurface() : this(0) { }

    /// <summary>
    /// The public constructor passes 0 for legibility.
    /// </summary>
    internal GlassSurface(double legibility)
    {
        _appearance = new GlassAppearanceTracker(this, () => Tint, legibility: legibility);

        // FluidShape.Attach does nothing before load, so a surface made fluid before it loaded
        // starts listening here.
        Loaded += (_, _) => _fluid?.Attach();
        // Cancels any press in progress and detaches the fluid listener, which stops its frame
        // loop and clears the lens shape; a later Loaded attaches it again with a fresh baseline.
        Unloaded += (_, _) =>
        {
            _interaction?.Cancel();
            _fluid?.Detach();
        };
    }

    static GlassSurface()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(GlassSurface),
            new FrameworkPropertyMetadata(typeof(GlassSurface)));
        GlassScene.AddContentForegroundOwner(typeof(GlassSurface));
        // Not focusable and not a tab stop unless a style or caller turns these back on.
        FocusableProperty.OverrideMetadata(typeof(GlassSurface),
            new FrameworkPropertyMetadata(false));
        IsTabStopProperty.OverrideMetadata(typeof(GlassSurface),
            new FrameworkPropertyMetadata(false));
    }

    public GlassMaterial Material
    {
        get => (GlassMaterial)GetValue(MaterialProperty);
        set => SetValue(MaterialProperty, value);
    }

    /// <summary>Explicit appearance, overriding <see cref="GlassScene.Appearance"/> for this surface.</summary>
    public GlassAppearance Appearance
    {
        get => (GlassAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    /// <summary>Motion policy, overriding <see cref="GlassScene.Motion"/> for this surface.</summary>
    public GlassMotion Motion
    {
        get => (GlassMotion)GetValue(MotionProperty);
        set => SetValue(MotionProperty, value);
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

    public bool IsInteractive
    {
        get => (bool)GetValue(IsInteractiveProperty);
        set => SetValue(IsInteractiveProperty, value);
    }

    /// <summary>Animates the rim to each new layout rectangle.</summary>
    public bool IsFluid
    {
        get => (bool)GetValue(IsFluidProperty);
        set => SetValue(IsFluidProperty, value);
    }

    public bool IsFocusRingVisible
    {
        get => (bool)GetValue(IsFocusRingVisibleProperty);
        set => SetValue(IsFocusRingVisibleProperty, value);
    }

    public bool IsPressed => (bool)GetValue(IsPressedProperty);

    /// <summary>The mode currently on the glass.</summary>
    public GlassLensMode? RenderedMode => Lens?.Mode;

    internal GlassLens? Lens { get; private set; }
    internal GlassInteraction? Interaction => _interaction;

    /// <summary>The element whose input drives the pressed state. Defaults to the surface itself.</summary>
    internal UIElement InputSource
    {
        get => _inputSource ?? this;
        set
        {
            // Rebuilding at once lets a new source take over the pressed state without waiting for
            // the template to be applied again.
            _inputSource = value;
            AttachInteraction();
        }
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // A missing or wrong-typed part gives null; the later steps tolerate that.
        _root = GetTemplateChild(RootPart) as FrameworkElement;
        Lens = GetTemplateChild(LensPart) as GlassLens;
        // Runs here because the interaction needs _root, which exists only after the template is
        // applied.
        AttachInteraction();
        _fluid?.Attach();
    }

    internal void SetIsPressed(bool pressed) => SetValue(IsPressedPropertyKey, pressed);

    /// <summary>
    /// No peer when the surface sits inside another control's template, so only stand-alone
    /// surfaces show up to screen readers.
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer() =>
        TemplatedParent != null ? null : new GlassSurfaceAutomationPeer(this);

    // Hit tests against the rounded shape, not the layout rectangle.
    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
    {
        Point point = hitTestParameters.HitPoint;
        Size size = RenderSize;

        // A collapsed or unmeasured surface is never hit.
        if (size.Width <= 0 || size.Height <= 0)
        {
            return null;
        }

        ShapeParameters shape = GlassShape.Parameters(size.Width, size.Height, Radius);
        // GlassShape.Field works from the centre, so a 100×40 surface clicked at (50, 20) is
        // tested at (0, 0).
        Point centered = new(point.X - (size.Width / 2), point.Y - (size.Height / 2));
        ShapeSample field = GlassShape.Field(centered.X, centered.Y, size.Width, size.Height, shape);

        // A distance of zero or less is on or inside the rounded edge, so clicks in the cut-off
        // corners fall through.
        return field.Distance <= 0
            ? new PointHitTestResult(this, point)
            : null;
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        if (GlassAppearanceTracker.Affects(e.Property))
        {
            _appearance.Update();
        }
    }

    /// <summary>
    /// NaN, 0 and 2.5 pass; −1, +∞ and any non-double value fail.
    /// </summary>
    internal static bool IsRefraction(object? value) =>
        value is double number && (double.IsNaN(number) || (number >= 0 && !double.IsInfinity(number)));

    private static void OnTintChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((GlassSurface)d)._appearance.Update();

    private static void OnInteractiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((GlassSurface)d).AttachInteraction();

    private static void OnFluidChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        GlassSurface surface = (GlassSurface)d;

        if ((bool)e.NewValue)
        {
            // Reuses an existing instance, so setting true twice keeps the same springs.
            surface._fluid ??= new FluidShape(surface);
            surface._fluid.Attach();
        }
        else
        {
            surface._fluid?.Detach();
            // Dropping the instance means turning fluid on again starts from zeroed springs and no
            // stale origin.
            surface._fluid = null;
        }
    }

    private void AttachInteraction()
    {
        // The old interaction is always detached first, so at most one listens to input.
        _interaction?.Detach();
        _interaction = null;

        if (_root == null)
        {
            return;
        }

        if (!IsInteractive)
        {
            // Resets any press scale or offset the previous interaction left on the root.
            _root.RenderTransform = Transform.Identity;
            return;
        }

        _interaction = new GlassInteraction(this, InputSource);
        _root.RenderTransform = _interaction.Transform;
    }

    // Animates the rim rectangle to each confirmed layout change with the layout spring,
    // per axis. Measured against the scene origin. Motion None needs none.
    private sealed class FluidShape : IGlassAnimation
    {
        private readonly GlassSurface _surface;
        private Point? _origin;
        private Size _size;
        private bool _attached;

        private readonly Spring _x = new(0, GlassSprings.Layout);
        private readonly Spring _y = new(0, GlassSprings.Layout);
        private readonly Spring _width = new(0, GlassSprings.Layout);
        private readonly Spring _height = new(0, GlassSprings.Layout);

        public FluidShape(GlassSurface surface) => _surface = surface;

        /// <summary>
        /// Safe to call repeatedly. Clearing _origin makes the first layout pass after attaching
        /// record a baseline instead of animating from a stale position.
        /// </summary>
        public void Attach()
        {
            if (_attached || !_surface.IsLoaded)
            {
                return;
            }

            _attached = true;
            _origin = null;
            _surface.LayoutUpdated += OnLayoutUpdated;
        }

        public void Detach()
        {
            if (!_attached)
            {
                return;
            }

            _attached = false;
            _surface.LayoutUpdated -= OnLayoutUpdated;
            // Stopping the loop and clearing the shape leaves no interim rectangle on the lens.
            GlassFrameLoop.Stop(this);
            _surface.Lens?.SetShape(null);
        }

        public bool Tick(double dt)
        {
            // All four springs step by the same dt.
            foreach (Spring spring in new[] { _x, _y, _width, _height })
            {
                spring.Step(dt);
            }

            bool settled = _x.IsSettled && _y.IsSettled && _width.IsSettled && _height.IsSettled;

            // A settled rim hands the lens null; width and height are floored at 0 because a
            // spring may overshoot below zero.
            _surface.Lens?.SetShape(settled
                ? null
                : new Rect(_x.Value, _y.Value, Math.Max(0, _width.Value), Math.Max(0, _height.Value)));
            GlassScene.FindScene(_surface)?.RequestRealign();

            // Returns false once all four springs have settled.
            return !settled;
        }

        private void OnLayoutUpdated(object? sender, EventArgs e)
        {
            // WPF raises LayoutUpdated for every layout pass in the dispatcher, not just this
            // element's, so the checks below filter out passes that did not move or resize this
            // surface.
            GlassScene? scene = GlassScene.FindScene(_surface);

            if (scene == null || !_surface.IsLoaded || !_surface.IsDescendantOf(scene))
            {
                return;
            }

            GeneralTransform toScene = _surface.TransformToAncestor(scene);
            // The surface's top-left corner in scene coordinates.
            Point current = toScene.Transform(new Point());
            Size size = _surface.RenderSize;

            // The first pass after attaching only records the baseline.
            if (_origin is not { } previous)
            {
                _origin = current;
                _size = size;
                return;
            }

            if (Near(previous, current) && size == _size)
            {
                return;
            }

            // Where the previous origin sits in the element's own space — rotation- and
            // scale-safe, unlike a raw render-space delta.
            Vector delta = toScene.Inverse?.Transform(previous) is { } local
                ? (Vector)local
                : previous - current;
            // Read before anything changes, so a move during a running animation redirects it
            // instead of restarting it.
            bool live = GlassFrameLoop.IsRunning(this);
            Size oldSize = _size;
            _origin = current;
            _size = size;

            GlassMotion motion = GlassResolve.Motion(_surface);

            // No motion, an empty new size or an empty old size snaps straight to the new
            // rectangle; a surface growing from zero width never springs out of nothing.
            if (motion == GlassMotion.None || size.Width <= 0 || size.Height <= 0 || oldSize.Width <= 0 || oldSize.Height <= 0)
            {
                GlassFrameLoop.Stop(this);
                _surface.Lens?.SetShape(null);

                return;
            }

            // A live run shifts the position springs; otherwise all four start from the
            // old rectangle.
            if (live)
            {
                // Width and height keep their current values and are only given new targets below.
                _x.Shift(delta.X);
                _y.Shift(delta.Y);
            }
            else
            {
                _x.Jump(delta.X);
                _y.Jump(delta.Y);
                _width.Jump(oldSize.Width);
                _height.Jump(oldSize.Height);
            }

            // The layout spring, adjusted for the resolved motion policy.
            SpringOptions layout = GlassResolve.Spring(GlassSprings.Layout, motion);

            // Position springs settle at 0 offset and size springs at the new size. For example,
            // with no transform, an origin moving from (100, 0) to (130, 0) gives a delta of (−30,
            // 0), so the rim starts 30 px left, where it was, and slides right to rest.
            _x.Animate(0, layout);
            _y.Animate(0, layout);
            _width.Animate(size.Width, layout);
            _height.Animate(size.Height, layout);
            // Set before the first tick, so the lens shows the old rectangle at once rather than
            // the final one for a frame.
            _surface.Lens?.SetShape(new Rect(_x.Value, _y.Value, Math.Max(0, _width.Value), Math.Max(0, _height.Value)));
            GlassFrameLoop.Start(this);
        }

        /// <summary>
        /// Movements under 0.01 px on both axes count as no movement.
        /// </summary>
        private static bool Near(Point a, Point b) =>
            Math.Abs(a.X - b.X) < 0.01 && Math.Abs(a.Y - b.Y) < 0.01;
    }
}

/// <summary>
/// Reports surfaces as groups to UI Automation.
/// </summary>
public sealed class GlassSurfaceAutomationPeer : FrameworkElementAutomationPeer
{
    public GlassSurfaceAutomationPeer(GlassSurface owner)
        : base(owner)
    {
    }

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;

    protected override string GetClassNameCore() => nameof(GlassSurface);

    /// <summary>
    /// Only named surfaces appear in the control view; unnamed ones stay in the raw tree.
    /// </summary>
    protected override bool IsControlElementCore() => !string.IsNullOrEmpty(GetNameCore());
}
