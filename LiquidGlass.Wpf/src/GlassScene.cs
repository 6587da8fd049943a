/*
 * Hosts three stacked layers: a clipped content host used as the backdrop, an overlay grid holding
 * the declared children, and a popup canvas, each measured and arranged to the full scene bounds.
 * It declares inheritable attached appearance properties, plus read-only attached ones that only
 * internal code writes. Lenses and progressive-blur layers register with their nearest scene, and
 * content swaps or layer registration changes tell lenses to refresh their sources. While loaded,
 * every layout pass realigns all registered items, and a frame-loop callback realigns again only
 * when something has requested it since the last realign.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using LiquidGlass.Wpf.Rendering;

namespace LiquidGlass.Wpf;

/// <summary>
/// Children declared in markup go into the overlay grid, never into the backdrop content host.
/// </summary>
[ContentProperty(nameof(Children))]
public class GlassScene : FrameworkElement
{
    public static readonly DependencyProperty ContentProperty = DependencyProperty.Register(
        nameof(Content), typeof(UIElement), typeof(GlassScene),
        new FrameworkPropertyMetadata(null, OnContentChanged));

    public static readonly DependencyProperty MaterialProperty = DependencyProperty.RegisterAttached(
        "Material", typeof(GlassMaterial), typeof(GlassScene),
        new FrameworkPropertyMetadata(GlassMaterial.Regular,
            FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.RegisterAttached(
        "Appearance", typeof(GlassAppearance), typeof(GlassScene),
        new FrameworkPropertyMetadata(GlassAppearance.Automatic,
            FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty MotionProperty = DependencyProperty.RegisterAttached(
        "Motion", typeof(GlassMotion), typeof(GlassScene),
        new FrameworkPropertyMetadata(GlassMotion.Full,
            FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty RenderModeProperty = DependencyProperty.RegisterAttached(
        "RenderMode", typeof(GlassRenderMode), typeof(GlassScene),
        new FrameworkPropertyMetadata(GlassRenderMode.Automatic,
            FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// The default is null, so the inherited value has three states rather than a plain true or
    /// false.
    /// </summary>
    public static readonly DependencyProperty ReduceTransparencyProperty = DependencyProperty.RegisterAttached(
        "ReduceTransparency", typeof(bool?), typeof(GlassScene),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty IncreaseContrastProperty = DependencyProperty.RegisterAttached(
        "IncreaseContrast", typeof(bool), typeof(GlassScene),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    static GlassScene()
    {
        // Scene-level clipping keeps the layered content, overlay and popups from drawing outside
        // the scene's bounds.
        ClipToBoundsProperty.OverrideMetadata(typeof(GlassScene), new FrameworkPropertyMetadata(true));
        SnapsToDevicePixelsProperty.OverrideMetadata(typeof(GlassScene), new FrameworkPropertyMetadata(true));
    }

    private readonly Border _contentHost = new() { ClipToBounds = true };
    private readonly Grid _overlay = new();
    private readonly Canvas _popupLayer = new();
    /// <summary>
    /// The HashSet makes registering the same lens twice a no-op; the list below keeps registration
    /// order, and its Register method guards against duplicates by hand.
    /// </summary>
    private readonly HashSet<GlassLens> _lenses = new();
    private readonly List<GlassProgressiveBlur> _backdropLayers = new();
    /// <summary>
    /// Set by RequestRealign and consumed by the next frame-loop tick, so many requests within one
    /// frame cost a single realign.
    /// </summary>
    private bool _realignRequested;

    /// <summary>
    /// Each layer becomes both a visual and a logical child, so it renders and is reachable by
    /// logical-tree walks such as ParentOf; visual order comes from GetVisualChild, putting content
    /// at the back and popups on top.
    /// </summary>
    public GlassScene()
    {
        AddVisualChild(_contentHost);
        AddLogicalChild(_contentHost);
        AddVisualChild(_overlay);
        AddLogicalChild(_overlay);
        AddVisualChild(_popupLayer);
        AddLogicalChild(_popupLayer);

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public UIElement? Content
    {
        get => (UIElement?)GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    public UIElementCollection Children => _overlay.Children;

    internal UIElement BackdropHost => _contentHost;
    internal Canvas PopupLayer => _popupLayer;
    internal IReadOnlyList<GlassProgressiveBlur> BackdropLayers => _backdropLayers;

    /// <summary>
    /// Must stay equal to the number of cases GetVisualChild accepts.
    /// </summary>
    protected override int VisualChildrenCount => 3;
    protected override IEnumerator LogicalChildren => new UIElement[] { _contentHost, _overlay, _popupLayer }.GetEnumerator();

    /// <summary>
    /// Every public accessor throws ArgumentNullException through Require when given a null
    /// element.
    /// </summary>
    public static GlassMaterial GetMaterial(DependencyObject element) => (GlassMaterial)Require(element).GetValue(MaterialProperty);
    public static void SetMaterial(DependencyObject element, GlassMaterial value) => Require(element).SetValue(MaterialProperty, value);
    public static GlassAppearance GetAppearance(DependencyObject element) => (GlassAppearance)Require(element).GetValue(AppearanceProperty);
    public static void SetAppearance(DependencyObject element, GlassAppearance value) => Require(element).SetValue(AppearanceProperty, value);
    public static GlassMotion GetMotion(DependencyObject element) => (GlassMotion)Require(element).GetValue(MotionProperty);
    public static void SetMotion(DependencyObject element, GlassMotion value) => Require(element).SetValue(MotionProperty, value);
    public static GlassRenderMode GetRenderMode(DependencyObject element) => (GlassRenderMode)Require(element).GetValue(RenderModeProperty);
    public static void SetRenderMode(DependencyObject element, GlassRenderMode value) => Require(element).SetValue(RenderModeProperty, value);
    public static bool? GetReduceTransparency(DependencyObject element) => (bool?)Require(element).GetValue(ReduceTransparencyProperty);
    public static void SetReduceTransparency(DependencyObject element, bool? value) => Require(element).SetValue(ReduceTransparencyProperty, value);
    public static bool GetIncreaseContrast(DependencyObject element) => (bool)Require(element).GetValue(IncreaseContrastProperty);
    public static void SetIncreaseContrast(DependencyObject element, bool value) => Require(element).SetValue(IncreaseContrastProperty, value);

    /// <summary>
    /// The read-only keys below are private, so only the internal setters can write these values,
    /// and they are not marked Inherits, so each element holds its own value.
    /// </summary>
    private static readonly DependencyPropertyKey IsDarkPropertyKey = DependencyProperty.RegisterAttachedReadOnly(
        "IsDark", typeof(bool), typeof(GlassScene), new FrameworkPropertyMetadata(false));
    public static readonly DependencyProperty IsDarkProperty = IsDarkPropertyKey.DependencyProperty;
    public static bool GetIsDark(DependencyObject element) => (bool)Require(element).GetValue(IsDarkProperty);

    private static readonly DependencyPropertyKey ContentForegroundPropertyKey = DependencyProperty.RegisterAttachedReadOnly(
        "ContentForeground", typeof(Brush), typeof(GlassScene), new FrameworkPropertyMetadata(GlassBrushes.ForegroundLight));
    public static readonly DependencyProperty ContentForegroundProperty = ContentForegroundPropertyKey.DependencyProperty;
    public static Brush GetContentForeground(DependencyObject element) => (Brush)Require(element).GetValue(ContentForegroundProperty);

    private static readonly DependencyPropertyKey IsFocusVisiblePropertyKey = DependencyProperty.RegisterAttachedReadOnly(
        "IsFocusVisible", typeof(bool), typeof(GlassScene), new FrameworkPropertyMetadata(false));
    public static readonly DependencyProperty IsFocusVisibleProperty = IsFocusVisiblePropertyKey.DependencyProperty;
    public static bool GetIsFocusVisible(DependencyObject element) => (bool)Require(element).GetValue(IsFocusVisibleProperty);

    internal static void SetIsFocusVisible(DependencyObject element, bool value) => element.SetValue(IsFocusVisiblePropertyKey, value);
    internal static void SetIsDark(DependencyObject element, bool value) => element.SetValue(IsDarkPropertyKey, value);
    internal static void SetContentForeground(DependencyObject element, Brush value) => element.SetValue(ContentForegroundPropertyKey, value);
    /// <summary>
    /// Lets a control type share ContentForegroundProperty as its own, as GlassSlider does in its
    /// static constructor.
    /// </summary>
    internal static void AddContentForegroundOwner(Type type) => ContentForegroundProperty.AddOwner(type);

    /// <summary>
    /// Walks up through visual parents, falling back to logical parents, so elements in popups or
    /// outside the visual tree can still find the scene; an element that is itself a scene returns
    /// itself.
    /// </summary>
    public static GlassScene? FindScene(DependencyObject element)
    {
        for (DependencyObject? node = element; node is not null; node = ParentOf(node))
        {
            if (node is GlassScene scene) return scene;
        }
        return null;
    }

    public void InvalidateGlass() => Realign();

    internal void Register(GlassLens lens)
    {
        // Only a newly added lens gets its first realign; a repeat registration does nothing.
        if (_lenses.Add(lens)) lens.Realign();
    }

    internal void Unregister(GlassLens lens) => _lenses.Remove(lens);

    internal void Register(GlassProgressiveBlur layer)
    {
        if (_backdropLayers.Contains(layer)) return;
        _backdropLayers.Add(layer);
        // Any change to the set of backdrop layers changes what every lens samples, so all of them
        // refresh their sources.
        foreach (var lens in _lenses) lens.InvalidateSources();
    }

    internal void Unregister(GlassProgressiveBlur layer)
    {
        // Removing a layer that was never registered returns early without touching the lenses.
        if (!_backdropLayers.Remove(layer)) return;
        foreach (var lens in _lenses) lens.InvalidateSources();
    }

    /// <summary>
    /// The lens that reported the change is skipped while all others are marked dirty; the queued
    /// arrange pass then raises LayoutUpdated, which realigns everything.
    /// </summary>
    internal void InvalidateSourcesExcept(GlassLens changed)
    {
        foreach (var lens in _lenses)
        {
            if (!ReferenceEquals(lens, changed)) lens.MarkSourcesDirty();
        }
        InvalidateArrange();
    }

    internal void RequestRealign() => _realignRequested = true;

    /// <summary>
    /// Stops at this scene, so true means the path from the element up to the scene crosses the
    /// content host; an element outside the scene climbs to the root and yields false.
    /// </summary>
    internal bool IsInBackdrop(DependencyObject element)
    {
        for (DependencyObject? node = element; node is not null && !ReferenceEquals(node, this); node = ParentOf(node))
        {
            if (ReferenceEquals(node, _contentHost)) return true;
        }
        return false;
    }

    protected override Visual GetVisualChild(int index) => index switch
    {
        0 => _contentHost,
        1 => _overlay,
        2 => _popupLayer,
        _ => throw new ArgumentOutOfRangeException(nameof(index))
    };

    /// <summary>
    /// The popup layer is measured but ignored in the result, so desired size is the larger of
    /// content and overlay per axis, e.g. content 300x200 and overlay 250x400 give 300x400.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        _contentHost.Measure(availableSize);
        _overlay.Measure(availableSize);
        _popupLayer.Measure(availableSize);
        return new Size(
            Math.Max(_contentHost.DesiredSize.Width, _overlay.DesiredSize.Width),
            Math.Max(_contentHost.DesiredSize.Height, _overlay.DesiredSize.Height));
    }

    /// <summary>
    /// All three layers get the same rectangle at the origin, so they overlap exactly.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        var bounds = new Rect(finalSize);
        _contentHost.Arrange(bounds);
        _overlay.Arrange(bounds);
        _popupLayer.Arrange(bounds);
        return finalSize;
    }

    private static DependencyObject? ParentOf(DependencyObject node)
    {
        // The type check keeps non-visual nodes away from VisualTreeHelper, so they go straight to
        // their logical parent.
        DependencyObject? parent = node is Visual ? VisualTreeHelper.GetParent(node) : null;
        return parent ?? LogicalTreeHelper.GetParent(node);
    }

    private static DependencyObject Require(DependencyObject element) => element ?? throw new ArgumentNullException(nameof(element));

    private static void OnContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var scene = (GlassScene)d;
        // New content replaces the backdrop that lenses sample, so each of them refreshes its
        // sources.
        scene._contentHost.Child = (UIElement?)e.NewValue;
        foreach (var lens in scene._lenses) lens.InvalidateSources();
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Removing before adding leaves exactly one subscription of each kind even when Loaded
        // fires more than once.
        LayoutUpdated -= OnLayoutUpdated;
        LayoutUpdated += OnLayoutUpdated;
        GlassFrameLoop.RemoveAfterTick(OnAfterTick);
        GlassFrameLoop.AfterTick(OnAfterTick);
        GlassSystemSettings.Watch(this);
        Realign();
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        // Once unloaded, neither layout passes nor frame ticks realign this scene.
        LayoutUpdated -= OnLayoutUpdated;
        GlassFrameLoop.RemoveAfterTick(OnAfterTick);
    }

    private void OnLayoutUpdated(object? sender, EventArgs e) => Realign();

    private void OnAfterTick()
    {
        if (!_realignRequested) return;
        Realign();
    }

    private void Realign()
    {
        // The flag is cleared before realigning, so a request raised during this pass survives to
        // the next tick; lenses are realigned before backdrop layers.
        _realignRequested = false;
        foreach (var lens in _lenses) lens.Realign();
        foreach (var layer in _backdropLayers) layer.Realign();
    }
}
