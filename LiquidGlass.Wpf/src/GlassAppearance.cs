/*
 * Chooses an automatic appearance or a fixed light or dark one.
 */
namespace LiquidGlass.Wpf;

public enum GlassAppearance
{
    Automatic,
    Light,
    Dark,
}
