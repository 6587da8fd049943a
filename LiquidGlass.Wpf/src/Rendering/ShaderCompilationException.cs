/*
 * Signals a failed shader compile, with the compiler's diagnostics.
 */
namespace LiquidGlass.Wpf.Rendering;

internal sealed class ShaderCompilationException : Exception
{
    public ShaderCompilationException(string message) : base(message)
    {
    }
}
