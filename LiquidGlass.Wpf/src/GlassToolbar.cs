/*
 * Arranges a toolbar's items into glass clusters inside a templated Grid host. Every change to
 * Items, orientation, spacing or a cluster option leads to Rebuild. Rebuild detaches all items,
 * reuses the existing cluster surfaces in order, and lays clusters and spacers out as one row or
 * one column of grid tracks. Class handlers on keyboard and mouse events decide whether a focused
 * button shows its focus visual. The spacer asks its toolbar to rebuild when its sizing changes,
 * and nothing is laid out until OnApplyTemplate finds the host part.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using LiquidGlass.Wpf.Rendering;

namespace LiquidGlass.Wpf;

/// <summary>Groups actions in a real capsule or rounded-rectangle liquid-glass surface.</summary>
[ContentProperty(nameof(Items))]
[TemplatePart(Name = HostPart, Type = typeof(Grid))]
public class GlassToolbar : Control
{
    /// <summary>
    /// Material, Appearance and Motion are inherited values, so they reach the clusters and items
    /// through the element tree rather than being copied by Configure.
    /// </summary>
    public static readonly DependencyProperty MaterialProperty = GlassSurface.MaterialProperty.AddOwner(typeof(GlassToolbar), new FrameworkPropertyMetadata(GlassMaterial.Regular, FrameworkPropertyMetadataOptions.Inherits));
    public static readonly DependencyProperty AppearanceProperty = GlassSurface.AppearanceProperty.AddOwner(typeof(GlassToolbar), new FrameworkPropertyMetadata(GlassAppearance.Automatic, FrameworkPropertyMetadataOptions.Inherits));
    public static readonly DependencyProperty MotionProperty = GlassSurface.MotionProperty.AddOwner(typeof(GlassToolbar), new FrameworkPropertyMetadata(GlassMotion.Full, FrameworkPropertyMetadataOptions.Inherits));
    /// <summary>
    /// Radius, Refraction, Tint, IsInteractive and Inset are copied onto each cluster in Configure,
    /// so any change to them triggers a full rebuild.
    /// </summary>
    public static readonly DependencyProperty RadiusProperty = GlassSurface.RadiusProperty.AddOwner(typeof(GlassToolbar), new FrameworkPropertyMetadata(GlassRadius.Capsule, OnClusterOptionChanged));
    public static readonly DependencyProperty RefractionProperty = GlassSurface.RefractionProperty.AddOwner(typeof(GlassToolbar), new FrameworkPropertyMetadata(double.NaN, OnClusterOptionChanged));
    public static readonly DependencyProperty TintProperty = GlassSurface.TintProperty.AddOwner(typeof(GlassToolbar), new FrameworkPropertyMetadata(null, OnClusterOptionChanged));
    public static readonly DependencyProperty IsInteractiveProperty = GlassSurface.IsInteractiveProperty.AddOwner(typeof(GlassToolbar), new FrameworkPropertyMetadata(true, OnClusterOptionChanged));
    /// <summary>
    /// Orientation and Spacing shape the grid tracks and the stack panels, so they also rebuild.
    /// </summary>
    public static readonly DependencyProperty OrientationProperty = StackPanel.OrientationProperty.AddOwner(typeof(GlassToolbar), new FrameworkPropertyMetadata(Orientation.Horizontal, OnLayoutChanged));
    public static readonly DependencyProperty InsetProperty = DependencyProperty.Register(nameof(Inset), typeof(double), typeof(GlassToolbar), new FrameworkPropertyMetadata(4.0, OnClusterOptionChanged));
    public static readonly DependencyProperty SpacingProperty = DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(GlassToolbar), new FrameworkPropertyMetadata(4.0, OnLayoutChanged));

    private const string HostPart = "PART_Host";
    private readonly GlassAppearanceTracker _appearance;
    /// <summary>
    /// Stays null until the template is applied, and Rebuild does nothing while it is null.
    /// </summary>
    private Grid? _host;

    static GlassToolbar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(GlassToolbar), new FrameworkPropertyMetadata(typeof(GlassToolbar)));
        GlassScene.AddContentForegroundOwner(typeof(GlassToolbar));
        // The toolbar itself never takes focus, Tab moves on through its buttons (Continue), and
        // the toolbar forms its own focus scope.
        FocusableProperty.OverrideMetadata(typeof(GlassToolbar), new FrameworkPropertyMetadata(false));
        KeyboardNavigation.TabNavigationProperty.OverrideMetadata(typeof(GlassToolbar), new FrameworkPropertyMetadata(KeyboardNavigationMode.Continue));
        FocusManager.IsFocusScopeProperty.OverrideMetadata(typeof(GlassToolbar), new FrameworkPropertyMetadata(true));
        EventManager.RegisterClassHandler(typeof(GlassToolbar), Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnItemGotFocus));
        EventManager.RegisterClassHandler(typeof(GlassToolbar), Keyboard.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnItemLostFocus));
        EventManager.RegisterClassHandler(typeof(GlassToolbar), Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(OnItemPreviewMouseDown));
        // Registered with handledEventsToo so Tab and arrow presses still count after a button or
        // another handler has marked them handled.
        EventManager.RegisterClassHandler(typeof(GlassToolbar), Keyboard.KeyDownEvent, new KeyEventHandler(OnItemKeyDown), handledEventsToo: true);
    }

    public GlassToolbar()
    {
        _appearance = new GlassAppearanceTracker(this, () => Tint);
        // Changes made before the template is applied are ignored by Rebuild, and OnApplyTemplate
        // later builds from the full collection.
        Items.CollectionChanged += OnItemsChanged;
    }

    public ObservableCollection<UIElement> Items { get; } = new();
    public GlassMaterial Material { get => (GlassMaterial)GetValue(MaterialProperty); set => SetValue(MaterialProperty, value); }
    public GlassAppearance Appearance { get => (GlassAppearance)GetValue(AppearanceProperty); set => SetValue(AppearanceProperty, value); }
    public GlassMotion Motion { get => (GlassMotion)GetValue(MotionProperty); set => SetValue(MotionProperty, value); }
    public GlassRadius Radius { get => (GlassRadius)GetValue(RadiusProperty); set => SetValue(RadiusProperty, value); }
    public double Refraction { get => (double)GetValue(RefractionProperty); set => SetValue(RefractionProperty, value); }
    public Color? Tint { get => (Color?)GetValue(TintProperty); set => SetValue(TintProperty, value); }
    public bool IsInteractive { get => (bool)GetValue(IsInteractiveProperty); set => SetValue(IsInteractiveProperty, value); }
    public Orientation Orientation { get => (Orientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
    public double Inset { get => (double)GetValue(InsetProperty); set => SetValue(InsetProperty, value); }
    public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // A missing or non-Grid part leaves _host null and the toolbar shows nothing.
        _host = GetTemplateChild(HostPart) as Grid;
        Rebuild();
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new GlassToolbarAutomationPeer(this);
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (GlassAppearanceTracker.Affects(e.Property)) _appearance.Update();
    }

    private static void OnItemGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // The outline is shown only when the most recent input came from the keyboard, so focus
        // gained by clicking stays unmarked.
        if (e.NewFocus is ButtonBase button)
            GlassScene.SetIsFocusVisible(button, InputManager.Current.MostRecentInputDevice is KeyboardDevice);
    }

    private static void OnItemLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.OldFocus is ButtonBase button) GlassScene.SetIsFocusVisible(button, false);
    }

    private static void OnItemPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Runs in the preview phase, before the click can move focus, and only for a focused
        // button inside this toolbar, so a keyboard outline does not linger once the mouse is
        // used.
        if (Keyboard.FocusedElement is ButtonBase button && ((GlassToolbar)sender).IsAncestorOf(button))
            GlassScene.SetIsFocusVisible(button, false);
    }

    private static void OnItemKeyDown(object sender, KeyEventArgs e)
    {
        // The && binds looser than the is pattern, so any of the five keys counts only when it
        // came from a button.
        if (e.Key is Key.Tab or Key.Left or Key.Right or Key.Up or Key.Down && e.OriginalSource is ButtonBase button)
            GlassScene.SetIsFocusVisible(button, true);
    }

    private static void OnClusterOptionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var toolbar = (GlassToolbar)d;
        // The tracker reads Tint through the delegate given in the constructor, so it is updated
        // here as well as the clusters being rebuilt.
        if (e.Property == TintProperty) toolbar._appearance.Update();
        toolbar.Rebuild();
    }

    private static void OnLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((GlassToolbar)d).Rebuild();
    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    /// <summary>
    /// Gives GlassToolbarSpacer a way to trigger a rebuild while Rebuild stays private.
    /// </summary>
    internal void Refresh() => Rebuild();

    private void Rebuild()
    {
        if (_host is null) return;
        bool horizontal = Orientation == Orientation.Horizontal;
        var clusters = new List<GlassSurface>();

        // Each old cluster's panel is emptied first so its items lose that parent and can be added
        // to a panel again below. Spacers and any other children are simply dropped when the host
        // is cleared.
        foreach (var child in _host.Children.OfType<UIElement>())
        {
            if (child is not GlassSurface surface) continue;
            ((Panel)surface.Content).Children.Clear();
            clusters.Add(surface);
        }

        // Clusters that this pass does not reuse stay detached and are discarded.
        _host.Children.Clear();
        _host.ColumnDefinitions.Clear();
        _host.RowDefinitions.Clear();
        int index = 0;
        int clusterIndex = 0;
        SpacedStackPanel? current = null;

        // For Items A, B, a flexible spacer and C laid out horizontally, A opens cluster 0 in Auto
        // column 0 and B joins it. The spacer ends that cluster and takes Star column 1, and C
        // opens cluster 1 in Auto column 2. Consecutive spacers each get their own track, and an
        // empty Items leaves the host with no tracks.
        foreach (var item in Items)
        {
            if (item is GlassToolbarSpacer spacer)
            {
                current = null;
                // Flexible spacers take a star track that absorbs the leftover space, while fixed
                // ones take an Auto track sized by the spacer's own 8-unit measure.
                Place(spacer, spacer.Sizing == GlassSpacerSizing.Flexible ? new GridLength(1, GridUnitType.Star) : GridLength.Auto, ref index, horizontal);
                continue;
            }

            if (current is null)
            {
                // Surfaces from the previous build are reused in their old order, and new ones are
                // created only when more clusters are needed.
                var cluster = clusterIndex < clusters.Count ? clusters[clusterIndex] : NewCluster();
                clusterIndex++;
                Configure(cluster);
                current = (SpacedStackPanel)cluster.Content;
                current.Orientation = Orientation;
                current.Spacing = Spacing;
                Place(cluster, GridLength.Auto, ref index, horizontal);
            }
            current.Children.Add(item);
        }
    }

    /// <summary>
    /// Rebuild casts Content to SpacedStackPanel, so every cluster must come from here.
    /// </summary>
    private static GlassSurface NewCluster() => new()
    {
        IsFluid = true,
        Content = new SpacedStackPanel(),
        HorizontalContentAlignment = HorizontalAlignment.Left,
        VerticalContentAlignment = VerticalAlignment.Center
    };

    private void Configure(GlassSurface cluster)
    {
        cluster.Radius = Radius;
        cluster.Refraction = Refraction;
        cluster.Tint = Tint;
        cluster.IsInteractive = IsInteractive;
        cluster.Padding = new Thickness(Inset);
        // Holds a 40-unit minimum across the bar, as height for a horizontal toolbar and width for
        // a vertical one, with no minimum along the other axis.
        cluster.MinHeight = Orientation == Orientation.Horizontal ? 40 : 0;
        cluster.MinWidth = Orientation == Orientation.Vertical ? 40 : 0;
    }

    /// <summary>
    /// The index is shared by clusters and spacers, so each element gets the next track in order.
    /// The other axis stays at 0, so all elements share a single row or column.
    /// </summary>
    private void Place(UIElement element, GridLength length, ref int index, bool horizontal)
    {
        if (horizontal)
        {
            _host!.ColumnDefinitions.Add(new ColumnDefinition { Width = length });
            Grid.SetColumn(element, index);
            Grid.SetRow(element, 0);
        }
        else
        {
            _host!.RowDefinitions.Add(new RowDefinition { Height = length });
            Grid.SetRow(element, index);
            Grid.SetColumn(element, 0);
        }
        _host.Children.Add(element);
        index++;
    }
}

/// <summary>Automatic or fixed separation between unrelated toolbar action clusters.</summary>
public class GlassToolbarSpacer : FrameworkElement
{
    public static readonly DependencyProperty SizingProperty = DependencyProperty.Register(
        nameof(Sizing),
        typeof(GlassSpacerSizing),
        typeof(GlassToolbarSpacer),
        new FrameworkPropertyMetadata(GlassSpacerSizing.Flexible, FrameworkPropertyMetadataOptions.AffectsParentMeasure, OnSizingChanged));

    /// <summary>
    /// Width and height reported by every spacer's measure, whatever its Sizing.
    /// </summary>
    public const double FixedGap = 8.0;

    static GlassToolbarSpacer()
    {
        FocusableProperty.OverrideMetadata(typeof(GlassToolbarSpacer), new FrameworkPropertyMetadata(false));
    }

    public GlassSpacerSizing Sizing { get => (GlassSpacerSizing)GetValue(SizingProperty); set => SetValue(SizingProperty, value); }
    /// <summary>
    /// Always reports 8 by 8 whatever space is offered. In a star track the grid still arranges the
    /// spacer over the remaining space.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(FixedGap, FixedGap);

    private static void OnSizingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a spacer placed directly in a toolbar's template host Grid finds its toolbar. The
        // rebuild then swaps its track between Star and Auto.
        if ((VisualTreeHelper.GetParent(d) as Grid)?.TemplatedParent is GlassToolbar toolbar) toolbar.Refresh();
    }
}

/// <summary>Automation peer that exposes <see cref="GlassToolbar"/> as a grouped toolbar.</summary>
public sealed class GlassToolbarAutomationPeer : FrameworkElementAutomationPeer
{
    public GlassToolbarAutomationPeer(GlassToolbar owner) : base(owner) { }
    /// <summary>
    /// Screen readers see the control as a toolbar, and its class name is reported as GlassToolbar.
    /// </summary>
    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.ToolBar;
    protected override string GetClassNameCore() => nameof(GlassToolbar);
}
