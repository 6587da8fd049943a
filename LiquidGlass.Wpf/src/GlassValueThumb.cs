/*
 * A slider knob that shows a white, shadowed capsule face and cross-fades it into a refracting
 * glass lens as it is lifted. Changes to IsLifted call Lift, which records where the transition
 * starts and where it ends and registers the thumb with GlassFrameLoop. Each Tick then advances
 * _clock, works out _progress, smooths the thumb's on-screen velocity from its centre position,
 * and pushes the result into UpdateVisuals and the arrange pass. ArrangeOverride grows the body
 * past the element's own bounds, and the velocity stretches it along the direction of travel. Tick
 * keeps the loop running until the motion settles.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using LiquidGlass.Wpf.Rendering;

namespace LiquidGlass.Wpf;

public sealed class GlassValueThumb : FrameworkElement, IGlassAnimation
{
    public static readonly DependencyProperty IsLiftedProperty =
        DependencyProperty.Register(nameof(IsLifted), typeof(bool), typeof(GlassValueThumb),
            new FrameworkPropertyMetadata(false, OnLiftedChanged));

    public static readonly DependencyProperty GrowXProperty =
        DependencyProperty.Register(nameof(GrowX), typeof(double), typeof(GlassValueThumb),
            new FrameworkPropertyMetadata(2.5, FrameworkPropertyMetadataOptions.AffectsArrange));

    public static readonly DependencyProperty GrowYProperty =
        DependencyProperty.Register(nameof(GrowY), typeof(double), typeof(GlassValueThumb),
            new FrameworkPropertyMetadata(2.0, FrameworkPropertyMetadataOptions.AffectsArrange));

    public static readonly DependencyProperty LensRefractionProperty =
        DependencyProperty.Register(nameof(LensRefraction), typeof(double), typeof(GlassValueThumb),
            new FrameworkPropertyMetadata(5.0, OnLensChanged));

    public static readonly DependencyProperty BackdropProperty =
        DependencyProperty.Register(nameof(Backdrop), typeof(UIElement), typeof(GlassValueThumb),
            new FrameworkPropertyMetadata(null, OnLensChanged));

    /// <summary>
    /// The thumb takes no mouse input by default, so hits fall through to the elements beneath it.
    /// </summary>
    static GlassValueThumb() => IsHitTestVisibleProperty.OverrideMetadata(typeof(GlassValueThumb), new UIPropertyMetadata(false));

    private readonly Grid _body = new();
    private readonly Border _face = new() { Background = Brushes.White };
    /// <summary>
    /// The lens starts hidden and is shown only while progress is above 0.001.
    /// </summary>
    private readonly GlassSurface _lens = new() { Material = GlassMaterial.Clear, Radius = GlassRadius.Capsule, IsHitTestVisible = false, Visibility = Visibility.Hidden };
    private readonly ScaleTransform _stretch = new();
    private readonly DropShadowEffect _shadow = new()
    {
        BlurRadius = 10,
        ShadowDepth = 1.5,
        Direction = 270,
        Opacity = 0.2,
        Color = Colors.Black,
        RenderingBias = RenderingBias.Quality,
    };
    /// <summary>
    /// The sum of every dt passed to Tick, so it only advances while the frame loop runs. All the
    /// press and transition timestamps are read against it.
    /// </summary>
    private double _clock;
    private double _progress;
    private double _pressStart;
    private double _transitionTime;
    private double _transitionFrom;
    private double _transitionTo;
    private bool _pulse;
    /// <summary>
    /// Smoothed velocity of the thumb's centre in root coordinates, per unit of dt. It drives the
    /// stretch.
    /// </summary>
    private Vector _velocity;
    /// <summary>
    /// Set back to null when the animation goes idle, so the first frame after a restart cannot
    /// produce a velocity spike from a stale position.
    /// </summary>
    private Point? _lastCenter;
    private Brush? _contrastFace;

    public GlassValueThumb()
    {
        _face.Effect = _shadow;
        _body.Children.Add(_face);
        _body.Children.Add(_lens);
        _body.RenderTransform = _stretch;
        AddVisualChild(_body);

        // Each handler is removed before it is added, so repeated Loaded events never subscribe
        // twice. The static settings event is unsubscribed in Unloaded so it does not keep the
        // thumb alive. Loaded restarts the loop that Unloaded stopped, so a transition cut off
        // there finishes.
        Loaded += delegate { LayoutUpdated -= OnLayoutUpdated; LayoutUpdated += OnLayoutUpdated; GlassSystemSettings.Changed -= OnSettingsChanged; GlassSystemSettings.Changed += OnSettingsChanged; UpdateVisuals(); GlassFrameLoop.Start(this); };
        Unloaded += delegate { LayoutUpdated -= OnLayoutUpdated; GlassSystemSettings.Changed -= OnSettingsChanged; GlassFrameLoop.Stop(this); };

        UpdateVisuals();
    }

    public bool IsLifted { get => (bool)GetValue(IsLiftedProperty); set => SetValue(IsLiftedProperty, value); }
    public double GrowX { get => (double)GetValue(GrowXProperty); set => SetValue(GrowXProperty, value); }
    public double GrowY { get => (double)GetValue(GrowYProperty); set => SetValue(GrowYProperty, value); }
    public double LensRefraction { get => (double)GetValue(LensRefractionProperty); set => SetValue(LensRefractionProperty, value); }
    public UIElement? Backdrop { get => (UIElement?)GetValue(BackdropProperty); set => SetValue(BackdropProperty, value); }

    internal double Progress => _progress;
    internal Brush? ContrastFace { get => _contrastFace; set { _contrastFace = value; UpdateVisuals(); } }
    internal Brush FaceBrush => _face.Background;

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => index == 0 ? _body : throw new ArgumentOutOfRangeException(nameof(index));

    /// <summary>
    /// The thumb asks for no space. Its size comes entirely from the slot its parent arranges.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        _body.Measure(availableSize);
        return default;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The thumb grows only under Full motion. Under any other motion setting the body
        // matches the slot exactly.
        double t = GlassResolve.Motion(this) == GlassMotion.Full ? _progress : 0;
        double growX = GrowX * t;
        double growY = GrowY * t;
        // For a 20x20 slot with the default GrowX of 2.5, GrowY of 2 and progress 1, the body is
        // Rect(-2.5, -2, 25, 24). The corner radius is then 12, which gives a capsule, and the
        // stretch centre is (12.5, 12) in body coordinates.
        var body = new Rect(-growX, -growY, finalSize.Width + 2 * growX, finalSize.Height + 2 * growY);
        _body.Arrange(body);
        _face.CornerRadius = new CornerRadius(body.Height / 2);
        _stretch.CenterX = body.Width / 2;
        _stretch.CenterY = body.Height / 2;
        return finalSize;
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == GlassScene.AppearanceProperty || e.Property == GlassScene.MotionProperty) UpdateVisuals();
        // Motion decides the growth in ArrangeOverride, so a change to it needs a new arrange
        // pass.
        if (e.Property == GlassScene.MotionProperty) InvalidateArrange();
    }

    bool IGlassAnimation.Tick(double dt)
    {
        _clock += dt;
        var motion = GlassResolve.Motion(this);
        bool react = motion == GlassMotion.Full;
        // Age is measured before _progress changes, from the last call to Lift.
        double age = _clock - _transitionTime;
        if (motion is GlassMotion.Reduced or GlassMotion.None)
        {
            // Reduced and no motion snap straight to the target with no easing.
            _progress = _transitionTo;
        }
        else if (_pulse)
        {
            _progress = GlassControlMotion.TapEnvelope(_clock - _pressStart);
        }
        else
        {
            // The eased transition lasts 0.2. For example, at age 0.1 the ease is sampled at 0.5
            // between _transitionFrom and _transitionTo.
            _progress = _transitionFrom + (_transitionTo - _transitionFrom) * GlassControlMotion.EaseInOut(Math.Min(1, age / 0.2));
        }

        var center = Center();
        // Exponential smoothing toward the instantaneous velocity. At dt = 1/60 the blend factor
        // is 0.3. The check dt > 0 avoids dividing by zero.
        if (center is { } now && _lastCenter is { } last && dt > 0) _velocity += ((now - last) / dt - _velocity) * Math.Min(1, dt * 18);
        _lastCenter = center;
        if (!react) _velocity = default;

        UpdateVisuals();
        InvalidateArrange();
        // The body's size and stretch changed, so the enclosing scene, if there is one, is asked
        // to realign.
        GlassScene.FindScene(this)?.RequestRealign();

        bool settling = _pulse ? _clock - _pressStart < GlassControlMotion.TapEnvelopeDuration : age < 0.2;
        // Once the tap envelope has run out, the thumb lands on the target, which is always 0
        // because a pulse only starts on release.
        if (_pulse && !settling) { _pulse = false; _progress = _transitionTo; }
        bool moving = _velocity.Length > 1;
        // Below 1 unit of speed while not lifted, any leftover velocity is cleared so the stretch
        // comes back to rest.
        if (!moving && !IsLifted) _velocity = default;
        // While lifted, the loop keeps going until progress reaches 1.
        bool active = settling || moving || (IsLifted && Math.Abs(_progress - 1) > 1e-6);
        if (!active)
        {
            _lastCenter = null;
            UpdateVisuals();
        }
        // Returning false reports that no further frames are needed.
        return active;
    }

    private static void OnLiftedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((GlassValueThumb)d).Lift((bool)e.NewValue);
    private static void OnLensChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((GlassValueThumb)d).UpdateLens();

    private void Lift(bool lifted)
    {
        if (lifted)
        {
            _pressStart = _clock;
            _pulse = false;
        }
        else
        {
            // A release within 0.08 of the press, before progress passes half and under Full
            // motion, counts as a quick tap. It plays the tap envelope instead of a plain fade
            // back.
            _pulse = _clock - _pressStart < 0.08 && _progress < 0.5 && GlassResolve.Motion(this) == GlassMotion.Full;
        }
        _transitionTime = _clock;
        // The new transition starts from the current progress, so reversing in mid-flight does not
        // jump.
        _transitionFrom = _progress;
        _transitionTo = lifted ? 1 : 0;
        UpdateLens();
        GlassFrameLoop.Start(this);
    }

    private void UpdateLens()
    {
        _lens.Refraction = LensRefraction;
        // Before the lens has built its Lens, the backdrop is handed over once the lens raises
        // Loaded.
        if (_lens.Lens is { } lens) lens.LocalBackdrop = Backdrop;
        else _lens.Loaded += AttachBackdrop;
    }

    private void AttachBackdrop(object sender, RoutedEventArgs e)
    {
        _lens.Loaded -= AttachBackdrop;
        if (_lens.Lens is { } lens) lens.LocalBackdrop = Backdrop;
    }

    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        // The settings event may be raised off the UI thread, so the update is marshalled to the
        // dispatcher.
        if (Dispatcher.CheckAccess()) UpdateVisuals();
        else Dispatcher.BeginInvoke(UpdateVisuals);
    }

    private void UpdateVisuals()
    {
        bool contrast = SystemParameters.HighContrast;
        _face.Background = contrast ? _contrastFace ?? SystemColors.ControlTextBrush : Brushes.White;
        _face.Effect = contrast ? null : _shadow;
        // High contrast keeps a solid face with no shadow and never shows the lens.
        double t = contrast ? 0 : _progress;
        _face.Opacity = 1 - t;
        _lens.Opacity = t;
        _lens.Visibility = t > 0.001 ? Visibility.Visible : Visibility.Hidden;
        GlassScale s = GlassControlMotion.ThumbStretch(_velocity.Length, t);
        // Sx applies along the axis of greater speed, so the stretch follows the direction of
        // travel.
        bool vertical = Math.Abs(_velocity.Y) > Math.Abs(_velocity.X);
        _stretch.ScaleX = vertical ? s.Sy : s.Sx;
        _stretch.ScaleY = vertical ? s.Sx : s.Sy;
    }

    private Point? Center()
    {
        var root = PresentationSource.FromVisual(this)?.RootVisual;
        // Returns null when the thumb is not shown in a presentation source or the transform
        // cannot be computed.
        if (root is null || !IsDescendantOf(root)) return null;
        try { return TransformToAncestor(root).Transform(new Point(RenderSize.Width / 2, RenderSize.Height / 2)); }
        catch (InvalidOperationException) { return null; }
    }

    private void OnLayoutUpdated(object? sender, EventArgs e)
    {
        if (!IsLifted) return;
        if (Center() is not { } now) return;
        // An idle loop has cleared the last centre, so this pass records it. When a dragged thumb
        // then moves by more than 0.01 from it, the loop restarts so the velocity stretch follows it.
        if (_lastCenter is not { } last) _lastCenter = now;
        else if ((now - last).Length > .01) GlassFrameLoop.Start(this);
    }
}
