/*
 * Decides whether the lens shader may run, failing on the first check that rejects. The order is:
 * an earlier rejection by the shader library, process-wide software rendering, render tier, pixel
 * shader 3.0 support, instruction slots, software rendering in the surface's own window, and
 * finally whether the shader is available at all.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace LiquidGlass.Wpf.Rendering;

/// <summary>
/// Whether the GPU the surface is drawing through can run the lens's pixel shader.
/// </summary>
/// <remarks>
/// <para>
/// A device that cannot keeps the standard frosted lens and draws no brush, which is exactly
/// what this gates.
/// </para>
/// <para>
/// Software rendering — for the whole process or for the surface's own window — rules the shader
/// out, as do a render tier below 2, missing pixel shader 3.0 support, too few instruction slots
/// and a shader that is not available.
/// </para>
/// </remarks>
internal static class GlassRenderCapability
{
    /// <summary>
    /// The pixel shader 3.0 instruction slots the shader library needs.
    /// </summary>
    public const int RequiredInstructionSlots = 1024;

    public static bool CanUseShader(Visual visual)
    {
        // A shader already rejected is not tried again.
        if (GlassShaderLibrary.ShaderRejected) return false;

        if (RenderOptions.ProcessRenderMode == RenderMode.SoftwareOnly) return false;

        // The render tier sits in the high word.
        if (RenderCapability.Tier >> 16 < 2) return false;

        if (!RenderCapability.IsPixelShaderVersionSupported(3, 0)) return false;

        // A device with fewer than 1024 pixel shader 3.0 slots fails even though it supports ps
        // 3.0 itself.
        if (RenderCapability.MaxPixelShaderInstructionSlots(3, 0) < RequiredInstructionSlots)
            return false;

        // A window rendering in software would rasterize this shader on the CPU.
        if (PresentationSource.FromVisual(visual) is HwndSource hwnd
            && hwnd.CompositionTarget is { RenderMode: RenderMode.SoftwareOnly })
            return false;

        // The shader is asked for only after every device check has passed.
        return GlassShaderLibrary.SurfacePixelShader is not null;
    }
}
