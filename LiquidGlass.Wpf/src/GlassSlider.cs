/*
 * A slider that paints a tinted fill from the track start to the thumb centre and marks its thumb
 * visual as lifted while it is dragged. The template supplies the track visual, the fill border
 * and the track's thumb; OnApplyTemplate wires them up, and afterwards value, size, range,
 * orientation or direction changes recompute the fill length. The fill colour comes from
 * high-contrast mode first, then a visible Tint, then the system accent, and is recomputed
 * whenever Tint or a tracked appearance property changes. Value changes also ask the enclosing
 * scene to realign on its next frame tick.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using LiquidGlass.Wpf.Rendering;

namespace LiquidGlass.Wpf;

[TemplatePart(Name = TrackVisualPart, Type = typeof(FrameworkElement))]
[TemplatePart(Name = FillPart, Type = typeof(Border))]
public class GlassSlider : Slider
{
    /// <summary>
    /// Shares GlassSurface's Tint property with a null default, so the accent colour is used until
    /// a tint is set.
    /// </summary>
    public static readonly DependencyProperty TintProperty =
        GlassSurface.TintProperty.AddOwner(typeof(GlassSlider),
            new FrameworkPropertyMetadata(null, OnTintChanged));

    static GlassSlider()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(GlassSlider),
            new FrameworkPropertyMetadata(typeof(GlassSlider)));
        GlassScene.AddContentForegroundOwner(typeof(GlassSlider));
        // Clicking the track moves the thumb straight to the clicked point instead of paging
        // toward it.
        IsMoveToPointEnabledProperty.OverrideMetadata(typeof(GlassSlider),
            new FrameworkPropertyMetadata(true));
    }

    private const string TrackVisualPart = "PART_TrackVisual";
    private const string FillPart = "PART_Fill";
    /// <summary>
    /// A single brush is reused; UpdateFill only changes its Color, so the fill keeps the same
    /// Background object across colour changes.
    /// </summary>
    private readonly SolidColorBrush _fillBrush = new(GlassSystemSettings.DefaultAccent);
    private readonly GlassAppearanceTracker _appearance;
    private FrameworkElement? _trackVisual;
    private Border? _fill;
    private Track? _track;
    private GlassValueThumb? _thumbVisual;

    public GlassSlider()
    {
        _appearance = new GlassAppearanceTracker(this, () => null, UpdateFill);
        GlassFocus.Track(this);
    }

    public Color? Tint
    {
        get => (Color?)GetValue(TintProperty);
        set => SetValue(TintProperty, value);
    }

    /// <summary>
    /// Every part is optional: without the fill or track visual the fill length is never set, and
    /// without a thumb visual lifting does nothing.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _trackVisual = GetTemplateChild(TrackVisualPart) as FrameworkElement;
        _fill = GetTemplateChild(FillPart) as Border;
        _track = GetTemplateChild("PART_Track") as Track;
        if (_fill is not null) _fill.Background = _fillBrush;
        var thumb = _track?.Thumb;
        if (thumb is not null)
        {
            // Applying the thumb's template first makes its named parts exist, so FindName can
            // locate PART_Visual.
            thumb.ApplyTemplate();
            _thumbVisual = thumb.Template?.FindName("PART_Visual", thumb) as GlassValueThumb;
            if (_thumbVisual is not null) _thumbVisual.Backdrop = _trackVisual;
            thumb.DragStarted += (_, _) => Lift(true);
            thumb.DragCompleted += (_, _) => Lift(false);
            // Losing mouse capture also drops the lift, covering drags that end without
            // DragCompleted.
            thumb.LostMouseCapture += (_, _) => Lift(false);
        }
        UpdateFill();
    }

    protected override void OnValueChanged(double oldValue, double newValue)
    {
        base.OnValueChanged(oldValue, newValue);
        UpdateFillLength();
        GlassScene.FindScene(this)?.RequestRealign();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        UpdateFillLength();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (GlassAppearanceTracker.Affects(e.Property)) _appearance.Update();
        if (ReferenceEquals(e.Property, MinimumProperty) ||
            ReferenceEquals(e.Property, MaximumProperty) ||
            ReferenceEquals(e.Property, OrientationProperty) ||
            ReferenceEquals(e.Property, IsDirectionReversedProperty))
        {
            UpdateFillLength();
        }
    }

    private static void OnTintChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((GlassSlider)d).UpdateFill();

    private void Lift(bool lifted)
    {
        // A disabled slider never shows a lifted thumb.
        if (_thumbVisual is not null) _thumbVisual.IsLifted = lifted && IsEnabled;
    }

    /// <summary>
    /// A tint whose alpha is 0 counts as no tint and falls through to the accent colour.
    /// </summary>
    private void UpdateFill() => _fillBrush.Color = SystemParameters.HighContrast ? SystemColors.HighlightColor : Tint is { A: > 0 } tint ? tint : GlassSystemSettings.AccentColor;

    /// <summary>
    /// The fill runs to the thumb centre, e.g. Minimum 0, Maximum 100, Value 25, a 200-wide track
    /// and a 20-wide thumb give 0.25 * 180 + 10 = 55; an empty or inverted range gives progress 0,
    /// a fill of half the thumb.
    /// </summary>
    private void UpdateFillLength()
    {
        if (_fill is null || _trackVisual is null || _track is not { } track) return;
        var range = Maximum - Minimum;
        var progress = range > 0 ? GlassMath.Sat((Value - Minimum) / range) : 0;
        var vertical = Orientation == Orientation.Vertical;
        var visibleTrackLength = vertical ? _trackVisual.ActualHeight : _trackVisual.ActualWidth;
        var thumbExtent = track.Thumb is { } thumb ? vertical ? thumb.Height : thumb.Width : 0;
        // A thumb with automatic size reports NaN, so fixed extents of 16 vertical and 20
        // horizontal stand in.
        if (double.IsNaN(thumbExtent)) thumbExtent = vertical ? 16 : 20;
        // When the track is shorter than the thumb the formula can go negative, and Math.Max keeps
        // the length at 0 or above.
        var fillLength = Math.Max(0, progress * (visibleTrackLength - thumbExtent) + thumbExtent / 2);
        if (!vertical)
        {
            _fill.Width = fillLength;
            // Resetting the other dimension to NaN lets the stretch alignment take effect after an
            // orientation switch.
            _fill.Height = double.NaN;
            // The fill is anchored where the value starts: left, or right when reversed; for
            // vertical sliders bottom, or top when reversed.
            _fill.HorizontalAlignment = IsDirectionReversed ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            _fill.VerticalAlignment = VerticalAlignment.Stretch;
        }
        else
        {
            _fill.Height = fillLength;
            _fill.Width = double.NaN;
            _fill.VerticalAlignment = IsDirectionReversed ? VerticalAlignment.Top : VerticalAlignment.Bottom;
            _fill.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
    }
}
