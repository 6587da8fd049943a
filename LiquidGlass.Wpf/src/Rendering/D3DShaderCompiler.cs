/*
 * Compiles HLSL source with D3DCompile and returns the bytecode. On failure it throws
 * ShaderCompilationException carrying the compiler's diagnostics.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace LiquidGlass.Wpf.Rendering;

internal static class D3DShaderCompiler
{
    private const uint OptimizationLevel3 = 0x8000;

    /// <summary>
    /// The name, entry point and profile are marshalled as ANSI. A character with no ANSI form
    /// throws instead of being replaced.
    /// </summary>
    [DllImport("d3dcompiler_47.dll", ExactSpelling = true, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    private static extern int D3DCompile(
        byte[] srcData, nuint srcDataSize, string sourceName, nint defines, nint include,
        string entryPoint, string target, uint flags1, uint flags2, out nint code, out nint errorMessages);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint GetBufferPointerMethod(nint blob);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nuint GetBufferSizeMethod(nint blob);
    /// <summary>
    /// These are ID3DBlob's vtable slots, which follow the three IUnknown methods.
    /// </summary>
    private const int GetBufferPointerSlot = 3, GetBufferSizeSlot = 4;

    public static byte[] Compile(string source, string sourceName, string entryPoint, string profile)
    {
        byte[] utf8 = Encoding.UTF8.GetBytes(source);
        // The source is passed as UTF-8 bytes with an explicit length, so no terminator is needed.
        int rc = D3DCompile(utf8, (nuint)utf8.Length, sourceName, 0, 0, entryPoint, profile, OptimizationLevel3, 0, out nint blob, out nint errors);
        try
        {
            // The error blob can hold warnings even when compilation succeeds.
            string diagnostics = errors == 0 ? string.Empty : Encoding.UTF8.GetString(ReadBlob(errors)).TrimEnd('\0', '\r', '\n');
            if (rc < 0 || blob == 0) throw new ShaderCompilationException($"D3DCompile failed (0x{rc:X8}): {diagnostics}");
            return ReadBlob(blob);
        }
        finally
        {
            // Both blobs are released on every path, including when ReadBlob throws.
            if (blob != 0) Marshal.Release(blob);
            if (errors != 0) Marshal.Release(errors);
        }
    }

    private static byte[] ReadBlob(nint blob)
    {
        nint vtbl = Marshal.ReadIntPtr(blob);
        var bufferPointer = Marshal.GetDelegateForFunctionPointer<GetBufferPointerMethod>(Marshal.ReadIntPtr(vtbl, GetBufferPointerSlot * nint.Size));
        var bufferSize = Marshal.GetDelegateForFunctionPointer<GetBufferSizeMethod>(Marshal.ReadIntPtr(vtbl, GetBufferSizeSlot * nint.Size));
        nint pointer = bufferPointer(blob);
        // Checked conversion throws for a blob larger than int.MaxValue bytes.
        int size = checked((int)bufferSize(blob));
        var bytes = new byte[size];
        if (size > 0) Marshal.Copy(pointer, bytes, 0, size);
        return bytes;
    }
}
