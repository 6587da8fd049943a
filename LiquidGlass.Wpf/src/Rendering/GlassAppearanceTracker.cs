/*
 * Keeps a surface's attached IsDark and ContentForeground in step with its scene and Windows'
 * settings. Update resolves darkness, picks a foreground from darkness, tint, material and
 * legibility, and writes each value only when it differs. It then invokes the owner's callback.
 * Update runs at construction, on every load, and whenever GlassSystemSettings raises Changed
 * while the owner is loaded.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace LiquidGlass.Wpf.Rendering;

/// <summary>
/// Settles a surface's scene-derived values on Windows' current settings and keeps them there.
/// </summary>
/// <remarks>
/// Shared by the lens and the frosted plane so the two layers the component flips between cannot
/// settle on different appearances. A change to Windows' settings re-settles the surface while it
/// is loaded, through its dispatcher when the notification arrives on another thread.
/// </remarks>
internal sealed class GlassAppearanceTracker
{
    readonly FrameworkElement _owner;
    readonly Func<Color?> _tint;
    readonly Action? _changed;

    readonly Func<GlassMaterial>? _material;
    readonly double _legibility;

    public GlassAppearanceTracker(FrameworkElement owner, Func<Color?> tint,
                                  Action? changed = null, Func<GlassMaterial>? material = null,
                                  double legibility = 0)
    {
        _owner = owner;
        _tint = tint;
        _changed = changed;
        _material = material;
        _legibility = legibility;

        // Unsubscribing first keeps a repeated load from adding the handler twice.
        owner.Loaded += (_, _) =>
        {
            GlassSystemSettings.Changed -= OnSettingsChanged;
            GlassSystemSettings.Changed += OnSettingsChanged;
            GlassSystemSettings.Watch(owner);
            Update();
        };
        // Leaving the static event on unload stops it from reaching, and holding, an unloaded
        // owner.
        owner.Unloaded += (_, _) => GlassSystemSettings.Changed -= OnSettingsChanged;
        // Values are settled at construction, so they exist before the first load.
        Update();
    }

    public void Update()
    {
        bool dark = GlassResolve.IsDark(_owner);
        // Values are written only when they differ, so an unchanged reading raises no property
        // change.
        if (GlassScene.GetIsDark(_owner) != dark) GlassScene.SetIsDark(_owner, dark);

        // The foreground is chosen against the material the surface actually draws with.
        Brush foreground = GlassBrushes.Foreground(
            dark, _tint(), _material?.Invoke() ?? GlassResolve.Material(_owner), _legibility);
        if (GlassScene.GetContentForeground(_owner) != foreground)
            GlassScene.SetContentForeground(_owner, foreground);

        // The callback runs after both values are written, so it sees the settled state.
        _changed?.Invoke();
    }

    /// <summary>Whether a change of the scene property needs the surface re-settled.</summary>
    public static bool Affects(DependencyProperty property) =>
        property == GlassScene.AppearanceProperty
        || property == GlassScene.ReduceTransparencyProperty
        || property == GlassScene.IncreaseContrastProperty
        || property == GlassScene.MaterialProperty
        || property == GlassScene.MotionProperty
        || property == GlassScene.RenderModeProperty;

    void OnSettingsChanged(object? sender, EventArgs e)
    {
        // Changed may arrive on another thread. Off-dispatcher calls queue Update asynchronously
        // instead of touching the element from that thread.
        if (_owner.Dispatcher.CheckAccess()) Update();
        else _= _owner.Dispatcher.BeginInvoke(Update);
    }
}
