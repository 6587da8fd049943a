/*
 * Chooses bottom or top placement for a glass menu.
 */
namespace LiquidGlass.Wpf;

public enum GlassMenuPlacement
{
    Bottom,
    Top,
}
