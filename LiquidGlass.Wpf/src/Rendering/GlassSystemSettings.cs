/*
 * Keeps one snapshot of the current user's dark app theme flag, transparency flag and accent
 * color, read from the registry, and raises the shared Changed event when that snapshot moves.
 * Watch hooks each top-level HwndSource once. The hook re-reads on theme, color and setting
 * messages, and Refresh compares the new snapshot with the old so that unrelated broadcasts stay
 * silent. High contrast and client area animation are not in the snapshot; they come from
 * SystemParameters, whose change event notifies directly.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

namespace LiquidGlass.Wpf.Rendering;

/// <summary>
/// Watches the Personalize registry values and window messages, and raises
/// <see cref="Changed"/> when any of them moves: the app theme, the accent
/// color, the transparency effects flag, high contrast and client area animation.
/// </summary>
/// <remarks>
/// <para>WPF has no events for most of these — the accent arrives as
/// WM_DWMCOLORIZATIONCOLORCHANGED on the owning window, and nothing reports the
/// theme or the transparency flag at all. So each top-level window is hooked
/// once and every live control subscribes to the shared event, rather than a
/// hook apiece.</para>
/// <para>Read values are snapshotted and compared, because Windows notifies on
/// far more than these: a theme change reaches every top-level window as
/// WM_SETTINGCHANGE("ImmersiveColorSet") among other things. Without the
/// comparison each of those would rebuild every control on screen even when
/// nothing this framework reads had moved.</para>
/// </remarks>
internal static class GlassSystemSettings
{
    const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    const string AccentKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Accent";
    /// <summary>
    /// Used whenever the accent value is absent, is not a DWORD, or the registry cannot be read.
    /// </summary>
    public static readonly Color DefaultAccent = Color.FromArgb(255, 0x00, 0x78, 0xD4);

    // The messages the snapshot can change on. WM_SETTINGCHANGE doubles as the
    // broadcast for the theme and transparency flag; WM_DWMCOLORIZATIONCOLORCHANGED
    // is the accent specifically.
    const int WmSettingChange = 0x001A;
    const int WmThemeChanged = 0x031A;
    const int WmSysColorChange = 0x0015;
    const int WmDwmColorizationColorChanged = 0x0320;

    /// <summary>
    /// Keys are held weakly, so a closed window's HwndSource can be collected and its entry
    /// dropped; the stored value is only a placeholder.
    /// </summary>
    static readonly ConditionalWeakTable<HwndSource, object> Hooked = new();
    static readonly object Gate = new();
    /// <summary>
    /// Static field initializers run before the static constructor, so this first snapshot is read
    /// before the SystemParameters subscription exists.
    /// </summary>
    static Snapshot _current = Read();
    [ThreadStatic]
    static bool _tierHooked;

    static GlassSystemSettings()
    {
        // A static event subscription held for the life of the process; nothing here removes it.
        SystemParameters.StaticPropertyChanged += OnSystemParameterChanged;
    }

    /// <summary>
    /// Raised, on the notifying thread, whenever a watched value changed. A
    /// handler that draws or runs animations must marshal to its own dispatcher
    /// itself.
    /// </summary>
    public static event EventHandler? Changed;

    public static bool AppsUseDarkTheme => _current.Dark;

    public static Color AccentColor => _current.Accent;

    /// <summary>The transparency effects flag.</summary>
    public static bool TransparencyEnabled => _current.Transparency;

    /// <summary>
    /// High contrast, as SystemParameters reports it.
    /// </summary>
    public static bool HighContrast => SystemParameters.HighContrast;

    /// <summary>Whether animation is enabled.</summary>
    public static bool AnimationsEnabled => AnimationsOverride ?? SystemParameters.ClientAreaAnimation;

    /// <summary>
    /// Diagnostics only: lets a window drive its own animation state without
    /// changing the operating system preference.
    /// </summary>
    internal static bool? AnimationsOverride { get; set; }

    /// <summary>
    /// Raises <see cref="Changed"/> unconditionally, for a caller that knows
    /// something the controls read has changed.
    /// </summary>
    internal static void NotifyChanged() => Changed?.Invoke(null, EventArgs.Empty);

    /// <summary>Raises <see cref="Changed"/> when the render tier changes; registered once per thread.</summary>
    internal static void EnsureTierHandler()
    {
        if (_tierHooked)
        {
            return;
        }
        _tierHooked = true;
        // The render tier is not part of the snapshot, so its change notifies unconditionally.
        RenderCapability.TierChanged += (_, _) => NotifyChanged();
    }

    /// <summary>
    /// Whether this thread registered the tier handler.
    /// </summary>
    internal static bool IsTierHandlerAttached => _tierHooked;

    /// <summary>
    /// Registers <paramref name="visual"/>'s top-level window with the hook, if
    /// it is a window at all. Visuals that are not yet placed are a no-op.
    /// </summary>
    public static void Watch(Visual visual)
    {
        // A visual not yet connected to a presentation source, or hosted by something other than
        // an HwndSource, is ignored, so its window is hooked only by a later call once it is
        // placed.
        if (PresentationSource.FromVisual(visual) is not HwndSource source)
        {
            return;
        }

        // Registered at most once per handle. The weak table keys on the
        // HwndSource, so closing a window releases its entry.
        lock (Gate)
        {
            if (Hooked.TryGetValue(source, out _))
            {
                return;
            }
            Hooked.Add(source, Gate);
        }

        // AddHook runs outside the lock; the table entry added above already stops a second caller
        // from hooking the same source.
        source.AddHook(Hook);
    }

    /// <summary>
    /// Re-reads the registry and notifies if anything moved.
    /// </summary>
    public static void Refresh()
    {
        var read = Read();
        Snapshot previous;
        // The swap happens under Gate, so two concurrent refreshes each compare against the value
        // they replaced.
        lock (Gate)
        {
            previous = _current;
            _current = read;
        }

        // Raised outside the lock, and only when dark, transparency or accent really changed.
        if (!previous.Equals(read))
        {
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }

    static nint Hook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        switch (message)
        {
            case WmDwmColorizationColorChanged:
            case WmThemeChanged:
            case WmSysColorChange:
            case WmSettingChange:
                Refresh();
                break;
        }
        // Returns zero and leaves handled false, so every message still reaches the window's own
        // handling.
        return IntPtr.Zero;
    }

    static void OnSystemParameterChanged(object? sender, PropertyChangedEventArgs e)
    {
        // PresentationFramework already maps SPI_SETHIGHCONTRAST/SPI_SETCLIENTAREAANIMATION
        // onto these.
        if (e.PropertyName is "HighContrast" or "ClientAreaAnimation")
        {
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }

    static Snapshot Read()
    {
        try
        {
            using var personalize = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            // Only a DWORD AppsUseLightTheme of 0 means dark; a missing value or any other value
            // reads as light.
            var dark = personalize?.GetValue("AppsUseLightTheme") is int light && light == 0;
            // Transparency is on unless EnableTransparency is a DWORD 0, so a missing value counts
            // as enabled.
            var transparency = personalize?.GetValue("EnableTransparency") is not int flag || flag != 0;

            using var accent = Registry.CurrentUser.OpenSubKey(AccentKey);
            // The low byte is red, the next green, the next blue; the top byte is ignored and the
            // result is opaque. Example: 0x00332211 gives R 0x11, G 0x22, B 0x33.
            var color = accent?.GetValue("AccentColorMenu") is int raw
                // ABGR.
                ? Color.FromRgb((byte)(raw & 0xFF), (byte)((raw >> 8) & 0xFF), (byte)((raw >> 16) & 0xFF))
                : DefaultAccent;

            return new Snapshot(dark, transparency, color);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or System.IO.IOException)
        {
            // An unreadable registry yields light, transparency on and the default accent instead
            // of throwing.
            return new Snapshot(false, true, DefaultAccent);
        }
    }

    readonly struct Snapshot(bool dark, bool transparency, Color accent) : IEquatable<Snapshot>
    {
        public bool Dark { get; } = dark;
        public bool Transparency { get; } = transparency;
        public Color Accent { get; } = accent;

        /// <summary>
        /// Refresh relies on this comparison to decide whether to raise Changed.
        /// </summary>
        public bool Equals(Snapshot other) =>
            Dark == other.Dark && Transparency == other.Transparency && Accent == other.Accent;

        public override bool Equals(object? obj) => obj is Snapshot other && Equals(other);

        public override int GetHashCode() =>
            (Dark ? 1 : 0) | (Transparency ? 2 : 0) | (Accent.GetHashCode() << 2);
    }
}
