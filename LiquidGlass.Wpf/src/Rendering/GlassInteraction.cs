/*
 * Turns mouse and keyboard input on one element into spring-driven press, stretch and glow for a
 * glass surface, written into a scale-then-translate transform and the lens glow. The input
 * handlers only set flags and spring targets, then start the shared frame loop. Tick then reads
 * the pointer, steps the springs and rebuilds the transform each frame, until nothing is held and
 * every spring has settled. Release and Settle are the animated path back to rest, while Cancel
 * and Reset jump there at once. A thread-wide weak reference to the last claimed event keeps
 * nested surfaces from answering one press twice.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace LiquidGlass.Wpf.Rendering;

/// <summary>
/// The standard component's control response: press, drag stretch and glow, driven from the
/// input element's routed events and discarded when the surface leaves it.
/// </summary>
/// <remarks>
/// <para>
/// A left mouse press captures the mouse when nothing else holds it and stretches the surface
/// after the pointer with a rubber band. <c>Space</c> and <c>Enter</c> press the surface from the
/// keyboard; key repeats open no press.
/// </para>
/// <para>
/// Hover follows the mouse only; mouse events promoted from a stylus are ignored for hover.
/// Each routed input event is claimed by the first surface that answers it, so nested surfaces
/// do not all respond to one press. Disabling the input element ends the gesture.
/// </para>
/// </remarks>
internal sealed class GlassInteraction : IGlassAnimation
{
    /// <summary>
    /// The resting glow of a hovering pointer.
    /// </summary>
    static readonly double HoverGlow = GlassInteractionModel.Glow(1.0, 1.0, false).Hover;

    /// <summary>
    /// The input event last claimed by a press on this thread, so nested surfaces answer it once.
    /// </summary>
    [ThreadStatic] static WeakReference<RoutedEventArgs>? s_claimed;

    readonly GlassSurface _surface;
    readonly UIElement _input;

    bool _pointer;
    bool _keyboard;
    bool _hovering;
    bool _capturedByUs;
    Point _pressPoint;
    Point _glowPoint;

    /// <summary>The surface's smoothed screen velocity, decaying once the pointer lets go.</summary>
    Vector _carried;

    /// <summary>
    /// The surface's origin at the previous pressed frame, for measuring its velocity.
    /// </summary>
    Point? _lastScreen;

    readonly Spring _tx = new(value: 0, GlassSprings.Track);
    readonly Spring _ty = new(value: 0, GlassSprings.Track);
    readonly Spring _press = new(value: 0, GlassSprings.Press);
    readonly Spring _glow = new(value: 0, GlassSprings.Glow);

    /// <summary>The stretch and drag transforms the surface renders with.</summary>
    readonly ScaleTransform _scale = new();
    readonly TranslateTransform _translate = new();

    public GlassInteraction(GlassSurface surface, UIElement input)
    {
        _surface = surface;
        _input = input;

        // Scale comes before translation, so the stretch is centered on the surface itself and the
        // drag offset then moves the stretched result.
        TransformGroup group = new();
        group.Children.Add(_scale);
        group.Children.Add(_translate);
        Transform = group;

        // With handledEventsToo the surface still sees input that a child control has already
        // marked handled.
        input.AddHandler(UIElement.MouseLeftButtonDownEvent,
            new MouseButtonEventHandler(OnDown), handledEventsToo: true);
        input.AddHandler(UIElement.MouseLeftButtonUpEvent,
            new MouseButtonEventHandler(OnUp), handledEventsToo: true);
        input.AddHandler(UIElement.MouseMoveEvent,
            new MouseEventHandler(OnMove), handledEventsToo: true);
        input.AddHandler(UIElement.MouseEnterEvent,
            new MouseEventHandler(OnEnter), handledEventsToo: true);
        input.AddHandler(UIElement.MouseLeaveEvent,
            new MouseEventHandler(OnLeave), handledEventsToo: true);
        input.AddHandler(UIElement.LostMouseCaptureEvent,
            new MouseEventHandler(OnLostCapture), handledEventsToo: true);
        input.AddHandler(UIElement.KeyDownEvent,
            new KeyEventHandler(OnKeyDown), handledEventsToo: true);
        input.AddHandler(UIElement.KeyUpEvent,
            new KeyEventHandler(OnKeyUp), handledEventsToo: true);
        input.AddHandler(UIElement.LostKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnLostFocus), handledEventsToo: true);
        input.IsEnabledChanged += OnEnabledChanged;
    }

    public Transform Transform { get; }

    /// <summary>
    /// Whether a pointer or key press is held.
    /// </summary>
    public bool IsHeld => _pointer || _keyboard;

    /// <summary>The press spring's position — zero when nothing is held.</summary>
    internal double PressAmount => _press.Value;

    public void Detach()
    {
        _input.RemoveHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnDown));
        _input.RemoveHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnUp));
        _input.RemoveHandler(UIElement.MouseMoveEvent, new MouseEventHandler(OnMove));
        _input.RemoveHandler(UIElement.MouseEnterEvent, new MouseEventHandler(OnEnter));
        _input.RemoveHandler(UIElement.MouseLeaveEvent, new MouseEventHandler(OnLeave));
        _input.RemoveHandler(UIElement.LostMouseCaptureEvent, new MouseEventHandler(OnLostCapture));
        _input.RemoveHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnKeyDown));
        _input.RemoveHandler(UIElement.KeyUpEvent, new KeyEventHandler(OnKeyUp));
        _input.RemoveHandler(UIElement.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnLostFocus));
        _input.IsEnabledChanged -= OnEnabledChanged;
        // Ends any pointer or key press at once: the capture is released, the loop stopped, the
        // springs and the transform left at rest and the pressed state cleared.
        Cancel();
    }

    /// <summary>
    /// Ends any gesture at once, without the release animation.
    /// </summary>
    public void Cancel()
    {
        _keyboard = false;
        _hovering = false;
        if (_pointer)
        {
            _pointer = false;
            // Only a capture this instance took is released, and only while the element still
            // holds it.
            if (_capturedByUs && Mouse.Captured == _input) _input.ReleaseMouseCapture();
            _capturedByUs = false;
        }
        GlassFrameLoop.Stop(this);
        Reset();
        _surface.SetIsPressed(false);
    }

    /// <summary>The resting transform and glow, with the springs settled.</summary>
    public void Reset()
    {
        foreach (Spring spring in (Spring[])[_tx, _ty, _press, _glow]) spring.Jump(0);
        _scale.ScaleX = _scale.ScaleY = 1;
        _translate.X = _translate.Y = 0;
        // The glow keeps its last position and drops to zero intensity.
        _surface.Lens?.SetGlow(_glowPoint, 0);
    }

    bool IGlassAnimation.Tick(double dt)
    {
        // Sizes are floored at 1, so the divisions below never divide by zero on an unmeasured
        // surface.
        double width = Math.Max(1, _surface.ActualWidth);
        double height = Math.Max(1, _surface.ActualHeight);
        double longer = Math.Max(width, height);
        GlassMotion motion = GlassResolve.Motion(_surface);

        if (_pointer)
        {
            Point point = Mouse.GetPosition(_surface);
            // A small plane follows the pointer's offset from the press point; a larger one
            // stretches only by how far the pointer has left its bounds.
            bool small = longer <= 0.45 * 160;
            // A longer side of 72 or less counts as small. On a larger surface, a pointer at
            // x = 250 over a 200-wide surface gives dx 50, and a pointer inside the bounds gives 0.
            double dx = small ? point.X - _pressPoint.X : point.X - GlassMath.Clamp(point.X, 0, width);
            double dy = small ? point.Y - _pressPoint.Y : point.Y - GlassMath.Clamp(point.Y, 0, height);
            double limit = GlassInteractionModel.StretchLimit(width, height);
            _tx.Target = GlassInteractionModel.RubberBand(dx, limit, 0.55);
            _ty.Target = GlassInteractionModel.RubberBand(dy, limit, 0.55);
            _glowPoint = LensPoint();

            // The surface's own velocity, smoothed, feeds the stretch.
            Point? origin = ScreenOrigin();
            if (origin is { } screen)
            {
                if (_lastScreen is { } prev && dt > 0)
                {
                    Vector velocity = (screen - prev) / dt;
                    // This is exponential smoothing. At 60 frames per second a new sample weighs
                    // 0.2, and a step of 1/12 s or longer takes the raw velocity outright.
                    _carried += (velocity - _carried) * Math.Min(1, dt * 12);
                }
            }
            // A frame off the tree stores null, so velocity resumes only after two consecutive
            // samples on the tree.
            _lastScreen = origin;
        }
        else
        {
            // After release the carried velocity decays by e^(-10 dt), about 0.85 per frame at 60
            // frames per second.
            _carried *= Math.Exp(-dt * 10);
        }

        foreach (Spring spring in (Spring[])[_tx, _ty, _press, _glow])
        {
            // With motion off, each spring jumps straight to its target, so state changes with
            // nothing animated in between.
            if (motion == GlassMotion.None) spring.Jump(spring.Target);
            else spring.Step(dt);
        }

        bool live = motion == GlassMotion.Full;
        // Only full motion adds press and stretch. The press swell is 8/longer, capped at 0.16, per
        // unit of press, so a 100-wide surface swells 8% at full press.
        double press = live ? Math.Min(0.16, 8.0 / longer) * _press.Value : 0;
        double cap = longer <= 0.45 * 160 ? 0.2 : 0.12;
        double sx = live ? Math.Min(cap, 0.5 * Math.Abs(_tx.Value) / width + 7e-5 * Math.Abs(_tx.Velocity) + 5e-5 * Math.Abs(_carried.X)) : 0;
        double sy = live ? Math.Min(cap, 0.5 * Math.Abs(_ty.Value) / height + 7e-5 * Math.Abs(_ty.Velocity) + 5e-5 * Math.Abs(_carried.Y)) : 0;
        _scale.CenterX = width / 2;
        _scale.CenterY = height / 2;
        // Each axis grows by its own stretch and narrows by the square root of the other's. For
        // example, sx 0.1 and sy 0 give ScaleX 1.1 and ScaleY about 0.953.
        _scale.ScaleX = (1 + press) * (1 + sx) / Math.Sqrt(1 + sy);
        _scale.ScaleY = (1 + press) * (1 + sy) / Math.Sqrt(1 + sx);
        // Under reduced motion the springs still run but scale stays 1 and the surface stays put,
        // so only the glow visibly animates.
        _translate.X = live ? _tx.Value : 0;
        _translate.Y = live ? _ty.Value : 0;
        _surface.Lens?.SetGlow(_glowPoint, Math.Max(0, _glow.Value));

        // The transform moved: the scene realigns to it.
        GlassScene.FindScene(_surface)?.RequestRealign();
        // Returning false drops this animation from the frame loop. Any held input or any moving
        // spring keeps it in.
        bool busy = _pointer || _keyboard || !_tx.IsSettled || !_ty.IsSettled || !_press.IsSettled || !_glow.IsSettled;
        // Idle: the next gesture measures its velocity from a fresh sample.
        if (!busy) _lastScreen = null;
        return busy;
    }

    void OnDown(object sender, MouseButtonEventArgs e)
    {
        // Only the first surface along the event's route answers, and only while both the element
        // and the surface accept input.
        if (IsClaimed(e) || !_input.IsEnabled || !_surface.IsInteractive) return;
        Claim(e);
        _pointer = true;
        _pressPoint = e.GetPosition(_surface);
        _glowPoint = LensPoint();
        // A fresh gesture drops leftover velocity and the previous origin, so the first velocity
        // is measured from this press.
        _carried = default;
        _lastScreen = null;

        GlassMotion motion = GlassResolve.Motion(_surface);
        // While dragging, the translation springs use options sized to the surface. The press
        // spring's options are reduced outside full motion.
        SpringOptions track = GlassSprings.TrackWhileDragging(_surface.ActualWidth, _surface.ActualHeight);
        _tx.Animate(0, track);
        _ty.Animate(0, track);
        _press.Animate(1, GlassResolve.Spring(GlassSprings.Press, motion));
        Light(1, GlassSprings.Glow);

        // Keep receiving moves outside the control. A parent already holding the mouse keeps it; its
        // release reaches this element as a routed event and `OnUp` settles the gesture.
        if (Mouse.Captured is null) _capturedByUs = _input.CaptureMouse();

        _surface.SetIsPressed(true);
        GlassFrameLoop.Start(this);
    }

    void OnUp(object sender, MouseButtonEventArgs e)
    {
        if (!_pointer) return;
        Release();
    }

    void OnMove(object sender, MouseEventArgs e)
    {
        // While pressed, Tick samples the pointer itself.
        if (_pointer) return;
        // Hover follows the mouse, not a stylus.
        if (e.StylusDevice is not null) return;
        if (!_hovering) return;
        _glowPoint = LensPoint();
        // The loop starts only while the glow is visible, to move it. An unlit glow needs no
        // frames.
        if (_glow.Value > 0.001) GlassFrameLoop.Start(this);
    }

    void OnEnter(object sender, MouseEventArgs e)
    {
        if (e.StylusDevice is not null || !_surface.IsInteractive || !_input.IsEnabled) return;
        _hovering = true;
        _glowPoint = LensPoint();
        // During a press the glow stays at its pressed level, and Settle picks the hover level
        // once the press ends.
        if (!IsHeld) Light(HoverGlow, GlassSprings.Glow);
    }

    void OnLeave(object sender, MouseEventArgs e)
    {
        if (e.StylusDevice is not null) return;
        _hovering = false;
        if (!IsHeld) Light(0, GlassSprings.Glow);
    }

    void OnLostCapture(object sender, MouseEventArgs e)
    {
        if (!_pointer) return;
        // If capture moves to a descendant, the gesture continues. Losing capture from the whole
        // subtree ends it like a button release.
        if (!_input.IsMouseCaptureWithin) Release();
    }

    void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Space or Key.Enter)) return;
        // A key repeat, an event another surface took, or a press already held opens nothing.
        if (e.IsRepeat || IsClaimed(e) || IsHeld) return;
        if (!_input.IsEnabled || !_surface.IsInteractive) return;

        Claim(e);
        _keyboard = true;
        // A key press glows from the center.
        _glowPoint = new Point(_surface.ActualWidth / 2, _surface.ActualHeight / 2);
        GlassMotion motion = GlassResolve.Motion(_surface);
        _press.Animate(1, GlassResolve.Spring(GlassSprings.Press, motion));
        Light(1, GlassSprings.Glow);

        _surface.SetIsPressed(true);
        GlassFrameLoop.Start(this);
    }

    void OnKeyUp(object sender, KeyEventArgs e)
    {
        // Either Space or Enter ends a keyboard press, whichever key opened it.
        if (!_keyboard || e.Key is not (Key.Space or Key.Enter)) return;
        _keyboard = false;
        Settle();
    }

    void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (!_keyboard) return;
        _keyboard = false;
        // A key released after focus has moved never reaches this element, so losing focus ends
        // the press here.
        Settle();
    }

    void OnEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only disabling matters. Re-enabling waits for new input.
        if (_input.IsEnabled) return;
        _keyboard = false;
        _hovering = false;
        // Release reaches Settle itself. Without a pointer press, Settle runs directly to end any
        // keyboard press.
        if (_pointer) Release();
        else Settle();
    }

    void Release()
    {
        // Without a pointer press this does nothing.
        if (!_pointer) return;
        _pointer = false;
        if (_capturedByUs && Mouse.Captured == _input) _input.ReleaseMouseCapture();
        _capturedByUs = false;
        Settle();
    }

    void Settle()
    {
        // A mouse release while Space is still held keeps the press, and the later key-up settles
        // it.
        if (IsHeld) return;
        GlassMotion motion = GlassResolve.Motion(_surface);
        SpringOptions release = GlassResolve.Spring(GlassSprings.Release, motion);
        _press.Animate(0, release);
        _tx.Animate(0, release);
        _ty.Animate(0, release);
        // The glow returns to the hover level if the pointer is still over the element, otherwise
        // to zero.
        Light(_hovering ? HoverGlow : 0, GlassSprings.Glow);
        _surface.SetIsPressed(false);
        GlassFrameLoop.Start(this);
    }

    void Light(double target, SpringOptions spring)
    {
        _glow.Animate(target, spring);
        GlassFrameLoop.Start(this);
    }

    /// <summary>
    /// Whether another surface already took this input event.
    /// </summary>
    static bool IsClaimed(RoutedEventArgs e) =>
        s_claimed is not null && s_claimed.TryGetTarget(out RoutedEventArgs? claimed)
            && ReferenceEquals(claimed, e);

    /// <summary>
    /// Marks the event as taken; the weak reference keeps no event alive.
    /// </summary>
    static void Claim(RoutedEventArgs e)
    {
        // One weak reference is created once per thread and then retargeted on each press.
        if (s_claimed is null) s_claimed = new WeakReference<RoutedEventArgs>(e);
        else s_claimed.SetTarget(e);
    }

    Point LensPoint()
    {
        // Glow positions are taken in the lens's coordinates when there is a lens, because the
        // glow is set on the lens.
        return _surface.Lens is { } lens ? Mouse.GetPosition(lens) : Mouse.GetPosition(_surface);
    }

    /// <summary>
    /// The surface's origin in its root visual's coordinates, or null while it is not part of a
    /// presentation source's tree.
    /// </summary>
    Point? ScreenOrigin()
    {
        Visual? root = PresentationSource.FromVisual(_surface)?.RootVisual;
        // Null here makes Tick skip the velocity sample and forget the previous origin.
        if (root is null || !_surface.IsDescendantOf(root)) return null;
        return _surface.TransformToAncestor(root).Transform(new Point(0, 0));
    }
}
