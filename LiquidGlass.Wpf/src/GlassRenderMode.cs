/*
 * Requested rendering: automatic choice, the shader pass, or the fallback material.
 */
namespace LiquidGlass.Wpf;

public enum GlassRenderMode
{
    Automatic,
    Shader,
    Fallback,
}
