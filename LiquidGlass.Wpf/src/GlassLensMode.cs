/*
 * How a lens draws: shader, fallback, opaque or high contrast.
 */
namespace LiquidGlass.Wpf;

public enum GlassLensMode
{
    Shader,
    Fallback,
    Opaque,
    HighContrast,
}
