/*
 * Implements a menu whose IsOpen property drives the whole lifecycle: every change runs Open or
 * Close, and trigger clicks, the Down key, item choice, Escape, outside presses and window
 * deactivation all end by setting it. Open builds or reuses a single panel and hosts it in one of
 * two places. In the scene's popup layer, Place computes a start rect at the trigger and an end
 * rect beside it; in a fallback Popup there is no travel. A spring then carries a progress value
 * toward 1 or back to 0, and on each frame Tick steps it, Morph turns it into the panel's shape,
 * radius and opacities, and Detach hides the panel once it settles at 0. Place writes _from, _to
 * and _mirrored and Morph reads them, while _layer selects which of the two hosting paths is in
 * effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using LiquidGlass.Wpf.Rendering;

namespace LiquidGlass.Wpf
{
    /// <summary>A button that opens a glass panel of menu items. The trigger is a
    /// <see cref="GlassButton"/>; the panel is a <see cref="GlassMenuPanel"/>.
    /// When opened, a single progress value morphs the panel's rect and corner radius
    /// from the trigger's rect to the panel's resting rect while the panel and its
    /// items fade in.</summary>
    [TemplatePart(Name = TriggerPart, Type = typeof(GlassButton))]
    public class GlassMenu : HeaderedItemsControl, IGlassAnimation
    {
        /// <summary>
        /// Two-way by default, so a binding follows the closes the control makes itself through
        /// SetCurrentValue; every change runs OnIsOpenChanged, which opens or closes the menu.
        /// </summary>
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(GlassMenu), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOpenChanged));
        public static readonly DependencyProperty PlacementProperty = DependencyProperty.Register(nameof(Placement), typeof(GlassMenuPlacement), typeof(GlassMenu), new FrameworkPropertyMetadata(GlassMenuPlacement.Bottom));
        public static readonly DependencyProperty PanelMaterialProperty = DependencyProperty.Register(nameof(PanelMaterial), typeof(GlassMaterial), typeof(GlassMenu), new FrameworkPropertyMetadata(GlassMaterial.Regular));
        public static readonly DependencyProperty PanelRadiusProperty = DependencyProperty.Register(nameof(PanelRadius), typeof(GlassRadius), typeof(GlassMenu), new FrameworkPropertyMetadata(GlassRadius.FromValue(28)));
        /// <summary>
        /// Registered to inherit, so a Motion set on an ancestor reaches the menu; the animation
        /// paths read it through GlassResolve.Motion(this).
        /// </summary>
        public static readonly DependencyProperty MotionProperty = GlassSurface.MotionProperty.AddOwner(typeof(GlassMenu), new FrameworkPropertyMetadata(default(GlassMotion), FrameworkPropertyMetadataOptions.Inherits));
        /// <summary>
        /// Tint's own callback refreshes the appearance tracker as soon as the value changes.
        /// </summary>
        public static readonly DependencyProperty TintProperty = GlassSurface.TintProperty.AddOwner(typeof(GlassMenu), new FrameworkPropertyMetadata(null, OnTintChanged));
        public static readonly DependencyProperty SizeProperty = GlassButton.SizeProperty.AddOwner(typeof(GlassMenu), new FrameworkPropertyMetadata(GlassButtonSize.Regular));
        public static readonly DependencyProperty IsIconOnlyProperty = GlassButton.IsIconOnlyProperty.AddOwner(typeof(GlassMenu), new FrameworkPropertyMetadata(false));
        /// <summary>
        /// Opened is raised on every open; Closed is raised only by animated closes.
        /// </summary>
        public static readonly RoutedEvent OpenedEvent = EventManager.RegisterRoutedEvent(nameof(Opened), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(GlassMenu));
        public static readonly RoutedEvent ClosedEvent = EventManager.RegisterRoutedEvent(nameof(Closed), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(GlassMenu));

        /// <summary>
        /// Gap is both the space between trigger and panel and the margin kept from the scene's
        /// edges; Inset pads the item list; MinPanelWidth is the narrowest width Place gives the
        /// panel, even under a narrower trigger.
        /// </summary>
        private const string TriggerPart = "PART_Trigger";
        private const double Gap = 6;
        private const double Inset = 4;
        private const double MinPanelWidth = 160;
        private readonly GlassAppearanceTracker _appearance;
        /// <summary>
        /// Morph progress: 0 is the trigger's rect and 1 the panel's resting rect. Open animates it
        /// toward 1, Close toward 0, and Tick steps it.
        /// </summary>
        private readonly Spring _morph = new(0, GlassSprings.Morph);
        private GlassButton? _trigger;
        private GlassMenuPanel? _panel;
        private GlassMenuItemsHost? _list;
        /// <summary>
        /// Non-null only while the panel is hosted in the scene's popup layer; null selects the
        /// Popup path, where Open never animates and Close always jumps straight to 0.
        /// </summary>
        private Canvas? _layer;
        private Popup? _popup;
        /// <summary>
        /// The window whose mouse and deactivation events are hooked, kept so UnhookDismiss removes
        /// the handlers from that same window.
        /// </summary>
        private Window? _window;
        // The morph's start (trigger) and end (panel) rects in _layer coordinates,
        // and whether the panel is mirrored against the layer's flow direction.
        private Rect _from, _to;
        private bool _mirrored;
        /// <summary>
        /// Set by the trigger's click or key handler before IsOpen changes, and read by Open's
        /// deferred focus step to choose between the first item and the panel itself.
        /// </summary>
        private bool _focusFirst;

        /// <summary>
        /// Focusable is false so keyboard focus lands on the trigger or the items, never on the
        /// menu itself; as a focus scope, the menu keeps its own logical focus.
        /// </summary>
        static GlassMenu()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(GlassMenu), new FrameworkPropertyMetadata(typeof(GlassMenu)));
            GlassScene.AddContentForegroundOwner(typeof(GlassMenu));
            FocusableProperty.OverrideMetadata(typeof(GlassMenu), new FrameworkPropertyMetadata(false));
            FocusManager.IsFocusScopeProperty.OverrideMetadata(typeof(GlassMenu), new FrameworkPropertyMetadata(true));
        }

        public event RoutedEventHandler Opened { add => AddHandler(OpenedEvent, value); remove => RemoveHandler(OpenedEvent, value); }
        public event RoutedEventHandler Closed { add => AddHandler(ClosedEvent, value); remove => RemoveHandler(ClosedEvent, value); }

        public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
        public GlassMenuPlacement Placement { get => (GlassMenuPlacement)GetValue(PlacementProperty); set => SetValue(PlacementProperty, value); }
        public GlassMaterial PanelMaterial { get => (GlassMaterial)GetValue(PanelMaterialProperty); set => SetValue(PanelMaterialProperty, value); }
        public GlassRadius PanelRadius { get => (GlassRadius)GetValue(PanelRadiusProperty); set => SetValue(PanelRadiusProperty, value); }
        public GlassMotion Motion { get => (GlassMotion)GetValue(MotionProperty); set => SetValue(MotionProperty, value); }
        public Color? Tint { get => (Color?)GetValue(TintProperty); set => SetValue(TintProperty, value); }
        /// <summary>Footprint inherited by the trigger.</summary>
        public GlassButtonSize Size { get => (GlassButtonSize)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
        /// <summary>Whether the trigger shows only an icon.</summary>
        public bool IsIconOnly { get => (bool)GetValue(IsIconOnlyProperty); set => SetValue(IsIconOnlyProperty, value); }

        internal GlassButton? Trigger => _trigger;
        internal GlassSurface? Panel => _panel;
        internal double MorphProgress => _morph.Value;

        public GlassMenu()
        {
            // The tracker reads Tint and the resolved PanelMaterial through lambdas, so each
            // Update sees the values current at that moment.
            _appearance = new GlassAppearanceTracker(this, () => Tint, null, () => GlassResolve.Material(this, PanelMaterial), GlassOptics.MenuLegibility);
            // Loaded retries an open that was requested earlier. Unloaded closes without animation
            // and takes the panel out of its layer or Popup, so it does not stay behind in the
            // scene.
            Loaded += (_, _) => OpenIfPending();
            Unloaded += (_, _) =>
            {
                Close(immediately: true);
                if (_panel is not null) RemoveFromParent(_panel);
            };
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Handlers come off the old trigger before the part is looked up again, so reapplying
            // the template never leaves a stale or doubled subscription; a missing part leaves
            // _trigger null, and Open then does nothing.
            if (_trigger is not null) { _trigger.Click -= OnTriggerClick; _trigger.PreviewKeyDown -= OnTriggerKeyDown; }
            _trigger = GetTemplateChild(TriggerPart) as GlassButton;
            if (_trigger is not null) { _trigger.Click += OnTriggerClick; _trigger.PreviewKeyDown += OnTriggerKeyDown; }
            UpdateTriggerFontSize();
            UpdateTriggerForeground();
            OpenIfPending();
        }

        /// <summary>
        /// Runs on each frame while the frame loop is active. With motion off the spring jumps to
        /// its target; otherwise it advances by dt. Returns true while the spring is still moving,
        /// and once it settles at 0 the panel is hidden.
        /// </summary>
        bool IGlassAnimation.Tick(double dt)
        {
            if (_panel is null) return false;
            if (GlassResolve.Motion(this) == GlassMotion.None) _morph.Jump(_morph.Target);
            else _morph.Step(dt);
            Morph(_morph.Value);
            bool settled = _morph.IsSettled;
            if (settled && _morph.Target == 0) Detach();
            return !settled;
        }

        /// <summary>Programmatically close the menu.</summary>
        public void Close() => SetCurrentValue(IsOpenProperty, false);

        protected override AutomationPeer OnCreateAutomationPeer() => new GlassMenuAutomationPeer(this);

        /// <summary>
        /// UIElement items are hosted as they are; any other item, such as a string or a data
        /// object, is wrapped in a new GlassMenuItem.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item) => item is UIElement;
        protected override DependencyObject GetContainerForItemOverride() => new GlassMenuItem();

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // PanelMaterial is checked here as well because the tracker's material lambda reads
            // it.
            if (GlassAppearanceTracker.Affects(e.Property) || e.Property == PanelMaterialProperty) _appearance.Update();
            if (e.Property == FontSizeProperty) UpdateTriggerFontSize();
            if (e.Property == ForegroundProperty) UpdateTriggerForeground();
        }

        /// <summary>
        /// Choosing an item closes the menu with animation and raises Closed, exactly as Close()
        /// does.
        /// </summary>
        internal void OnItemChosen() => Close();

        private static void OnTintChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((GlassMenu)d)._appearance.Update();

        private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GlassMenu menu = (GlassMenu)d;
            // Once Open or Close has run, the menu's peer and the trigger's peer each report the
            // expand/collapse change, but only if a peer of the expected type already exists.
            if ((bool)e.NewValue) menu.Open();
            else menu.Close(immediately: false);
            bool oldValue = (bool)e.OldValue, newValue = (bool)e.NewValue;
            (UIElementAutomationPeer.FromElement(menu) as GlassMenuAutomationPeer)?.RaiseExpandCollapseChanged(oldValue, newValue);
            if (menu._trigger is not null)
                (UIElementAutomationPeer.FromElement(menu._trigger) as GlassMenuTriggerAutomationPeer)?.RaiseExpandCollapseChanged(oldValue, newValue);
        }

        /// <summary>
        /// Runs when the template is applied and on every FontSize change.
        /// </summary>
        private void UpdateTriggerFontSize()
        {
            if (_trigger is null) return;
            // Default, inherited and default-style values leave the trigger its own;
            // any value set on the menu itself is passed on.
            GlassResolve.PassOwnValue(this, _trigger, FontSizeProperty);
        }

        // Default, inherited and default-style values leave the trigger its own;
        // any value set on the menu itself is passed on.
        private void UpdateTriggerForeground()
        {
            if (_trigger is null) return;
            GlassResolve.PassOwnValue(this, _trigger, ForegroundProperty);
        }

        // IsOpen may be set before the template is applied or the control is loaded;
        // open once both have happened.
        private void OpenIfPending()
        {
            // Called from both Loaded and OnApplyTemplate, so it acts when the later of the two
            // arrives. A panel that is visible and hit-testable is already open and is left alone;
            // a collapsed panel, or one still fading out with hit testing off, is opened again.
            if (!IsOpen || !IsLoaded || _trigger is null) return;
            if (_panel is null || _panel.Visibility != Visibility.Visible || !_panel.IsHitTestVisible) Open();
        }

        // A click from the keyboard moves focus to the first item once the panel opens.
        private void OnTriggerClick(object sender, RoutedEventArgs e)
        {
            // The most recent input device tells a click made with Space or Enter apart from a
            // mouse click; the toggle then closes an open menu or opens a closed one.
            _focusFirst = InputManager.Current.MostRecentInputDevice is KeyboardDevice;
            SetCurrentValue(IsOpenProperty, !IsOpen);
        }

        // Down on the closed trigger opens the menu with focus on the first item.
        private void OnTriggerKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Down || IsOpen) return;
            _focusFirst = true;
            SetCurrentValue(IsOpenProperty, true);
            // Marking the key handled keeps the trigger from also acting on Down.
            e.Handled = true;
        }

        private void Open()
        {
            // Without a trigger, or before Loaded, there is nothing to anchor to; OpenIfPending
            // calls Open again once both exist.
            if (_trigger is null || !IsLoaded) return;

            GlassMenuPanel panel = EnsurePanel();
            panel.Visibility = Visibility.Visible;

            GlassScene? scene = GlassScene.FindScene(this);
            // The layer path is taken only when a scene exists and the menu is not part of its
            // backdrop; otherwise the panel goes into a Popup placed above or below the trigger.
            if (scene is not null && !scene.IsInBackdrop(this))
            {
                // Detach a prior fallback popup from any earlier open.
                if (_popup is not null) _popup.IsOpen = false;
                _layer = scene.PopupLayer;
                // The panel is moved only when it is not already in this layer, so reopening keeps
                // the same element where it is.
                if (!_layer.Children.Contains(panel))
                {
                    RemoveFromParent(panel);
                    _layer.Children.Add(panel);
                }
                Place(scene);
            }
            else
            {
                _layer = null;
                // Created once and then reused. StaysOpen is true because closing is left to the
                // menu's own dismiss hooks; AllowsTransparency lets the glass edges show.
                _popup ??= new Popup { AllowsTransparency = true, StaysOpen = true, Placement = PlacementMode.Bottom };
                _popup.PlacementTarget = _trigger;
                _popup.Placement = Placement == GlassMenuPlacement.Top ? PlacementMode.Top : PlacementMode.Bottom;
                // Moves the popup Gap away from the trigger: upward (negative) for Top, downward
                // for Bottom.
                _popup.VerticalOffset = Placement == GlassMenuPlacement.Top ? -Gap : Gap;
                if (_popup.Child is null)
                {
                    RemoveFromParent(panel);
                    _popup.Child = panel;
                }
                // No layer to morph through: the panel appears at its own size.
                panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // With _from equal to _to, the panel never travels or resizes, and Open jumps
                // straight to progress 1 on this path.
                _to = new Rect(panel.DesiredSize);
                _from = _to;
                _mirrored = false;
                _popup.IsOpen = true;
            }

            // Dismiss handlers are attached on every open and removed at the start of every Close.
            HookDismiss();
            GlassMotion motion = GlassResolve.Motion(this);
            if (motion != GlassMotion.None && _layer is not null)
            {
                // Morph runs once right away so the panel first appears at the trigger's rect,
                // before the frame loop delivers its first tick.
                _morph.Animate(1, GlassResolve.Spring(GlassSprings.Morph, motion));
                Morph(_morph.Value);
                GlassFrameLoop.Start(this);
            }
            else
            {
                _morph.Jump(1);
                Morph(1);
            }
            // Focus moves at Input priority, after the panel has been added and shown, and the
            // IsOpen check skips it if the menu closed in between. Keyboard opens focus the first
            // item; mouse opens focus the panel, so Escape still reaches OnPanelKeyDown.
            Dispatcher.BeginInvoke(() =>
            {
                if (!IsOpen || _list is null) return;
                if (_focusFirst) _list.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                else panel.Focus();
            }, System.Windows.Threading.DispatcherPriority.Input);
            // The automation event is raised before Opened, and only when a listener exists.
            RaiseMenuEvent(panel, AutomationEvents.MenuOpened);
            RaiseEvent(new RoutedEventArgs(OpenedEvent, this));
        }

        private void Close(bool immediately)
        {
            // Dismiss handlers are removed even when no panel has been created yet.
            UnhookDismiss();
            if (_panel is null) return;
            // Announce the close only if the panel was open and interactive.
            if (_panel.Visibility == Visibility.Visible && _panel.IsHitTestVisible) RaiseMenuEvent(_panel, AutomationEvents.MenuClosed);
            // Captured before the panel is hidden, because collapsing it would drop keyboard focus
            // and the check would then read false.
            bool focusInside = _panel.IsKeyboardFocusWithin;
            GlassMotion motion = GlassResolve.Motion(this);
            // There is no animation when the close is immediate, when motion is off, or on the
            // Popup path. Otherwise the spring eases back to 0, and Tick detaches the panel once
            // it settles.
            if (immediately || motion == GlassMotion.None || _layer is null)
            {
                _morph.Jump(0);
                Detach();
            }
            else
            {
                _morph.Animate(0, GlassResolve.Spring(GlassSprings.Morph, motion));
                GlassFrameLoop.Start(this);
                // Turning off hit testing lets clicks pass through during the exit animation;
                // OpenIfPending and the MenuClosed check also read it to tell that the panel is
                // closing.
                _panel.IsHitTestVisible = false;
            }
            if (focusInside) _trigger?.Focus();
            // Only animated closes raise Closed; the Unloaded path passes immediately and raises
            // nothing.
            if (!immediately) RaiseEvent(new RoutedEventArgs(ClosedEvent, this));
            // Keep the property in step with the visible state.
            if (IsOpen) SetCurrentValue(IsOpenProperty, false);
        }

        private static void RaiseMenuEvent(UIElement panel, AutomationEvents automationEvent)
        {
            // A peer is created only when some client is listening for this event.
            if (AutomationPeer.ListenerExists(automationEvent)) UIElementAutomationPeer.CreatePeerForElement(panel)?.RaiseAutomationEvent(automationEvent);
        }

        /// <summary>
        /// Builds the panel and its item host once; later opens reuse both.
        /// </summary>
        private GlassMenuPanel EnsurePanel()
        {
            if (_panel is not null)
            {
                // Hit testing is re-enabled here because an animated Close turns it off, and
                // reconfiguring picks up any changes made since the last open.
                _panel.IsHitTestVisible = true;
                ConfigurePanel(_panel);
                return _panel;
            }
            // Arrow and Tab navigation cycle within the items and the panel.
            _list = new GlassMenuItemsHost(this);
            KeyboardNavigation.SetDirectionalNavigation(_list, KeyboardNavigationMode.Cycle);
            KeyboardNavigation.SetTabNavigation(_list, KeyboardNavigationMode.Cycle);
            // The panel itself is focusable so Open can focus it when no item should take focus,
            // and its key handler is what closes the menu on Escape.
            GlassMenuPanel panel = new(this)
            {
                Padding = new Thickness(Inset),
                MinWidth = MinPanelWidth,
                Focusable = true,
                Content = _list,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
            };
            KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
            KeyboardNavigation.SetControlTabNavigation(panel, KeyboardNavigationMode.Cycle);
            panel.PreviewKeyDown += OnPanelKeyDown;
            _panel = panel;
            ConfigurePanel(panel);
            return panel;
        }

        /// <summary>
        /// Copies the menu's and the scene's settings onto the panel at each open, since the panel
        /// lives in a layer or Popup and not under the menu, so it does not inherit them.
        /// </summary>
        private void ConfigurePanel(GlassSurface panel)
        {
            panel.Material = PanelMaterial;
            panel.Appearance = GlassScene.GetIsDark(this) ? GlassAppearance.Dark : GlassAppearance.Light;
            panel.Motion = GlassScene.GetMotion(this);
            GlassScene.SetRenderMode(panel, GlassScene.GetRenderMode(this));
            GlassScene.SetReduceTransparency(panel, GlassScene.GetReduceTransparency(this));
            GlassScene.SetIncreaseContrast(panel, GlassScene.GetIncreaseContrast(this));
            panel.Tint = Tint;
            panel.Radius = PanelRadius;
            panel.FlowDirection = FlowDirection;
            panel.FontSize = FontSize;
        }

        // The morph's end rect: below the trigger, or above when Placement is Top,
        // flipped vertically when the preferred side has no room and clamped into
        // the scene. The panel is positioned on the layer canvas; _from holds the
        // trigger's rect in the same coordinates.
        private void Place(GlassScene scene)
        {
            if (_panel is null || _trigger is null || _layer is null) return;

            // Measure the panel at its natural size within the scene.
            _panel.ClearValue(FrameworkElement.WidthProperty);
            // Width and Height from the previous Place are cleared first, or Measure would report
            // the old fixed size instead of the content's. The bound of 12 leaves one Gap on each
            // side of the scene.
            _panel.ClearValue(FrameworkElement.HeightProperty);
            _panel.Measure(new Size(Math.Max(0.0, scene.ActualWidth - 2 * Gap), Math.Max(0.0, scene.ActualHeight - 2 * Gap)));
            // Width is the largest of the desired width, MinPanelWidth and the trigger's width. A
            // panel wanting 120 becomes 200 wide under a 200-wide trigger, and 160 wide under an
            // 80-wide one.
            Size size = new(Math.Max(_panel.DesiredSize.Width, Math.Max(MinPanelWidth, _trigger.ActualWidth)), _panel.DesiredSize.Height);

            // The trigger's bounds in layer coordinates become the morph's start rect.
            Rect rect = _trigger.TransformToVisual(_layer).TransformBounds(new Rect(_trigger.RenderSize));
            double belowY = rect.Bottom + Gap;
            double aboveY = rect.Top - Gap - size.Height;
            // Example: trigger (100, 200, 80, 32), panel 160×120, scene 300×400. belowY is 238 and
            // fits, since 358 ≤ 394; aboveY is 74 and fits, since 74 ≥ 6; so Bottom gives 238. In
            // a 340-high scene 358 > 334, so Bottom flips to 74. When neither side fits, the
            // preferred side is kept and the clamp pulls it into the scene.
            bool fitsBelow = belowY + size.Height <= scene.ActualHeight - Gap;
            bool fitsAbove = aboveY >= Gap;
            double y = Placement == GlassMenuPlacement.Top
                ? (fitsAbove || !fitsBelow ? aboveY : belowY)
                : (fitsBelow || !fitsAbove ? belowY : aboveY);
            // The panel's leading edge aligns with the trigger's. When the layer's
            // flow differs from the menu's, the panel is mirrored and anchored at
            // the trigger's right edge instead.
            _mirrored = FlowDirection != _layer.FlowDirection;
            // When mirrored, the right edges line up: a trigger whose right edge is at 180, with a
            // panel 160 wide, gives x = 20.
            double x = _mirrored ? rect.Right - size.Width : rect.Left;
            // The clamp keeps Gap from each scene edge. For the 300-wide scene above, x may range
            // from 6 to 134, so 100 stays. A panel wider than the scene has its upper bound fall
            // back to Gap, so it starts at the left margin.
            x = GlassMath.Clamp(x, Gap, Math.Max(Gap, scene.ActualWidth - Gap - size.Width));
            y = GlassMath.Clamp(y, Gap, Math.Max(Gap, scene.ActualHeight - Gap - size.Height));
            _to = new Rect(x, y, size.Width, size.Height);
            _from = rect;

            // The Canvas offsets and the fixed size put the panel at _to; Morph then works in the
            // panel's own frame, measured from this spot.
            Canvas.SetLeft(_panel, x);
            Canvas.SetTop(_panel, y);
            _panel.Width = size.Width;
            _panel.Height = size.Height;
        }

        // Morph the panel along progress: its glass shape travels from the trigger's
        // rect to the panel's own, its corner radius blends from the trigger's to the
        // panel's, and the panel and its items fade in.
        private void Morph(double progress)
        {
            if (_panel is null) return;
            // Progress below 0 is floored at 0; values above 1 pass through to the mix unchanged.
            double p = Math.Max(0, progress);
            // Expresses the trigger's rect relative to the panel's top-left: with _from at (100,
            // 200, 80, 32) and _to at (100, 238), it starts at (0, -38), above the panel's origin.
            Rect trigger = new(_from.X - _to.X, _from.Y - _to.Y, _from.Width, _from.Height);
            // In a mirrored panel the trigger's rect is reflected into the panel's frame.
            if (_mirrored) trigger.X = _to.Width - trigger.X - trigger.Width;
            Rect target = new(_to.Size);
            Rect rect = new(
                GlassMath.Mix(trigger.X, target.X, p),
                GlassMath.Mix(trigger.Y, target.Y, p),
                Math.Max(0, GlassMath.Mix(trigger.Width, target.Width, p)),
                Math.Max(0, GlassMath.Mix(trigger.Height, target.Height, p)));
            // At rest the panel takes its own radius and full shape; before that the
            // radius blends from the trigger's to the resting one along with the rect.
            if (p >= 0.999)
            {
                _panel.Radius = PanelRadius;
                _panel.Lens?.SetShape(null);
            }
            else
            {
                // The trigger's radius and a fully rounded panel's radius both come from half the
                // shorter side divided by the same constant; a fixed PanelRadius is used as given.
                double expanded = Math.Min(_from.Width, _from.Height) / 2 / GlassOptics.ContinuousExtent;
                double resting = PanelRadius.IsFullyRounded ? Math.Min(_to.Width, _to.Height) / 2 / GlassOptics.ContinuousExtent : PanelRadius.Value;
                _panel.Radius = GlassRadius.FromValue(Math.Max(0, GlassMath.Mix(expanded, resting, GlassMath.Sat(p))));
                _panel.Lens?.SetShape(rect);
            }
            // Before saturation, the list's value is 0 at p = 0.35 and 1 at p = 0.85, so the items
            // appear only after the shape has mostly grown; the panel's own value reaches 1 at p =
            // 0.25.
            if (_list is not null) _list.Opacity = GlassMath.Sat((p - 0.35) / 0.5);
            _panel.Opacity = GlassMath.Sat(p * 4);
            _panel.Legibility = GlassOptics.MenuLegibility * GlassMath.Sat(p);
            GlassScene.FindScene(_panel)?.RequestRealign();
        }

        /// <summary>
        /// Hides the panel and closes any Popup but leaves the panel in its host, so the next Open
        /// reuses it where it is.
        /// </summary>
        private void Detach()
        {
            if (_panel is null) return;
            _panel.Visibility = Visibility.Collapsed;
            if (_popup is not null) _popup.IsOpen = false;
        }

        // Escape, and Alt+F4, close the menu and return focus to the trigger.
        private void OnPanelKeyDown(object sender, KeyEventArgs e)
        {
            // The Alt+F4 branch requires Alt alone; with Shift or Ctrl also held, the key passes
            // on. Marking it handled stops the key from reaching the trigger or the window's later
            // handlers.
            if (e.Key == Key.Escape || (e.Key == Key.F4 && Keyboard.Modifiers == ModifierKeys.Alt))
            {
                Close();
                // Close() already refocuses the trigger when focus was inside the panel; this call
                // also covers the case where it was not.
                _trigger?.Focus();
                e.Handled = true;
            }
        }

        // A press outside the panel and the trigger, or the window losing
        // activation, closes the menu.
        private void HookDismiss()
        {
            // The window is looked up on every open. Without a window, neither outside presses nor
            // deactivation can close the menu.
            _window = Window.GetWindow(this);
            if (_window is null) return;
            _window.PreviewMouseDown += OnWindowMouseDown;
            _window.Deactivated += OnWindowDeactivated;
        }

        private void UnhookDismiss()
        {
            if (_window is null) return;
            _window.PreviewMouseDown -= OnWindowMouseDown;
            _window.Deactivated -= OnWindowDeactivated;
            _window = null;
        }

        private void OnWindowMouseDown(object sender, MouseButtonEventArgs e)
        {
            // OriginalSource is the innermost element hit. Presses inside the panel or on the
            // trigger are ignored here, and the trigger's own click toggles the menu instead.
            if (e.OriginalSource is not DependencyObject d) return;
            if (_panel is not null && IsWithin(d, _panel)) return;
            if (_trigger is not null && IsWithin(d, _trigger)) return;
            Close();
        }

        private void OnWindowDeactivated(object sender, EventArgs e) => Close();

        private static bool IsWithin(DependencyObject node, DependencyObject ancestor)
        {
            // Follows visual parents for Visuals and logical parents otherwise, so a non-visual
            // source such as a text element can still be traced up to the panel or the trigger.
            for (DependencyObject? current = node; current is not null; current = current is Visual
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current))
                if (current == ancestor) return true;
            return false;
        }

        private static void RemoveFromParent(FrameworkElement element)
        {
            // Only Panel and Popup parents are handled, which are the two hosts Open uses.
            if (element.Parent is Panel panel) panel.Children.Remove(element);
            else if (element.Parent is Popup popup) popup.Child = null;
        }
    }
}
