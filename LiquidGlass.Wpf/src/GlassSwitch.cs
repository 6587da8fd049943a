/*
 * Extends ToggleButton into a switch whose knob slides between 0 and Travel on a
 * TranslateTransform, and whose track is coloured by check state, tint or accent, and high
 * contrast. The switch is its own frame-loop animation. Any state change starts the loop, and each
 * Tick springs the knob toward the target for the current IsChecked. A mouse press that moves more
 * than DragThreshold becomes a drag that sets the knob directly. Release commits IsChecked from
 * the half the knob ends in and suppresses the button's own toggle. Track colour changes fade over
 * 200 ms unless motion is off.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LiquidGlass.Wpf.Rendering;

namespace LiquidGlass.Wpf;

// A two-state switch whose knob rides a track. After a drag the knob springs to the
// nearer end and commits.
[TemplatePart(Name = TrackPart, Type = typeof(Border))]
[TemplatePart(Name = ThumbPart, Type = typeof(GlassValueThumb))]
public class GlassSwitch : System.Windows.Controls.Primitives.ToggleButton, IGlassAnimation
{
    /// <summary>
    /// Shares GlassSurface's Tint property; a change recolours the track.
    /// </summary>
    public static readonly DependencyProperty TintProperty =
        GlassSurface.TintProperty.AddOwner(typeof(GlassSwitch),
            new FrameworkPropertyMetadata(null, OnTintChanged));

    private const string TrackPart = "PART_Track";
    private const string ThumbPart = "PART_Thumb";
    /// <summary>
    /// Horizontal pixels the pointer must move before a press counts as a drag rather than a click.
    /// </summary>
    private const double DragThreshold = 4;
    private static readonly Color OffColor = Color.FromArgb(0x66, 0x80, 0x80, 0x80);
    /// <summary>
    /// The spring Tick uses whenever motion is not Full.
    /// </summary>
    private static readonly SpringOptions ReducedSpring = new(0.47, 0);
    private readonly TranslateTransform _offset = new();
    private readonly GlassAppearanceTracker _appearance;
    /// <summary>
    /// One brush for the switch's lifetime, assigned to each template's track, so its colour
    /// animation carries across template changes.
    /// </summary>
    private readonly SolidColorBrush _trackBrush = new(OffColor);
    private Border? _track;
    private GlassValueThumb? _thumb;
    /// <summary>
    /// Knob offset in pixels, kept within 0 to Travel.
    /// </summary>
    private double _position;
    private double _velocity;
    /// <summary>
    /// False until the first placement, so the knob snaps into place the first time instead of
    /// sliding.
    /// </summary>
    private bool _positioned;
    /// <summary>
    /// Set on press and cleared on release; OnMouseMove ignores moves while it is null.
    /// </summary>
    private Point? _pressPoint;
    private double _pressPosition;
    private bool _dragging;
    /// <summary>
    /// True only during the base mouse-up call after a drag.
    /// </summary>
    private bool _suppressToggle;

    public GlassSwitch()
    {
        // Passes no tint source to the tracker; appearance changes just rerun UpdateTrack.
        _appearance = new GlassAppearanceTracker(
            this,
            () => null,
            changed: UpdateTrack);

        GlassFocus.Track(this);

        // Stops the knob animation when the switch leaves the tree, and resumes it on return, so a
        // knob unloaded mid-slide still reaches its end.
        Unloaded += (_, _) => GlassFrameLoop.Stop(this);
        Loaded += (_, _) => MoveThumb(animate: true);
    }

    static GlassSwitch()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(GlassSwitch),
            new FrameworkPropertyMetadata(typeof(GlassSwitch)));
        GlassScene.AddContentForegroundOwner(typeof(GlassSwitch));
    }

    public Color? Tint
    {
        get => (Color?)GetValue(TintProperty);
        set => SetValue(TintProperty, value);
    }

    private static double Travel => 18;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _track = GetTemplateChild(TrackPart) as Border;
        _thumb = GetTemplateChild(ThumbPart) as GlassValueThumb;

        if (_track != null)
        {
            _track.Background = _trackBrush;
        }

        if (_thumb != null)
        {
            _thumb.RenderTransform = _offset;
            _thumb.Backdrop = _track;
        }

        // A new template snaps the knob to the current state instead of animating from a stale
        // offset.
        _positioned = false;
        MoveThumb(animate: false);
        UpdateTrack();
    }

    bool IGlassAnimation.Tick(double dt)
    {
        // While dragging, the mouse moves the knob, so Tick leaves it alone but keeps the loop
        // running.
        if (_dragging)
        {
            return true;
        }

        double target = Target();

        if (GlassResolve.Motion(this) == GlassMotion.Full)
        {
            GlassControlMotion.SwitchSpringStep(ref _position, ref _velocity, target, dt);
        }
        else
        {
            SpringState state = SpringSolver.Step(new SpringState(_position, _velocity, target), ReducedSpring, dt);
            _position = state.Value;
            _velocity = state.Velocity;
        }

        _offset.X = _position;
        GlassScene.FindScene(this)?.RequestRealign();

        // Keeps running until the solver lands exactly on the target with zero velocity.
        return !_position.Equals(target) || !_velocity.Equals(0);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new GlassSwitchAutomationPeer(this);

    protected override void OnChecked(RoutedEventArgs e)
    {
        base.OnChecked(e);
        MoveThumb(animate: true);
        UpdateTrack();
    }

    protected override void OnUnchecked(RoutedEventArgs e)
    {
        base.OnUnchecked(e);
        MoveThumb(animate: true);
        UpdateTrack();
    }

    protected override void OnIndeterminate(RoutedEventArgs e)
    {
        base.OnIndeterminate(e);
        MoveThumb(animate: true);
        UpdateTrack();
    }

    protected override void OnIsPressedChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnIsPressedChanged(e);
        UpdateLift();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Recorded before the base call, which for a ButtonBase normally captures the mouse.
        _pressPoint = e.GetPosition(this);
        _pressPosition = _position;
        _dragging = false;
        base.OnMouseLeftButtonDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        // Only a captured move with the left button still down continues the press.
        if (_pressPoint is not { } origin || e.LeftButton != MouseButtonState.Pressed || !IsMouseCaptured)
        {
            return;
        }

        double dx = e.GetPosition(this).X - origin.X;

        if (!_dragging && Math.Abs(dx) < DragThreshold)
        {
            return;
        }

        if (!_dragging)
        {
            _dragging = true;
            UpdateLift();
        }

        // Clamped to the track: pressing at 0 and moving 25 px gives min(18, 25) = 18; pressing at
        // 18 and moving −5 gives 13.
        _position = Math.Max(0, Math.Min(Travel, _pressPosition + dx));
        _velocity = 0;
        _offset.X = _position;
        GlassScene.FindScene(this)?.RequestRealign();
        // Tick returns true while dragging, so the loop keeps realigning; after release it springs
        // from the dropped position.
        GlassFrameLoop.Start(this);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // Captured before the flags are cleared below.
        bool wasDragging = _dragging;

        _pressPoint = null;
        _dragging = false;

        if (wasDragging)
        {
            // The spring toward the committed end completes the gesture; no second toggle.
            _suppressToggle = true;
            // The halfway mark decides: a knob at 10 px turns on, and one at 9 px or less turns
            // off. SetCurrentValue keeps any binding on IsChecked.
            SetCurrentValue(IsCheckedProperty, _position > Travel / 2);
        }

        base.OnMouseLeftButtonUp(e);
        // Cleared after the base call so later clicks toggle normally.
        _suppressToggle = false;
        UpdateLift();
        // Runs after _dragging is cleared, since MoveThumb returns early during a drag.
        MoveThumb(animate: true);
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);

        // Losing capture mid-drag commits nothing; the knob springs back to the end for the
        // unchanged state.
        if (!_dragging)
        {
            return;
        }

        _dragging = false;
        _pressPoint = null;
        UpdateLift();
        MoveThumb(animate: true);
    }

    protected override void OnToggle()
    {
        if (_suppressToggle)
        {
            return;
        }

        base.OnToggle();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        if (GlassAppearanceTracker.Affects(e.Property))
        {
            _appearance.Update();
        }
    }

    private static void OnTintChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((GlassSwitch)d).UpdateTrack();

    /// <summary>
    /// Checked gives 18, unchecked 0, and indeterminate the middle, 9.
    /// </summary>
    private double Target() => IsChecked == true ? Travel : IsChecked == false ? 0 : Travel / 2;

    private void MoveThumb(bool animate)
    {
        if (_dragging)
        {
            return;
        }

        // Snaps when asked, on first placement, or when motion is off.
        if (!animate || !_positioned || GlassResolve.Motion(this) == GlassMotion.None)
        {
            _positioned = true;
            _position = Target();
            _velocity = 0;
            _offset.X = _position;
            GlassFrameLoop.Stop(this);
            GlassScene.FindScene(this)?.RequestRealign();
            return;
        }

        // Tick reads Target every frame, so a state change mid-flight simply redirects the spring.
        GlassFrameLoop.Start(this);
    }

    private void UpdateLift()
    {
        if (_thumb != null)
        {
            // Lifted only while enabled and either pressed or dragging.
            _thumb.IsLifted = IsEnabled && (IsPressed || _dragging);
        }
    }

    // Checked takes the tint or the accent color; high contrast uses the system colors.
    private void UpdateTrack()
    {
        // Indeterminate counts as off.
        bool on = IsChecked == true;
        bool highContrast = SystemParameters.HighContrast;

        if (_track != null)
        {
            _track.BorderBrush = highContrast ? SystemColors.ControlTextBrush : null;
            _track.BorderThickness = new Thickness(highContrast ? 1 : 0);
        }

        if (_thumb != null)
        {
            _thumb.ContrastFace = on ? SystemColors.HighlightTextBrush : SystemColors.ControlTextBrush;
        }

        Color target;

        if (highContrast)
        {
            target = on ? SystemColors.HighlightColor : SystemColors.ControlColor;
        }
        else
        {
            // A tint with zero alpha falls back to the accent colour.
            target = on ? Tint is { A: > 0 } tint ? tint : GlassSystemSettings.AccentColor : OffColor;
        }

        if (_trackBrush.Color == target)
        {
            return;
        }

        // Clearing the animation first lets the new local colour show at once.
        if (GlassResolve.Motion(this) == GlassMotion.None || !IsLoaded)
        {
            _trackBrush.BeginAnimation(SolidColorBrush.ColorProperty, null);
            _trackBrush.Color = target;
            return;
        }

        // Fades from the brush's current colour over 200 ms with a quadratic ease in and out.
        _trackBrush.BeginAnimation(
            SolidColorBrush.ColorProperty,
            new System.Windows.Media.Animation.ColorAnimation(
                target,
                TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
                }
            });
    }
}

public sealed class GlassSwitchAutomationPeer : ToggleButtonAutomationPeer
{
    public GlassSwitchAutomationPeer(GlassSwitch owner)
        : base(owner)
    {
    }

    protected override string GetLocalizedControlTypeCore()
    {
        CultureInfo culture = CultureInfo.CurrentUICulture;

        // Reports "toggle switch" for English UI cultures; other languages get the base type name.
        return culture.TwoLetterISOLanguageName == "en"
            ? "toggle switch"
            : base.GetLocalizedControlTypeCore();
    }

    protected override string GetClassNameCore() => nameof(GlassSwitch);
}
