/*
 * Three named button sizes, ordered from small to large.
 */
namespace LiquidGlass.Wpf;

public enum GlassButtonSize
{
    Small,
    Regular,
    Large,
}
