/*
 * Implements a glass-styled menu item that toggles its checked state when checkable, raises
 * Checked or Unchecked, and tells its owning GlassMenu through OnItemChosen that an item was
 * chosen unless StaysOpenOnClick is set. Header is mirrored into Content until Content is set some
 * other way. GlassMenuItemsHost shows the menu's own Items collection in a StackPanel, wraps
 * non-element items in GlassMenuItem containers, and follows the menu's item template and style
 * properties through one-way bindings. An item finds its menu either by walking the logical tree
 * or through the host's Owner. GlassMenuPanel is the focus-scoped surface that pushes its
 * legibility into its Lens. The automation peers expose expand and collapse on the menu and its
 * trigger button, and invoke and toggle on items, raising property-changed events when that state
 * moves.
 */
namespace LiquidGlass.Wpf;

using System;
using System.Collections;
using System.Security;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using LiquidGlass.Wpf.Rendering;

/// <summary>A glass-styled menu-item row.</summary>
public class GlassMenuItem : ButtonBase
{
    /// <summary>The item content.</summary>
    public static readonly DependencyProperty HeaderProperty = HeaderedContentControl.HeaderProperty.AddOwner(
        typeof(GlassMenuItem),
        new FrameworkPropertyMetadata(null, OnHeaderChanged));

    /// <summary>A leading icon.</summary>
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon),
        typeof(object),
        typeof(GlassMenuItem),
        new FrameworkPropertyMetadata(null));

    /// <summary>Gesture text shown after the header.</summary>
    public static readonly DependencyProperty InputGestureTextProperty = DependencyProperty.Register(
        nameof(InputGestureText),
        typeof(string),
        typeof(GlassMenuItem),
        new FrameworkPropertyMetadata(string.Empty));

    /// <summary>Whether the item is checkable.</summary>
    public static readonly DependencyProperty IsCheckableProperty = DependencyProperty.Register(
        nameof(IsCheckable),
        typeof(bool),
        typeof(GlassMenuItem),
        new FrameworkPropertyMetadata(false));

    /// <summary>Whether the item is checked.</summary>
    public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(
        nameof(IsChecked),
        typeof(bool),
        typeof(GlassMenuItem),
        new FrameworkPropertyMetadata(
            false,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            OnIsCheckedChanged));

    /// <summary>Keeps the menu open after activation.</summary>
    public static readonly DependencyProperty StaysOpenOnClickProperty = DependencyProperty.Register(
        nameof(StaysOpenOnClick),
        typeof(bool),
        typeof(GlassMenuItem),
        new FrameworkPropertyMetadata(false));

    /// <summary>Raised when <see cref="IsChecked"/> becomes true.</summary>
    public static readonly RoutedEvent CheckedEvent = MenuItem.CheckedEvent.AddOwner(typeof(GlassMenuItem));

    /// <summary>Raised when <see cref="IsChecked"/> becomes false.</summary>
    public static readonly RoutedEvent UncheckedEvent = MenuItem.UncheckedEvent.AddOwner(typeof(GlassMenuItem));

    /// <summary>
    /// True while Content holds a copy of Header, so later Header changes keep replacing it;
    /// cleared as soon as Content is set by anything else.
    /// </summary>
    private bool _contentFromHeader;
    /// <summary>
    /// Set only while OnHeaderChanged writes Content, so OnContentChanged can tell that copy apart
    /// from an outside change and keep _contentFromHeader.
    /// </summary>
    private bool _copyingHeader;

    /// <summary>
    /// Points the default style key at this type so a theme style keyed to GlassMenuItem is applied
    /// rather than one for ButtonBase.
    /// </summary>
    static GlassMenuItem() => DefaultStyleKeyProperty.OverrideMetadata(typeof(GlassMenuItem), new FrameworkPropertyMetadata(typeof(GlassMenuItem)));

    /// <summary>Initializes a new instance.</summary>
    public GlassMenuItem()
    {
        GlassFocus.Track(this);
        // Hovering an enabled item gives it keyboard focus, so a following Enter press goes to the
        // row under the mouse; disabled items are left unfocused.
        MouseEnter += (_, _) =>
        {
            if (IsEnabled)
            {
                _ = Focus();
            }
        };
    }

    /// <summary>Raised when the item becomes checked.</summary>
    public event RoutedEventHandler Checked
    {
        add => AddHandler(CheckedEvent, value);
        remove => RemoveHandler(CheckedEvent, value);
    }

    /// <summary>Raised when the item becomes unchecked.</summary>
    public event RoutedEventHandler Unchecked
    {
        add => AddHandler(UncheckedEvent, value);
        remove => RemoveHandler(UncheckedEvent, value);
    }

    /// <summary>Gets or sets the item content.</summary>
    public object Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    /// <summary>Gets or sets a leading icon.</summary>
    public object Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>Gets or sets gesture text shown after the header.</summary>
    public string InputGestureText
    {
        get => (string)GetValue(InputGestureTextProperty);
        set => SetValue(InputGestureTextProperty, value);
    }

    /// <summary>Gets or sets a value indicating whether the item is checkable.</summary>
    public bool IsCheckable
    {
        get => (bool)GetValue(IsCheckableProperty);
        set => SetValue(IsCheckableProperty, value);
    }

    /// <summary>Gets or sets a value indicating whether the item is checked.</summary>
    public bool IsChecked
    {
        get => (bool)GetValue(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }

    /// <summary>Gets or sets a value indicating whether activation keeps the menu open.</summary>
    public bool StaysOpenOnClick
    {
        get => (bool)GetValue(StaysOpenOnClickProperty);
        set => SetValue(StaysOpenOnClickProperty, value);
    }

    /// <inheritdoc />
    protected override void OnClick()
    {
        // The toggle happens before base.OnClick, so Click handlers and any command already see
        // the new IsChecked; SetCurrentValue keeps a two-way binding on IsChecked in place instead
        // of replacing it with a local value.
        if (this.IsCheckable)
        {
            this.SetCurrentValue(IsCheckedProperty, !this.IsChecked);
        }

        base.OnClick();
        // Click handlers run first and the menu is told afterwards; when Menu() finds no owning
        // menu the null-conditional call does nothing and no menu closes.
        if (!this.StaysOpenOnClick)
        {
            this.Menu()?.OnItemChosen();
        }
    }

    /// <inheritdoc />
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Only an Enter that the base class left unhandled activates the item here, and marking it
        // handled stops it from routing further up.
        if (e.Handled || e.Key != Key.Enter)
        {
            return;
        }

        this.OnClick();
        e.Handled = true;
    }

    /// <inheritdoc />
    protected override AutomationPeer OnCreateAutomationPeer() => new GlassMenuItemAutomationPeer(this);

    /// <inheritdoc />
    protected override void OnContentChanged(object oldContent, object newContent)
    {
        // Any Content change that did not come from the Header copy means Content was set
        // directly, so Header stops overwriting it from then on.
        base.OnContentChanged(oldContent, newContent);
        if (!this._copyingHeader)
        {
            this._contentFromHeader = false;
        }
    }

    /// <summary>
    /// Lets the automation peer run the same path as a mouse click, including the check toggle and
    /// closing the menu.
    /// </summary>
    internal void AutomationClick() => this.OnClick();

    /// <summary>
    /// Walks logical parents first, which finds the menu for an item whose logical parent chain
    /// reaches it; a generated container has no such chain, so the fallback reaches the menu
    /// through the GlassMenuItemsHost's Owner, and null comes back when neither applies.
    /// </summary>
    private GlassMenu Menu()
    {
        for (DependencyObject parent = LogicalTreeHelper.GetParent(this); parent != null; parent = LogicalTreeHelper.GetParent(parent))
        {
            if (parent is GlassMenu menu)
            {
                return menu;
            }
        }

        return ItemsControl.ItemsControlFromItemContainer(this) is GlassMenuItemsHost host ? host.Owner : null;
    }

    /// <summary>
    /// Worked case: with Content null, setting Header to "Open" copies it and sets the flag;
    /// changing Header to "Close" replaces Content again; after Content is set to "X" directly the
    /// flag is false and further Header changes leave "X" alone. Setting Header to null while
    /// mirroring clears Content and the flag, so the next Header is copied again because Content is
    /// then null.
    /// </summary>
    private static void OnHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        GlassMenuItem item = (GlassMenuItem)d;
        if (item.Content != null && !item._contentFromHeader)
        {
            return;
        }

        item._copyingHeader = true;
        try
        {
            item.SetCurrentValue(ContentProperty, e.NewValue);
        }
        finally
        {
            item._copyingHeader = false;
        }

        item._contentFromHeader = e.NewValue != null;
    }

    /// <summary>
    /// Checked or Unchecked is raised on every change, whether it came from a click, a binding or
    /// code; FromElement returns only a peer that already exists, so no automation event is raised
    /// before an automation client has asked for one.
    /// </summary>
    private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        GlassMenuItem item = (GlassMenuItem)d;
        bool newValue = (bool)e.NewValue;
        item.RaiseEvent(new RoutedEventArgs(newValue ? CheckedEvent : UncheckedEvent, item));
        if (UIElementAutomationPeer.FromElement(item) is GlassMenuItemAutomationPeer peer)
        {
            peer.RaiseToggleChanged((bool)e.OldValue, newValue);
        }
    }
}

/// <summary>UI automation peer for <see cref="GlassMenu"/>.</summary>
public sealed class GlassMenuAutomationPeer : FrameworkElementAutomationPeer, System.Windows.Automation.Provider.IExpandCollapseProvider
{
    /// <summary>Initializes a new instance.</summary>
    public GlassMenuAutomationPeer(GlassMenu owner)
        : base(owner)
    {
    }

    /// <summary>
    /// The owner is always the GlassMenu passed to the constructor, so this cast cannot fail.
    /// </summary>
    private GlassMenu Menu => (GlassMenu)this.Owner;

    /// <inheritdoc />
    public ExpandCollapseState ExpandCollapseState =>
        this.Menu.IsOpen ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;

    /// <inheritdoc />
    public void Expand()
    {
        // SetCurrentValue leaves any binding on IsOpen intact; the property-changed event is
        // raised separately through RaiseExpandCollapseChanged, not here.
        this.Menu.SetCurrentValue(GlassMenu.IsOpenProperty, true);
    }

    /// <inheritdoc />
    public void Collapse()
    {
        this.Menu.SetCurrentValue(GlassMenu.IsOpenProperty, false);
    }

    /// <inheritdoc />
    public override object GetPattern(PatternInterface patternInterface)
    {
        // Adds only the ExpandCollapse pattern; every other pattern request goes to the base peer.
        return patternInterface == PatternInterface.ExpandCollapse ? this : base.GetPattern(patternInterface);
    }

    /// <summary>
    /// Maps the old and new open flags to Expanded or Collapsed so clients are told of the change;
    /// it must be called with the value IsOpen had before the change.
    /// </summary>
    internal void RaiseExpandCollapseChanged(bool oldValue, bool newValue)
    {
        this.RaisePropertyChangedEvent(
            ExpandCollapsePatternIdentifiers.ExpandCollapseStateProperty,
            oldValue ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed,
            newValue ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed);
    }

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;

    protected override string GetClassNameCore() => nameof(GlassMenu);

    /// <summary>
    /// Uses an explicit automation name when it has text, otherwise the menu's Header as text,
    /// otherwise an empty string.
    /// </summary>
    protected override string GetNameCore() => base.GetNameCore() is { Length: > 0 } name ? name : this.Menu.Header?.ToString() ?? string.Empty;

    /// <summary>
    /// Returning false for both control and content views hides this element from clients that
    /// browse those views, so it appears only in the raw view.
    /// </summary>
    protected override bool IsControlElementCore() => false;

    protected override bool IsContentElementCore() => false;
}

/// <summary>
/// Peer for the GlassButton that opens a menu: it keeps ordinary button behaviour and adds expand
/// and collapse, which act on _menu rather than on the button.
/// </summary>
internal sealed class GlassMenuTriggerAutomationPeer : ButtonAutomationPeer, System.Windows.Automation.Provider.IExpandCollapseProvider
{
    private readonly GlassMenu _menu;

    public GlassMenuTriggerAutomationPeer(GlassButton owner, GlassMenu menu)
        : base(owner) => this._menu = menu;

    public ExpandCollapseState ExpandCollapseState =>
        this._menu.IsOpen ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;

    public void Expand()
    {
        // A disabled trigger refuses automation expand or collapse with ElementNotEnabledException
        // and leaves the menu unchanged.
        if (!this.IsEnabled())
        {
            throw new ElementNotEnabledException();
        }

        this._menu.SetCurrentValue(GlassMenu.IsOpenProperty, true);
    }

    public void Collapse()
    {
        if (!this.IsEnabled())
        {
            throw new ElementNotEnabledException();
        }

        this._menu.SetCurrentValue(GlassMenu.IsOpenProperty, false);
    }

    public override object GetPattern(PatternInterface patternInterface)
    {
        return patternInterface == PatternInterface.ExpandCollapse ? this : base.GetPattern(patternInterface);
    }

    internal void RaiseExpandCollapseChanged(bool oldValue, bool newValue)
    {
        this.RaisePropertyChangedEvent(
            ExpandCollapsePatternIdentifiers.ExpandCollapseStateProperty,
            oldValue ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed,
            newValue ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed);
    }

    protected override string GetClassNameCore() => nameof(GlassMenu);
}

/// <summary>Floating glass surface hosting menu items.</summary>
internal sealed class GlassMenuPanel : GlassSurface
{
    /// <summary>
    /// Making the panel a focus scope keeps focus inside the menu tracked on its own, apart from
    /// the window's focus.
    /// </summary>
    static GlassMenuPanel() => FocusManager.IsFocusScopeProperty.OverrideMetadata(
        typeof(GlassMenuPanel),
        new FrameworkPropertyMetadata(true));

    /// <summary>
    /// Kept here so a value set before the template creates Lens is not lost; OnApplyTemplate
    /// pushes it once Lens exists.
    /// </summary>
    private double _legibility = GlassOptics.MenuLegibility;

    /// <summary>Initializes a new instance.</summary>
    public GlassMenuPanel(GlassMenu menu)
        : base(GlassOptics.MenuLegibility) => this.Menu = menu;

    /// <summary>Gets the owning menu.</summary>
    public GlassMenu Menu { get; }

    /// <summary>Gets or sets panel legibility.</summary>
    public double Legibility
    {
        get => this._legibility;
        set
        {
            this._legibility = value;
            // Lens is null until the template is applied, so the value is pushed now only when
            // Lens is already there.
            if (this.Lens != null)
            {
                this.Lens.Legibility = value;
            }
        }
    }

    /// <inheritdoc />
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (this.Lens != null)
        {
            this.Lens.Legibility = this._legibility;
        }
    }

    /// <inheritdoc />
    protected override AutomationPeer OnCreateAutomationPeer() => new PanelPeer(this);

    private sealed class PanelPeer : FrameworkElementAutomationPeer
    {
        public PanelPeer(GlassMenuPanel owner)
            : base(owner)
        {
        }

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Menu;

        protected override string GetClassNameCore() => nameof(GlassMenu);

        /// <summary>
        /// The name is chosen in order: the panel's own automation name, then the menu's automation
        /// name, then its Header as text, then the fixed "Menu".
        /// </summary>
        protected override string GetNameCore()
        {
            string name = base.GetNameCore();
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }

            GlassMenu menu = ((GlassMenuPanel)this.Owner).Menu;
            return AutomationProperties.GetName(menu) is { Length: > 0 } menuName
                ? menuName
                : menu.Header?.ToString() ?? "Menu";
        }
    }
}

/// <summary>Stack-panel host for flattened menu items.</summary>
internal sealed class GlassMenuItemsHost : ItemsControl
{
    /// <summary>Initializes a new instance.</summary>
    public GlassMenuItemsHost(GlassMenu owner)
    {
        // The host itself is not focusable, so focus goes straight to the item rows.
        this.Owner = owner;
        this.Focusable = false;
        this.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(StackPanel)));
        // One-way bindings to the same-named properties on the owner make item templates, string
        // formats and container styles set on the menu apply to the rows built here.
        foreach (DependencyProperty property in new[]
                 {
                     ItemTemplateProperty,
                     ItemTemplateSelectorProperty,
                     ItemStringFormatProperty,
                     ItemContainerStyleProperty,
                     ItemContainerStyleSelectorProperty,
                 })
        {
            this.SetBinding(property, new System.Windows.Data.Binding(property.Name) { Source = owner, Mode = System.Windows.Data.BindingMode.OneWay });
        }

        // The host shows the owner's own Items collection, so adding or removing menu items
        // updates the panel without any copying.
        this.ItemsSource = owner.Items;
    }

    /// <summary>Gets the owning menu.</summary>
    public GlassMenu Owner { get; }

    /// <inheritdoc />
    protected override bool IsItemItsOwnContainerOverride(object item) => item is UIElement;

    /// <inheritdoc />
    protected override DependencyObject GetContainerForItemOverride() => new GlassMenuItem();

    /// <inheritdoc />
    protected override bool ShouldApplyItemContainerStyle(DependencyObject container, object item)
    {
        // The item container style goes only onto GlassMenuItem containers, so a style aimed at
        // menu items is not applied to other elements placed in the list.
        return container is GlassMenuItem && base.ShouldApplyItemContainerStyle(container, item);
    }

    /// <inheritdoc />
    protected override AutomationPeer OnCreateAutomationPeer() => new HostPeer(this);

    private sealed class HostPeer : FrameworkElementAutomationPeer
    {
        public HostPeer(GlassMenuItemsHost owner)
            : base(owner)
        {
        }

        /// <summary>
        /// Reported as a group that is hidden from the control and content views, so clients see
        /// the item rows directly under the menu.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;

        protected override bool IsControlElementCore() => false;

        protected override bool IsContentElementCore() => false;
    }
}

/// <summary>UI automation peer for <see cref="GlassMenuItem"/>.</summary>
public sealed class GlassMenuItemAutomationPeer : FrameworkElementAutomationPeer, System.Windows.Automation.Provider.IInvokeProvider, System.Windows.Automation.Provider.IToggleProvider
{
    /// <summary>Initializes a new instance.</summary>
    public GlassMenuItemAutomationPeer(GlassMenuItem owner)
        : base(owner)
    {
    }

    /// <summary>
    /// The owner is always the GlassMenuItem passed to the constructor.
    /// </summary>
    private GlassMenuItem Item => (GlassMenuItem)this.Owner;

    /// <inheritdoc />
    public ToggleState ToggleState => this.Item.IsChecked ? ToggleState.On : ToggleState.Off;

    /// <inheritdoc />
    public void Invoke()
    {
        if (!this.IsEnabled())
        {
            throw new ElementNotEnabledException();
        }

        // The click is queued at Input priority, so the automation call returns before the click
        // toggles the item or closes the menu.
        this.Item.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(this.Item.AutomationClick));
    }

    /// <inheritdoc />
    public void Toggle() => this.Invoke();

    /// <inheritdoc />
    public override object GetPattern(PatternInterface patternInterface)
    {
        // Invoke is always offered, but Toggle is offered only while IsCheckable is true;
        // otherwise the request falls to the base peer.
        return patternInterface == PatternInterface.Invoke || (patternInterface == PatternInterface.Toggle && this.Item.IsCheckable)
            ? this
            : base.GetPattern(patternInterface);
    }

    internal void RaiseToggleChanged(bool oldValue, bool newValue)
    {
        this.RaisePropertyChangedEvent(
            TogglePatternIdentifiers.ToggleStateProperty,
            oldValue ? ToggleState.On : ToggleState.Off,
            newValue ? ToggleState.On : ToggleState.Off);
    }

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.MenuItem;

    protected override string GetClassNameCore() => nameof(GlassMenuItem);

    /// <summary>
    /// The name falls back from the explicit automation name to Header, then to Content, then to an
    /// empty string.
    /// </summary>
    protected override string GetNameCore() => base.GetNameCore() is { Length: > 0 } name ? name : this.Item.Header?.ToString() ?? this.Item.Content?.ToString() ?? string.Empty;
}
