/*
 * Names one side of a rectangle: top, bottom, left or right.
 */
namespace LiquidGlass.Wpf;

public enum GlassEdge
{
    Top,
    Bottom,
    Left,
    Right,
}
