/*
 * Whether surface bytecode was precompiled, compiled at run time, or unavailable.
 */
namespace LiquidGlass.Wpf;

public enum GlassShaderSource
{
    Precompiled,
    CompiledAtRuntime,
    Unavailable,
}
