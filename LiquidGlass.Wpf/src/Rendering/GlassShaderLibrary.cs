/*
 * Supplies the glass surface pixel shader from embedded resources. It prefers precompiled ps_3_0
 * bytecode whose stored hash matches a SHA-256 of the shader source plus its included library, and
 * otherwise compiles the spliced source on a pool thread. The first read of any surface property
 * starts one shared SurfaceLoad under a lock, and until its bytecode lands SurfacePixelShader is
 * null. When a run-time compile finishes, or the renderer rejects the shader, or that rejection is
 * cleared, GlassSystemSettings.NotifyChanged raises the shared Changed event so controls redraw.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Effects;

namespace LiquidGlass.Wpf.Rendering;

/// <summary>
/// Owns the WPF HLSL pixel shader and the resources it #includes.
///
/// The program ships precompiled, with a SHA-256 of its sources embedded next
/// to the bytecode. <see cref="D3DShaderCompiler"/> compiles the same source at
/// run time when that bytecode is missing or stale.
/// </summary>
internal static class GlassShaderLibrary
{
    /// <summary>
    /// Prepended to every resource name; a manifest name that does not start with exactly this
    /// makes TryReadResource return null.
    /// </summary>
    const string ResourcePrefix = "LiquidGlass.Wpf.Shaders.";

    const string SurfaceShader = "GlassSurface.fx";
    const string Library = "LiquidGlass.hlsli";
    /// <summary>
    /// The exact text ExpandedSurfaceSource looks for and replaces; a directive written with other
    /// spacing or quotes is not matched, and the expansion throws.
    /// </summary>
    const string IncludeDirective = "#include \"" + Library + "\"";

    /// <summary>
    /// Created at most once, under Gate, by the Surface getter and never reassigned, so an
    /// Unavailable load stays that way for the life of the process.
    /// </summary>
    static SurfaceLoad? _surface;

    /// <summary>
    /// Whether this thread has registered the
    /// <see cref="PixelShader.InvalidPixelShaderEncountered"/> handler.
    /// </summary>
    [ThreadStatic]
    static bool _handlerAdded;
    /// <summary>
    /// Latched flag read from any thread without a lock; volatile, so a write from a render thread
    /// is seen by the next read on the UI thread.
    /// </summary>
    static volatile bool _rejected;

    static readonly object Gate = new();

    /// <summary>
    /// The surface pass. Null until its bytecode is available.
    /// </summary>
    public static PixelShader? SurfacePixelShader => Surface.Shader;

    /// <summary>Where <see cref="SurfacePixelShader"/> came from.</summary>
    public static GlassShaderSource SurfaceSource => Surface.Source;

    /// <summary>What the surface shader is doing right now.</summary>
    public static string SurfaceStatus => Surface.Status;

    /// <summary>Whether the WPF renderer refused our surface shader bytecode.</summary>
    public static bool ShaderRejected => _rejected;

    static SurfaceLoad Surface
    {
        get
        {
            lock (Gate)
            {
                // Passing true tries the precompiled bytecode first. NotifyChanged is invoked on
                // the pool thread when a run-time compile lands, so listeners redraw and pick up
                // the new shader.
                return _surface ??= SurfaceLoad.Start(true, GlassSystemSettings.NotifyChanged);
            }
        }
    }

    /// <summary>
    /// Subscribes to <see cref="PixelShader.InvalidPixelShaderEncountered"/>,
    /// once per thread.
    /// </summary>
    public static void EnsureBadShaderHandler()
    {
        // Per-thread guard: once a thread has subscribed, later calls from that thread add
        // nothing.
        if (_handlerAdded)
        {
            return;
        }
        _handlerAdded = true;

        PixelShader.InvalidPixelShaderEncountered += (_, _) => MarkShaderRejected();
    }

    /// <summary>
    /// Records that the WPF renderer refused our pixel shader. Safe to call from
    /// a render thread; the notification is the usual one.
    /// </summary>
    internal static void MarkShaderRejected()
    {
        // Only the first rejection notifies; while the latch is set, later calls return without
        // raising Changed.
        if (_rejected)
        {
            return;
        }
        // Set before notifying, so a Changed handler that reads ShaderRejected already sees true.
        _rejected = true;
        GlassSystemSettings.NotifyChanged();
    }

    /// <summary>
    /// Clears the latch and notifies listeners.
    /// </summary>
    internal static void ResetShaderRejected()
    {
        // Clearing a latch that is already clear raises nothing, so repeated resets do not trigger
        // redraws.
        if (!_rejected)
        {
            return;
        }
        _rejected = false;
        GlassSystemSettings.NotifyChanged();
    }

    /// <summary>
    /// The SHA-256 of the surface shader's sources, which the precompiled
    /// bytecode's hash file must match.
    /// </summary>
    public static string SurfaceSourceHash() => Hash(ReadResource(SurfaceShader), ReadResource(Library));

    /// <summary>
    /// The surface shader with the shared library spliced in place of its include directive.
    /// </summary>
    public static string ExpandedSurfaceSource()
    {
        // Both files are decoded as UTF-8. A missing resource throws IOException from ReadResource
        // before the directive check runs.
        var source = Encoding.UTF8.GetString(ReadResource(SurfaceShader));
        var library = Encoding.UTF8.GetString(ReadResource(Library));
        if (!source.Contains(IncludeDirective))
        {
            throw new InvalidOperationException(SurfaceShader + " must include " + Library + ".");
        }
        // Replaces every occurrence of the directive, so the compiler receives one self-contained
        // source and needs no include handler.
        return source.Replace(IncludeDirective, library);
    }

    /// <summary>True when the bytecode is pixel shader 3.0.</summary>
    public static bool IsPixelShader30(byte[] bytecode) =>
        bytecode.Length >= 8 && BinaryPrimitives.ReadUInt32LittleEndian(bytecode) == 0xFFFF0300u;

    /// <summary>
    /// Hashes the main file's bytes followed by the library's, exactly as embedded, so any edit to
    /// either file changes the result, even whitespace. The output is 64 lowercase hex characters.
    /// </summary>
    static string Hash(byte[] main, byte[] library)
    {
        using var sha = SHA256.Create();

        var combined = new byte[main.Length + library.Length];
        Buffer.BlockCopy(main, 0, combined, 0, main.Length);
        Buffer.BlockCopy(library, 0, combined, main.Length, library.Length);

        var hash = sha.ComputeHash(combined);

        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
        {
            sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// The surface shader's one-time load.
    ///
    /// <see cref="Start"/> returns at once. When the precompiled bytecode is
    /// unusable the compile runs off the calling thread and the bytecode is
    /// filled in when it lands; until then glass draws the fallback material.
    /// </summary>
    internal sealed class SurfaceLoad
    {
        /// <summary>
        /// Compile writes _bytecode, _source and _status together under _gate, and the properties
        /// read them under the same lock, so a reader never sees a new status paired with old
        /// bytecode.
        /// </summary>
        byte[]? _bytecode;
        PixelShader? _shader;
        GlassShaderSource _source;
        string _status;
        readonly object _gate = new();
        /// <summary>
        /// Completed once per load, either at once by Final or by Compile after it publishes.
        /// Asynchronous continuations keep awaiting code off the thread that completes it.
        /// </summary>
        readonly System.Threading.Tasks.TaskCompletionSource<bool> _ready = new(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

        SurfaceLoad(GlassShaderSource source, string status)
        {
            _source = source;
            _status = status;
        }

        /// <summary>
        /// Completes once the bytecode is in place. Production never waits — it
        /// redraws through <see cref="Start"/>'s <c>changed</c> action — but a
        /// test that asserts on the bytecode needs the compile to have landed.
        /// </summary>
        public System.Threading.Tasks.Task Ready => _ready.Task;

        /// <summary>Where the bytecode came from.</summary>
        public GlassShaderSource Source
        {
            get { lock (_gate) { return _source; } }
        }

        /// <summary>What the pass is doing right now.</summary>
        public string Status
        {
            get { lock (_gate) { return _status; } }
        }

        public byte[]? Bytecode
        {
            get { lock (_gate) { return _bytecode; } }
        }

        /// <summary>
        /// The frozen shader. Built once, on first read after the bytecode is in.
        /// </summary>
        public PixelShader? Shader
        {
            get
            {
                lock (_gate)
                {
                    // Builds only after bytecode is published; a read before the compile lands
                    // returns null, and a later read tries again. Freezing lets the shader be
                    // shared across threads, and the built instance is cached for every later
                    // read.
                    if (_shader == null && _bytecode != null)
                    {
                        var shader = new PixelShader();
                        using var stream = new MemoryStream(_bytecode, writable: false);
                        shader.SetStreamSource(stream);
                        shader.Freeze();
                        _shader = shader;
                    }
                    return _shader;
                }
            }
        }

        /// <summary>
        /// Uses the precompiled bytecode when it matches the sources and, otherwise,
        /// finishes the load off the calling thread. <c>usePrecompiled</c> false
        /// forces the run-time path.
        /// </summary>
        public static SurfaceLoad Start(bool usePrecompiled, Action? changed)
        {
            string expected;
            try
            {
                // Reading both sources throws IOException when either resource is absent, and that
                // becomes an Unavailable load below.
                expected = SurfaceSourceHash();
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                // Only a build that lost a resource lands here; glass draws the
                // fallback material.
                return Final(null, GlassShaderSource.Unavailable,
                    "the shader sources are missing from the assembly: " + ex.Message);
            }

            var precompiled = TryReadResource("Compiled.GlassSurface.ps");
            var hashFile = TryReadResource("Compiled.GlassSurface.sha256");

            // Every condition must hold. Forcing it off, a missing .ps or .sha256 resource, a
            // non-ps_3_0 header or a hash mismatch all send the load to the run-time compile. The
            // hash file is read as ASCII, trimmed and compared case-insensitively, so an uppercase
            // hash with a trailing newline still matches.
            if (usePrecompiled &&
                precompiled is not null &&
                hashFile is not null &&
                IsPixelShader30(precompiled) &&
                string.Equals(Encoding.ASCII.GetString(hashFile).Trim(), expected,
                              StringComparison.OrdinalIgnoreCase))
            {
                return Final(precompiled, GlassShaderSource.Precompiled, "precompiled by fxc");
            }

            // Example: with usePrecompiled true, bytecode present and the hash file missing, the
            // reason is "precompiled bytecode is stale", the same as for a wrong hash or a wrong
            // header.
            var reason = !usePrecompiled
                ? "precompiled bytecode not used"
                : precompiled is null
                    ? "no precompiled bytecode"
                    : "precompiled bytecode is stale";

            // Returned immediately with no bytecode and the CompiledAtRuntime source; Compile
            // later replaces both source and status, possibly with Unavailable.
            var load = new SurfaceLoad(GlassShaderSource.CompiledAtRuntime,
                "compiling at run time with D3DCompile (" + reason + "); glass draws the fallback material until it is ready");

            // Off the caller's thread, on the pool — Compile publishes through the lock.
            System.Threading.Tasks.Task.Run(() =>
            {
                load.Compile(reason);
                // Runs only after Compile has published and completed Ready, so a listener that
                // reads Shader sees the new bytecode.
                changed?.Invoke();
            });
            return load;
        }

        static SurfaceLoad Final(byte[]? bytecode, GlassShaderSource source, string status)
        {
            // Used for every outcome that is final at once, precompiled or unavailable. Ready
            // completes before the load is returned, so awaiting it never waits.
            var load = new SurfaceLoad(source, status) { _bytecode = bytecode };
            load._ready.TrySetResult(true);
            return load;
        }

        /// <summary>
        /// Compiles the surface pass with D3DCompile. Runs off the dispatcher
        /// thread; any failure leaves the bytecode absent, so glass draws the
        /// fallback material instead.
        /// </summary>
        void Compile(string reason)
        {
            byte[]? bytecode = null;
            GlassShaderSource source;
            string status;
            try
            {
                // The compiler sees one source, so the shared library is spliced in
                // place of the directive line.
                bytecode = D3DShaderCompiler.Compile(
                    GlassShaderLibrary.ExpandedSurfaceSource(),
                    SurfaceShader, "main", "ps_3_0");

                // The result is accepted only when its header is the ps_3_0 token. Anything else
                // is discarded, so Shader stays null and WPF is never handed a different shader
                // model.
                if (IsPixelShader30(bytecode))
                {
                    source = GlassShaderSource.CompiledAtRuntime;
                    status = "compiled at run time with D3DCompile (" + reason + ")";
                }
                else
                {
                    bytecode = null;
                    source = GlassShaderSource.Unavailable;
                    status = reason + ", and D3DCompile did not produce a ps_3_0 program";
                }
            }
            catch (Exception ex)
            {
                // A compile that threw has already told us what it wanted, in its
                // message. Keep it — flattening it into the same sentence as a
                // compile that succeeded but produced the wrong shader model makes
                // two unlike failures look identical.
                bytecode = null;
                source = GlassShaderSource.Unavailable;
                status = reason + ", and D3DCompile failed: " + ex.Message;
            }

            // Published in one locked step before Ready completes, so a test awaiting Ready reads
            // the final values.
            lock (_gate)
            {
                _bytecode = bytecode;
                _source = source;
                _status = status;
            }
            _ready.TrySetResult(true);
        }
    }

    /// <summary>
    /// The throwing variant, used for the two sources that both the hash and the splice require.
    /// </summary>
    static byte[] ReadResource(string name) =>
        TryReadResource(name) ??
        throw new IOException("Embedded resource " + ResourcePrefix + name + " is missing.");

    static byte[]? TryReadResource(string name)
    {
        // A missing resource yields null; otherwise the whole stream is copied into a fresh array.
        using var stream = typeof(GlassShaderLibrary).Assembly.GetManifestResourceStream(ResourcePrefix + name);
        if (stream == null)
        {
            return null;
        }
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }
}
