/*
 * Runs a single-selection ListBox whose template supplies a glass lens inside a canvas host. Four
 * springs drive the lens: its position and length along the bar, and its offset and thickness
 * across it. Selection changes, layout changes and mouse presses start GlassFrameLoop ticks. Each
 * tick measures the selected container in host coordinates, snaps or animates the springs toward
 * it, places the lens and applies a squash-and-stretch scale from the lens velocity. A press on an
 * enabled tab records a drag; past a small threshold the mouse is captured and the lens follows
 * the pointer, and release selects the enabled tab nearest the lens centre. Automation peers
 * present the bar as tabs that always have exactly one selection.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LiquidGlass.Wpf.Rendering;

namespace LiquidGlass.Wpf;

/// <summary>
/// Segmented tab bar with a floating glass lens that glides between items
/// and can be dragged (with elastic stretch) to pick a tab. The lens is a
/// <see cref="GlassSurface"/> living inside a canvas host, positioned through
/// <see cref="Spring"/>s; with <c>GlassMotion.Reduced</c> or <c>GlassMotion.None</c>
/// it snaps to the selected item.
/// </summary>
[TemplatePart(Name = SurfacePart, Type = typeof(GlassSurface))]
[TemplatePart(Name = LensPart, Type = typeof(GlassSurface))]
[TemplatePart(Name = LensHostPart, Type = typeof(Canvas))]
public class GlassTabBar : ListBox, IGlassAnimation
{
    /// <summary>
    /// Material, Appearance and Motion share GlassSurface's properties with inheriting metadata, so
    /// a value set on the bar flows down to the surface and lens in its template.
    /// </summary>
    public static readonly DependencyProperty MaterialProperty =
        GlassSurface.MaterialProperty.AddOwner(typeof(GlassTabBar),
            new FrameworkPropertyMetadata(GlassMaterial.Regular,
                FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty AppearanceProperty =
        GlassSurface.AppearanceProperty.AddOwner(typeof(GlassTabBar),
            new FrameworkPropertyMetadata(GlassAppearance.Automatic,
                FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty MotionProperty =
        GlassSurface.MotionProperty.AddOwner(typeof(GlassTabBar),
            new FrameworkPropertyMetadata(GlassMotion.Full,
                FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Radius, Refraction, Tint and IsInteractive share GlassSurface's properties without
    /// inheritance; a Tint change also refreshes the appearance tracker.
    /// </summary>
    public static readonly DependencyProperty RadiusProperty =
        GlassSurface.RadiusProperty.AddOwner(typeof(GlassTabBar),
            new FrameworkPropertyMetadata(GlassRadius.Capsule));

    public static readonly DependencyProperty RefractionProperty =
        GlassSurface.RefractionProperty.AddOwner(typeof(GlassTabBar),
            new FrameworkPropertyMetadata(double.NaN));

    public static readonly DependencyProperty TintProperty =
        GlassSurface.TintProperty.AddOwner(typeof(GlassTabBar),
            new FrameworkPropertyMetadata(null, OnTintChanged));

    public static readonly DependencyProperty IsInteractiveProperty =
        GlassSurface.IsInteractiveProperty.AddOwner(typeof(GlassTabBar),
            new FrameworkPropertyMetadata(true));

    private const string SurfacePart = "PART_Surface";
    private const string LensPart = "PART_Lens";
    private const string LensHostPart = "PART_LensHost";
    /// <summary>
    /// Distance along the bar axis, in device-independent pixels, that a press must travel before
    /// it counts as a drag rather than a click.
    /// </summary>
    private const double DragThreshold = 4.0;

    private readonly GlassAppearanceTracker _appearance;
    /// <summary>
    /// Lens geometry is kept in axis terms: position and length along the bar, cross offset and
    /// thickness across it, so horizontal and vertical bars share one code path.
    /// </summary>
    private readonly Spring _pos = new(0, GlassSprings.Track);
    private readonly Spring _cross = new(0, GlassSprings.Track);
    private readonly Spring _length = new(0, GlassSprings.Track);
    private readonly Spring _thickness = new(0, GlassSprings.Track);
    /// <summary>
    /// Set as the lens render transform when the template is applied; Tick rewrites its scales
    /// every frame.
    /// </summary>
    private readonly ScaleTransform _stretch = new();

    private GlassSurface? _lens;
    private Canvas? _lensHost;
    /// <summary>
    /// Stays false until the lens has been snapped onto a selected tab with nonzero length; while
    /// false, Tick snaps instead of animating, so the lens never grows in from zero size.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Last nonnegative SelectedIndex, used to pick a replacement when the selected item is removed
    /// from Items.
    /// </summary>
    private int _lastSelectedIndex = -1;
    /// <summary>
    /// An item's bounds in lens-host coordinates, in axis terms. Index -1 marks the placeholder
    /// returned by ItemBoxes.
    /// </summary>
    private readonly struct ItemBox
    {
        public ItemBox(int index, double pos, double cross, double length, double thickness)
        {
            Index = index;
            Pos = pos;
            Cross = cross;
            Length = length;
            Thickness = thickness;
        }

        public int Index { get; }
        public double Pos { get; }
        public double Cross { get; }
        public double Length { get; }
        public double Thickness { get; }
    }

    /// <summary>
    /// Start is the pointer's axis position at press. Grab is the pointer's offset from the lens
    /// centre when the pressed tab was already selected, otherwise zero. Moved flips once the
    /// threshold is crossed.
    /// </summary>
    private sealed class Drag
    {
        public Drag(double start, double grab)
        {
            Start = start;
            Grab = grab;
        }

        public double Start { get; }
        public double Grab { get; }
        public bool Moved { get; set; }
    }

    private Drag? _drag;

    /// <summary>
    /// Forces single selection and contains arrow-key navigation inside the bar.
    /// </summary>
    static GlassTabBar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(GlassTabBar),
            new FrameworkPropertyMetadata(typeof(GlassTabBar)));

        GlassScene.AddContentForegroundOwner(typeof(GlassTabBar));

        SelectionModeProperty.OverrideMetadata(typeof(GlassTabBar),
            new FrameworkPropertyMetadata(SelectionMode.Single));
        KeyboardNavigation.DirectionalNavigationProperty.OverrideMetadata(typeof(GlassTabBar),
            new FrameworkPropertyMetadata(KeyboardNavigationMode.Contained));
    }

    public GlassTabBar()
    {
        _appearance = new GlassAppearanceTracker(this, () => Tint);
        // Removing before adding keeps exactly one LayoutUpdated handler even if Loaded fires more
        // than once.
        Loaded += (_, _) =>
        {
            LayoutUpdated -= OnLayoutUpdated;
            LayoutUpdated += OnLayoutUpdated;
        };
        // Unloading drops any drag in progress and stops the frame loop.
        Unloaded += (_, _) =>
        {
            LayoutUpdated -= OnLayoutUpdated;
            _drag = null;
            GlassFrameLoop.Stop(this);
        };
    }

    public GlassMaterial Material
    {
        get => (GlassMaterial)GetValue(MaterialProperty);
        set => SetValue(MaterialProperty, value);
    }

    public GlassAppearance Appearance
    {
        get => (GlassAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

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

    /// <summary>
    /// A bar with no items always counts as horizontal.
    /// </summary>
    private bool Vertical =>
        Items.Count > 0 && ItemsPanelOrientation() == Orientation.Vertical;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        if (GetTemplateChild(SurfacePart) is GlassSurface surface)
        {
            surface.InputSource = this;
        }

        _lens = GetTemplateChild(LensPart) as GlassSurface;
        _lensHost = GetTemplateChild(LensHostPart) as Canvas;
        if (_lens != null)
        {
            _lens.RenderTransform = _stretch;
        }

        // A new template brings new parts, so the next tick snaps the lens instead of animating
        // it.
        _ready = false;
    }

    /// <summary>
    /// Picks one of three modes: snap (not ready yet, or reduced motion), follow the pointer (drag
    /// past the threshold), or spring to the selected tab. With no measurable selection or no lens
    /// it returns false and ends the frames.
    /// </summary>
    bool IGlassAnimation.Tick(double dt)
    {
        if (SelectedBox() is not { } selected || _lens is null)
        {
            // Place still hides the lens once nothing is selected.
            Place();
            return false;
        }

        var motion = GlassResolve.Motion(this);
        if (!_ready || motion is GlassMotion.Reduced or GlassMotion.None)
        {
            Jump(selected);
            // Readiness waits until the selected container has a real length, so an unsized first
            // layout keeps snapping.
            _ready = selected.Length > 0;
        }
        else if (_drag is { Moved: true })
        {
            var boxes = ItemBoxes();
            // center is the wanted lens centre. The lens takes the length of the nearest enabled
            // tab and is clamped inside the span of all tabs. Example: tabs span 0 to 300, the
            // nearest tab is 100 long and the pointer is at 20, so the centre clamps to 50 and the
            // position target is 0.
            var center = Along(Mouse.GetPosition(_lensHost)) - _drag.Grab;
            var nearest = Nearest(center)?.Length ?? selected.Length;
            var min = boxes.Min(b => b.Pos);
            var max = boxes.Max(b => b.Pos + b.Length);
            var pos = GlassMath.Clamp(center, min + nearest / 2, max - nearest / 2);
            var opts = GlassResolve.Spring(GlassSprings.TrackWhileDragging(nearest, selected.Thickness), motion);
            _pos.Animate(pos - nearest / 2, opts);
            _length.Animate(nearest, opts);
            // Only the along-axis springs follow the pointer; the cross offset and thickness keep
            // tracking the selected tab.
            _cross.Animate(selected.Cross, opts);
            _thickness.Animate(selected.Thickness, opts);
        }
        else
        {
            var opts = GlassResolve.Spring(GlassSprings.Track, motion);
            _pos.Animate(selected.Pos, opts);
            _cross.Animate(selected.Cross, opts);
            _length.Animate(selected.Length, opts);
            _thickness.Animate(selected.Thickness, opts);
        }

        foreach (var s in new[] { _pos, _cross, _length, _thickness })
        {
            s.Step(dt);
        }

        Place();

        // Stretch appears only with Full motion. It grows with the lens speed, is capped at
        // 0.2 and is scaled by 0.6 outside a drag. Example: velocity 400 gives 0.14, then 0.084
        // without a drag, so along is 1.084 and across is about 0.960.
        var stretch = motion != GlassMotion.Full ? 0
            : Math.Min(0.2, Math.Abs(_pos.Velocity) * 0.00035) * (_drag != null ? 1.0 : 0.6);
        var along = 1 + stretch;
        var across = 1 / Math.Sqrt(1 + stretch);
        _stretch.ScaleX = Vertical ? across : along;
        _stretch.ScaleY = Vertical ? along : across;

        GlassScene.FindScene(this)?.RequestRealign();

        // Asks for another frame while not ready, while a drag record exists, or until every
        // spring has settled.
        return !_ready || _drag != null ||
           new[] { _pos, _cross, _length, _thickness }.Any(s => !s.IsSettled);
    }

    protected override DependencyObject GetContainerForItemOverride() => new GlassTabBarItem();

    protected override bool IsItemItsOwnContainerOverride(object item) => item is GlassTabBarItem;

    protected override AutomationPeer OnCreateAutomationPeer() => new GlassTabBarAutomationPeer(this);

    /// <summary>
    /// Returning early skips base, so the empty selection is not passed on; the SetCurrentValue
    /// calls re-enter this method with a real selection. If the removed item is still in Items it
    /// is reselected. Otherwise the last index is clamped to the new range, e.g. last index 4 with
    /// 3 items left selects 2.
    /// </summary>
    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        // Restore the previous selection rather than letting the bar lose it.
        if (SelectedIndex < 0 && Items.Count > 0 && e.RemovedItems.Count > 0)
        {
            if (e.RemovedItems[0] is { } removed && Items.Contains(removed))
            {
                SetCurrentValue(SelectedItemProperty, removed);
                return;
            }

            SetCurrentValue(SelectedIndexProperty, Math.Max(0, Math.Min(_lastSelectedIndex,
                Items.Count - 1)));
            return;
        }

        if (SelectedIndex >= 0)
        {
            _lastSelectedIndex = SelectedIndex;
        }

        base.OnSelectionChanged(e);
        // Starts the frame loop so the lens moves to the new selection.
        GlassFrameLoop.Start(this);
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        if (_lensHost is null || GlassResolve.Motion(this) is GlassMotion.Reduced or GlassMotion.None)
        {
            return;
        }

        // Presses count only on enabled tab containers, and only when motion is neither Reduced nor None.
        if (ContainerFromElement((DependencyObject)e.OriginalSource) is not GlassTabBarItem { IsEnabled: true } item)
        {
            return;
        }

        var point = Along(e.GetPosition(_lensHost));
        // Pressing the selected tab off-centre keeps that offset, so the lens does not jump to
        // centre itself under the pointer.
        var grab = item.IsSelected
            ? point - (_pos.Value + _length.Value / 2)
            : 0.0;
        _drag = new Drag(point, grab);
        GlassFrameLoop.Start(this);
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        base.OnPreviewMouseMove(e);
        if (_drag is not { } drag || _lensHost is null)
        {
            return;
        }

        // A button released before the drag began, without capture, is seen here as not pressed,
        // and the drag is dropped.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _drag = null;
            return;
        }

        // Capturing once the threshold is crossed keeps move and release events arriving after the
        // pointer leaves the bar.
        if (!drag.Moved && Math.Abs(Along(e.GetPosition(_lensHost)) - drag.Start) > DragThreshold)
        {
            drag.Moved = true;
            CaptureMouse();
        }
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        if (_drag is not { } drag)
        {
            return;
        }

        // A release without movement leaves selection to the ListBox's ordinary click handling.
        _drag = null;
        if (!drag.Moved)
        {
            return;
        }

        // Capture is released after _drag is cleared, so OnLostMouseCapture does nothing for this
        // release.
        if (IsMouseCaptured)
        {
            ReleaseMouseCapture();
        }

        // The tab is chosen from the lens's current spring centre, not the pointer, so the choice
        // matches where the lens is drawn.
        if (Nearest(_pos.Value + _length.Value / 2) is { } box)
        {
            SelectedIndex = box.Index;
        }

        e.Handled = true;
        GlassFrameLoop.Start(this);
    }

    /// <summary>
    /// Capture lost for any other reason cancels the drag without selecting, and the lens springs
    /// back to the selected tab.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (_drag is { Moved: true })
        {
            _drag = null;
            GlassFrameLoop.Start(this);
        }
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Refreshes the appearance tracker whenever a property it reports as relevant changes.
        if (GlassAppearanceTracker.Affects(e.Property))
        {
            _appearance.Update();
        }
    }

    private static void OnTintChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((GlassTabBar)d)._appearance.Update();
    }

    private void OnLayoutUpdated(object? sender, EventArgs e) => Follow();

    /// <summary>
    /// Runs after layout passes while the loop is idle. It restarts the loop if the selected tab
    /// has moved or resized by more than 0.01 from the spring values, or if the lens is not ready
    /// yet.
    /// </summary>
    private void Follow()
    {
        if (GlassFrameLoop.IsRunning(this) || SelectedBox() is not { } box)
        {
            return;
        }

        if (!_ready || Math.Abs(box.Pos - _pos.Value) > 0.01
            || Math.Abs(box.Length - _length.Value) > 0.01
            || Math.Abs(box.Cross - _cross.Value) > 0.01
            || Math.Abs(box.Thickness - _thickness.Value) > 0.01)
        {
            GlassFrameLoop.Start(this);
        }
    }

    /// <summary>
    /// Sets all four springs directly, with no animation.
    /// </summary>
    private void Jump(ItemBox box)
    {
        _pos.Jump(box.Pos);
        _cross.Jump(box.Cross);
        _length.Jump(box.Length);
        _thickness.Jump(box.Thickness);
    }

    /// <summary>
    /// Maps the axis values back to canvas left, top, width and height. Sizes are floored at zero,
    /// the lens is hidden when nothing is selected, and the scale is centred on the lens so
    /// stretching happens around its middle.
    /// </summary>
    private void Place()
    {
        if (_lens is null)
        {
            return;
        }

        var vertical = Vertical;
        Canvas.SetLeft(_lens, vertical ? _cross.Value : _pos.Value);
        Canvas.SetTop(_lens, vertical ? _pos.Value : _cross.Value);
        _lens.Width = Math.Max(0, vertical ? _thickness.Value : _length.Value);
        _lens.Height = Math.Max(0, vertical ? _length.Value : _thickness.Value);
        _lens.Visibility = SelectedIndex >= 0 ? Visibility.Visible : Visibility.Hidden;
        _stretch.CenterX = _lens.Width / 2;
        _stretch.CenterY = _lens.Height / 2;
    }

    private double Along(Point p) => Vertical ? p.Y : p.X;

    private ItemBox? SelectedBox() => SelectedIndex < 0 ? null : Box(SelectedIndex);

    /// <summary>Item's box in the host's own coordinates.</summary>
    private ItemBox? Box(int index)
    {
        // Returns null for unrealized or invisible containers, or when the container or the host
        // is not under this bar. A failed transform is also treated as having no box.
        if (_lensHost is null || ItemContainerGenerator.ContainerFromIndex(index) is not GlassTabBarItem container
            || !container.IsVisible || !container.IsDescendantOf(this) || !_lensHost.IsDescendantOf(this))
        {
            return null;
        }

        try
        {
            var bounds = container.TransformToVisual(_lensHost).TransformBounds(new Rect(container.RenderSize));
            return Vertical
                ? new ItemBox(index, bounds.Y, bounds.X, bounds.Height, bounds.Width)
                : new ItemBox(index, bounds.X, bounds.Y, bounds.Width, bounds.Height);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Boxes for measurable items in index order. With none, it returns a single zero-sized
    /// placeholder with index -1, so the Min and Max calls in Tick always have an element; Nearest
    /// skips the placeholder.
    /// </summary>
    private ItemBox[] ItemBoxes()
    {
        var boxes = Enumerable.Range(0, Items.Count).Select(Box).Where(b => b.HasValue).Select(b => b!.Value).ToArray();
        return boxes.Length > 0 ? boxes : new[] { new ItemBox(-1, 0, 0, 0, 0) };
    }

    /// <summary>
    /// Linear scan over enabled tabs by distance between centres. The strict comparison lets ties
    /// keep the earlier index: centres 50 and 150 with a target of 100 pick the first. Returns null
    /// when no tab is enabled.
    /// </summary>
    private ItemBox? Nearest(double center)
    {
        ItemBox? best = null;
        foreach (var box in ItemBoxes())
        {
            if (box.Index < 0 || ItemContainerGenerator.ContainerFromIndex(box.Index) is not UIElement { IsEnabled: true })
            {
                continue;
            }

            if (best is null
                || Math.Abs(box.Pos + box.Length / 2 - center) < Math.Abs(best.Value.Pos + best.Value.Length / 2 - center))
            {
                best = box;
            }
        }

        return best;
    }

    /// <summary>
    /// Orientation is read from the first container's parent panel when that panel is a StackPanel;
    /// any other panel counts as horizontal.
    /// </summary>
    private Orientation ItemsPanelOrientation()
    {
        return ItemContainerGenerator.ContainerFromIndex(0) is FrameworkElement container
            && VisualTreeHelper.GetParent(container) is StackPanel panel
                ? panel.Orientation
                : Orientation.Horizontal;
    }
}

/// <summary>
/// Container created for every item; its default style is keyed to this type.
/// </summary>
public class GlassTabBarItem : ListBoxItem
{
    static GlassTabBarItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(GlassTabBarItem),
            new FrameworkPropertyMetadata(typeof(GlassTabBarItem)));
    }

    public GlassTabBarItem()
    {
        GlassFocus.Track(this);
    }
}

/// <summary>
/// Reports no multi-select and a required selection, matching OnSelectionChanged's refusal to leave
/// the bar empty.
/// </summary>
public sealed class GlassTabBarAutomationPeer : ListBoxAutomationPeer, ISelectionProvider
{
    public GlassTabBarAutomationPeer(GlassTabBar owner) : base(owner)
    {
    }

    bool ISelectionProvider.CanSelectMultiple => false;

    bool ISelectionProvider.IsSelectionRequired => true;

    IRawElementProviderSimple[] ISelectionProvider.GetSelection()
    {
        // Returns the child peer whose item equals SelectedItem, or an empty array when nothing is
        // selected or no child peer matches.
        var selected = ((GlassTabBar)Owner).SelectedItem;
        if (selected is null || GetChildren() is not { } peers)
        {
            return Array.Empty<IRawElementProviderSimple>();
        }

        foreach (var peer in peers)
        {
            if (peer is ItemAutomationPeer item && Equals(item.Item, selected))
            {
                return new[] { ProviderFromPeer(peer) };
            }
        }

        return Array.Empty<IRawElementProviderSimple>();
    }

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Tab;

    protected override string GetClassNameCore() => nameof(GlassTabBar);

    protected override ItemAutomationPeer CreateItemAutomationPeer(object item) =>
        new GlassTabBarItemAutomationPeer(item, this);
}

/// <summary>
/// Item peers report themselves as tab items under their own class name.
/// </summary>
public sealed class GlassTabBarItemAutomationPeer : ListBoxItemAutomationPeer
{
    public GlassTabBarItemAutomationPeer(object owner, SelectorAutomationPeer selectorAutomationPeer)
        : base(owner, selectorAutomationPeer)
    {
    }

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.TabItem;

    protected override string GetClassNameCore() => nameof(GlassTabBarItem);
}
