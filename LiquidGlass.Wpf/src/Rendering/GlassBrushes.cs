/*
 * Converts between the library's Rgb and Rgba values and WPF colours, and hands out frozen shared
 * text brushes.
 */
using System.Windows;
using System.Windows.Media;

namespace LiquidGlass.Wpf.Rendering;

// Shared brush and colour conversion. Freeze whenever possible: these allocations are created once and
// bound into many visuals.
internal static class GlassBrushes
{
    public static readonly Brush ForegroundLight  = Freeze(new SolidColorBrush(ToColor(GlassPalette.ForegroundLight, 1)));
    public static readonly Brush ForegroundDark   = Freeze(new SolidColorBrush(ToColor(GlassPalette.ForegroundDark, 1)));

    // High contrast uses the system text brush; a visible tint picks light or dark text from the tint.
    public static Brush Foreground(bool dark, Color? tint, GlassMaterial material, double legibility = 0) =>
        SystemParameters.HighContrast
            ? SystemColors.ControlTextBrush
            : tint is { A: > 0 } t
                ? (legibility > 0 ? GlassPalette.MenuForeground(ToRgb(t), material, dark, legibility)
                                  : GlassPalette.ForegroundOnTint(ToRgb(t), material)) == GlassPalette.ForegroundLight
                        ? ForegroundLight
                        : ForegroundDark
                : dark ? ForegroundDark : ForegroundLight;

    public static Color ToColor(Rgb rgb, double alpha = 1) => Color.FromArgb(ToByte(alpha), ToByte(rgb.R), ToByte(rgb.G), ToByte(rgb.B));
    public static Color ToColor(Rgba rgba) => ToColor(rgba.Rgb, rgba.A);

    public static Rgb ToRgb(Color color) => new(color.R / 255.0, color.G / 255.0, color.B / 255.0);

    public static T Freeze<T>(T freezable) where T : Freezable { freezable.Freeze(); return freezable; }

    /// <summary>
    /// Values are clamped by Sat, then rounded half to even: 0.5 gives 127.5, which becomes 128.
    /// </summary>
    private static byte ToByte(double v) => (byte)Math.Round(GlassMath.Sat(v) * 255);
}
