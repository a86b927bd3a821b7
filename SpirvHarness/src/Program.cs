/*
 * Translates pairs of shader code and control blobs into SPIR-V or GLSL with Ryujinx's shader
 * translator. It runs in one of three modes: a single pair, a batch over a corpus folder, or a
 * serve loop that reads corpus folders from stdin. Main first stores the global options in static
 * fields, and Translate and TranslateNvn2 read them, so they must be set before any translation
 * starts. Translate chooses the NVN2 path or the classic path from the control block, retries once
 * with DebugMode after an exception, and patches capabilities into the binary. Batch loads
 * deduplicated jobs and translates them in parallel under a timeout, optionally running spirv-val.
 * It streams rows to results.tsv through a locked writer, then writes a grouped summary.txt; Serve
 * calls Batch once per stdin line.
 */
using Ryujinx.Graphics.Shader;
using Ryujinx.Graphics.Shader.Translation;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SpirvHarness;

/// <summary>
/// Translates Maxwell shader programs from extracted corpus pairs with Ryujinx's
/// SPIR-V backend, validates the binaries, and reports compatibility.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Compared in Translate with the first word of the code blob, read with BitConverter; on a
    /// match the block is translated as compute regardless of the control block.
    /// </summary>
    private const uint ComputeMagic = 0x12345679;
    /// <summary>
    /// Wall-clock limit per block in Batch. Past it the block is recorded as "timeout", while its
    /// task keeps running in the background and its result is thrown away.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Set from --no-retry. It limits Translate and TranslateNvn2 to one attempt, so an exception
    /// is reported without the second DebugMode attempt.
    /// </summary>
    static bool NoRetry;

    /// <summary>
    /// Set from --debug-mode. It adds TranslationFlags.DebugMode to every attempt, not only to the
    /// retry.
    /// </summary>
    static bool Debug;

    /// <summary>
    /// Printed for --help, and passed to Fail together with the arguments when no mode matches.
    /// </summary>
    const string Usage =
        "usage: spirv_harness <code.bin> <ctrl.bin> [-o out.spv] [--glsl] [--glslc <GLSLC output, NVN2>]\n" +
        "       spirv_harness --batch <extracted dir> --out <dir> [--jobs N] [--limit N] [--no-val] [--no-retry] [--debug-mode] [--target-env E] [--host desktop|moltenvk] [--spirv-val PATH] [--reflect <Ampere corpus>]\n" +
        "       spirv_harness --serve --out <dir> [--jobs N] [--no-val] ...: --batch for each corpus folder named on stdin, one per line";

    /// <summary>Errors that end the run are appended to this file in the output directory.</summary>
    public const string ErrorFile = "harness_error.txt";

    /// <summary>
    /// Progress lines of a run, so that a process killed without an exception, such as by a
    /// stack overflow, leaves a trace of how far it got.
    /// </summary>
    public const string ProgressFile = "harness_progress.txt";

    /// <summary>
    /// Null until Main assigns the --out directory; while it is null, Progress writes nothing. It
    /// is assigned before any batch worker starts.
    /// </summary>
    static string ProgressDir;
    /// <summary>
    /// Starts when the class is initialized, so every progress timestamp counts seconds from
    /// process start-up rather than from the batch.
    /// </summary>
    static readonly Stopwatch Started = Stopwatch.StartNew();
    /// <summary>
    /// Serializes appends from parallel batch workers so that progress lines do not interleave or
    /// collide on the file.
    /// </summary>
    static readonly object ProgressLock = new();

    /// <summary>
    /// NVN2 programs carry the blob magic 0x98761234 at offset 0 and version 201 at offset 4.
    /// </summary>
    public static bool IsNvn2(byte[] ctrl) =>
        ctrl != null && ctrl.Length >= 0xD8 && BitConverter.ToUInt32(ctrl, 0) == 0x98761234 && BitConverter.ToUInt32(ctrl, 4) == 201;

    /// <summary>
    /// Exit codes: 0 for help, a finished batch or serve loop, or single-mode output; 1 when single
    /// mode produced nothing; 2 for arguments that match no mode or raise an ArgumentException; 3
    /// for any other exception, or a failed chunk in serve mode.
    /// </summary>
    static int Main(string[] args)
    {
        // The help flags are recognized anywhere in the argument list, not only in first position.
        if (args.Contains("--help") || args.Contains("-h"))
        {
            Console.WriteLine(Usage);
            return 0;
        }

        NoRetry = args.Contains("--no-retry");
        // Any --host value other than "moltenvk", including a misspelled one, selects the desktop
        // host. The setting is static and applies to every accessor created later.
        StaticGpuAccessor.DesktopHost = Opt(args, "--host", "desktop") != "moltenvk";
        Debug = args.Contains("--debug-mode");

        // Read before the try block so that both catch blocks and the unhandled-exception handler
        // can log into the same directory; it stays null in single mode without --out.
        var outDir = Opt(args, "--out", null);
        // Records exceptions that escape on any thread, such as inside Parallel.ForEach workers.
        // The handler only logs, and the process still ends.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Fail(outDir, $"unhandled exception: {e.ExceptionObject}");

        try
        {
            // The directory must exist before ProgressDir is set, or the first Progress append
            // would fail silently.
            if (outDir != null)
                Directory.CreateDirectory(outDir);
            ProgressDir = outDir;
            Progress($"started: .NET {Environment.Version}, {(System.Runtime.GCSettings.IsServerGC ? "server" : "workstation")} GC, " +
                     $"{Environment.ProcessorCount} processors, {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20} MiB for the GC; " +
                     $"arguments: {string.Join(' ', args)}");

            // The mode comes from the first argument. Batch and serve need a value after the flag,
            // and single mode takes the first two arguments as the code and control paths.
            if (args.Length >= 2 && args[0] == "--batch")
                return Batch(args);
            if (args.Length >= 2 && args[0] == "--serve")
                return Serve(args);
            if (args.Length >= 2 && !args[0].StartsWith("-"))
                return Single(args);
        }
        catch (ArgumentException e)
        {
            // A missing --out or another ArgumentException is logged with its stack, then falls
            // through to the usage message and exit code 2. Parse errors such as FormatException
            // take the general path and return 3.
            Fail(outDir, $"{e.GetType().Name}: {e.Message}\n{e.StackTrace}");
        }
        catch (Exception e)
        {
            Fail(outDir, e.ToString());
            return 3;
        }
        // Reached when no mode matched, or after an ArgumentException.
        Fail(outDir, "arguments: " + string.Join(' ', args) + "\n" + Usage);
        return 2;
    }

    /// <summary>
    /// Stack overflows bypass C# exception handling and kill the whole process, taking a
    /// hours-long batch with them; this file is the only trace of which stage was running.
    /// Does nothing when --out was not given.
    /// </summary>
    static void Progress(string text)
    {
        // Without --out there is no directory to write to, so progress is only kept for batch and
        // serve runs, which require it.
        if (ProgressDir == null)
            return;
        // A failed append is swallowed on purpose: losing one progress line must never end a
        // batch.
        try
        {
            lock (ProgressLock)
                File.AppendAllText(Path.Combine(ProgressDir, ProgressFile), $"{Started.Elapsed.TotalSeconds:F1} s  {text}\n");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Always writes to stderr, and also appends to ErrorFile when a directory is known. The
    /// directory is created again because Fail can run before Main created it, or after that
    /// creation failed.
    /// </summary>
    static void Fail(string outDir, string text)
    {
        Console.Error.WriteLine(text);
        if (outDir == null)
            return;
        try
        {
            Directory.CreateDirectory(outDir);
            File.AppendAllText(Path.Combine(outDir, ErrorFile), text + "\n");
        }
        catch (Exception e)
        {
            // A hidden error is worse than no error: say where and why it could not be written.
            Console.Error.WriteLine($"cannot write {ErrorFile} in {outDir}: {e.Message}");
        }
    }

    /// <summary>
    /// Prefers the binary under the Vulkan SDK's Bin folder. Otherwise it returns the bare name,
    /// which Process.Start then looks up on PATH. It only supplies the default for --spirv-val.
    /// </summary>
    static string FindSpirvVal()
    {
        var exe = OperatingSystem.IsWindows() ? "spirv-val.exe" : "spirv-val";
        var sdk = Environment.GetEnvironmentVariable("VULKAN_SDK");
        if (!string.IsNullOrEmpty(sdk) && File.Exists(Path.Combine(sdk, "Bin", exe)))
            return Path.Combine(sdk, "Bin", exe);
        return exe;
    }

    /// <summary>
    /// Takes the value after the first occurrence of the flag, verbatim, even if it starts with
    /// "-". For example, ["--jobs", "8"] gives "8", while a trailing ["--jobs"] gives the default.
    /// </summary>
    static string Opt(string[] args, string name, string def)
    {
        var i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : def;
    }

    /// <summary>
    /// The default output replaces the code file's extension: code.bin becomes code.spv, or
    /// code.glsl with --glsl.
    /// </summary>
    static int Single(string[] args)
    {
        bool glsl = args.Contains("--glsl");
        var output = Opt(args, "-o", Path.ChangeExtension(args[0], glsl ? ".glsl" : ".spv"));
        var glslc = Opt(args, "--glslc", null);
        // The --glslc path only reaches TranslateNvn2; the classic path takes no reflection input.
        var r = Translate(File.ReadAllBytes(args[0]), File.ReadAllBytes(args[1]), out var spv, glsl, glslc);
        // spv stays null after an exception, an unsupported instruction or a null binary, so no
        // file is written and the exit code is 1.
        if (spv != null)
            File.WriteAllBytes(output, spv);
        Console.WriteLine($"{r.Stage} {r.Status} {r.SpvBytes} bytes {r.Ms:F1} ms -> {(spv != null ? output : "-")}");
        Console.WriteLine("resources: " + r.Resources);
        foreach (var m in r.Messages)
            Console.WriteLine("translator: " + m);
        foreach (var m in r.Unsupported)
            Console.WriteLine("unsupported: " + m);
        if (r.Reflection != "")
            Console.WriteLine("glslc reflection: " + r.Reflection);
        if (r.Error != "")
            Console.WriteLine("error: " + r.Error);
        return spv != null ? 0 : 1;
    }

    /// <summary>
    /// Reads 32-bit fields of the control block at fixed offsets, so a classic control block must
    /// be at least 0x70C bytes long. A shorter one throws, and Batch records that as "error".
    /// </summary>
    static Result Translate(byte[] code, byte[] ctrl, out byte[] spv,
        bool glsl = false, string glslcPath = null)
    {
        if (IsNvn2(ctrl))
            return TranslateNvn2(code, ctrl, out spv, glsl, glslcPath);

        var r = new Result();
        spv = null;

        // headerSize serves twice: as the offset of the stage word inside the code, and as the
        // start address handed to CreateContext.
        var headerSize = BitConverter.ToInt32(ctrl, 0x708);
        var cbufSize = BitConverter.ToInt32(ctrl, 0x6FC);
        var localMemorySize = BitConverter.ToInt32(ctrl, 0x700);
        // Compute blocks are recognized by a magic at offset 0 of the code or by stage word 5 in the control block.
        bool compute = BitConverter.ToUInt32(code, 0) == ComputeMagic ||
            (ctrl.Length >= 0x718 && BitConverter.ToUInt32(ctrl, 0x714) == 5);

        // The stage sits in bits 10 to 13 of the word at headerSize. For example, the word 0x1420
        // gives (0x1420 >> 10) & 0xF = 5, which is Fragment. Values 0 and 6 to 15 fall back to
        // Vertex.
        var stage = compute ? ShaderStage.Compute
            : ((BitConverter.ToInt32(code, headerSize) >> 10) & 0xF) switch
            {
                1 => ShaderStage.Vertex,
                2 => ShaderStage.TessellationControl,
                3 => ShaderStage.TessellationEvaluation,
                4 => ShaderStage.Geometry,
                5 => ShaderStage.Fragment,
                _ => ShaderStage.Vertex,
            };
        // Lower-cased so that the TSV and the summary group stages by a stable text.
        r.Stage = stage.ToString().ToLowerInvariant();

        // The clock spans every attempt, so Ms includes the time of a failed first attempt when a
        // retry follows.
        var clock = Stopwatch.StartNew();
        // GLSL output and --no-retry allow one attempt; otherwise a second attempt with DebugMode
        // follows an exception.
        var maxAttempt = glsl || NoRetry ? 1 : 2;
        for (var attempt = 1; attempt <= maxAttempt; attempt++)
        {
            // A fresh accessor is created for each attempt, so the messages and draw-time queries
            // reported come only from the attempt that ended the loop.
            var accessor = new StaticGpuAccessor(code, localMemorySize, cbufSize, stage, ctrl);
            var flags =
                (compute ? TranslationFlags.Compute : 0) |
                (attempt == 2 || Debug ? TranslationFlags.DebugMode : 0);
            var options = new TranslationOptions(
                glsl ? TargetLanguage.Glsl : TargetLanguage.Spirv,
                TargetApi.Vulkan,
                flags);

            try
            {
                var program = Translator.CreateContext((ulong)headerSize, accessor, options).Translate(false);
                // GLSL text is encoded as UTF-8 bytes so that both targets flow through the same
                // spv variable and file writing.
                spv = glsl ? System.Text.Encoding.UTF8.GetBytes(program.Code) : program.BinaryCode;

                // Images are declared without a format, so reads and writes on them need the
                // WithoutFormat capabilities.
                if (!glsl && spv != null && program.Info.Images.Count > 0)
                    spv = AddImageWithoutFormatCapabilities(spv);
                // BuiltIn ViewportIndex needs a capability that the translator does not always declare.
                if (!glsl && spv != null)
                    spv = AddMissingBuiltInCapabilities(spv);
                r.SpvBytes = spv?.Length ?? 0;
                // "ok" means the first attempt succeeded, "ok-retry" the DebugMode attempt, and
                // "no-output" a translation that returned no binary.
                r.Status = spv == null ? "no-output" : attempt == 1 ? "ok" : "ok-retry";
                r.Resources = DescribeResources(program.Info);
            }
            catch (Exception e)
            {
                r.Status = "exception";
                r.Error = $"{e.GetType().Name}: {e.Message}";
                var throwSite = e.StackTrace?.Split('\n').FirstOrDefault(l => l.Contains("Ryujinx.Graphics.Shader"))?.Trim();
                if (throwSite != null)
                    r.Error += " @ " + Regex.Replace(throwSite, @" in (/|[A-Za-z]:\\).*", "");
            }

            // Messages are read under a lock on the list itself, and duplicate messages are
            // dropped.
            lock (accessor.Messages)
                r.Messages = accessor.Messages.Distinct().ToList();
            r.Queries = string.Join(',', accessor.DrawTimeQueries);

            // Only an exception leads to a retry; "no-output" ends the loop as well.
            if (r.Status != "exception")
                break;
        }
        r.Ms = clock.Elapsed.TotalMilliseconds;
        return r;
    }

    /// <summary>
    /// Translates an NVN2 program block. The stage, program end and sizes come from the
    /// control block; trailing zero instructions are dropped, and the decoded code goes
    /// through the Ampere translator. A program with unsupported instructions yields no
    /// output and the status "unsupported".
    /// </summary>
    static Result TranslateNvn2(byte[] code, byte[] ctrl, out byte[] spv, bool glsl, string glslcPath)
    {
        var r = new Result();
        spv = null;

        // The NVN2 control block uses its own stage numbering: 0 is vertex, 1 fragment, 2
        // geometry, 3 and 4 the tessellation stages. Every other code maps to compute here, but
        // codes above 5 are rejected below, so only 5 reaches translation as compute.
        var stageCode = BitConverter.ToUInt16(ctrl, 0x56);
        var progEnd = BitConverter.ToInt32(ctrl, 0x38);
        var localMemorySize = BitConverter.ToInt32(ctrl, 0x40);
        var cbufSize = BitConverter.ToInt32(ctrl, 0x3C);
        var stage = stageCode switch
        {
            0 => ShaderStage.Vertex,
            1 => ShaderStage.Fragment,
            2 => ShaderStage.Geometry,
            3 => ShaderStage.TessellationControl,
            4 => ShaderStage.TessellationEvaluation,
            _ => ShaderStage.Compute,
        };
        bool compute = stage == ShaderStage.Compute;
        r.Stage = stage.ToString().ToLowerInvariant();

        // Non-compute code starts 0x80 bytes into the blob; compute code starts at 0.
        var start = compute ? 0 : 0x80;
        // The end is clipped to the blob and rounded down to 16 bytes; for example, a program end
        // of 0x1A7 in a longer blob gives 0x1A0.
        var end = Math.Min(progEnd, code.Length) & ~0xF;
        // Trailing all-zero 16-byte units are trimmed and the scan stops at start; with 0x1A0 and
        // two zero units at the end, the result is 0x180.
        while (end - 16 >= start && code.AsSpan(end - 16, 16).IndexOfAnyExcept((byte)0) < 0)
            end -= 16;
        // Such a block fails before any attempt, so Ms, Resources and Messages keep their initial
        // values.
        if (stageCode > 5 || end <= start)
        {
            r.Status = "exception";
            r.Error = $"NVN2 block without code (stage {stageCode}, program end 0x{progEnd:x}, code 0x{code.Length:x} bytes)";
            return r;
        }

        // Reflection is loaded only when a GLSLc path was given and Blobs.Exists reports it. The
        // same object then drives buffer texture handles, the Reflection column and the
        // post-translation check.
        Nvn2Reflection reflection = glslcPath != null && Blobs.Exists(glslcPath) ? Nvn2Reflection.Read(glslcPath) : null;
        if (reflection != null)
            r.Reflection = reflection.Describe(stageCode);

        var clock = Stopwatch.StartNew();
        // Decoded once, outside the loop: both attempts and BufferFetchHandles share the same
        // instruction list.
        var decoded = Nx.Shaders.Ampere.SassDecoder.DecodeBlock(code.AsSpan(), start, end);
        var maxAttempt = glsl || NoRetry ? 1 : 2;
        for (var attempt = 1; attempt <= maxAttempt; attempt++)
        {
            var accessor = new StaticGpuAccessor(code, localMemorySize, cbufSize, stage, ctrl);
            if (reflection != null)
            {
                // With GLSLc reflection, the buffer textures come from its bindings.
                foreach (var handle in reflection.BufferTextureHandles(stageCode, ctrl))
                    accessor.BufferTextures.Add(handle);
            }
            else
            {
                // Without it, they are taken from the 1D TLD fetches of the decoded code.
                foreach (var c in BufferFetchHandles(decoded, compute))
                    accessor.BufferTextures.Add(c);
            }
            var flags =
                (compute ? TranslationFlags.Compute : 0) |
                (attempt == 2 || Debug ? TranslationFlags.DebugMode : 0);
            var options = new TranslationOptions(
                glsl ? TargetLanguage.Glsl : TargetLanguage.Spirv,
                TargetApi.Vulkan,
                flags);

            // Filled by CreateContext through ref. It stays null if that call throws first, which
            // is why the check after the try uses the null-conditional operator.
            AmpereProgram unsupported = null;
            try
            {
                var program = AmpereTranslator.CreateContext(accessor, options, decoded, ref unsupported).Translate(false);
                // The output only counts when every instruction was supported.
                if (unsupported.Unsupported.Count == 0)
                {
                    spv = glsl ? System.Text.Encoding.UTF8.GetBytes(program.Code) : program.BinaryCode;
                    if (!glsl && spv != null && program.Info.Images.Count > 0)
                        spv = AddImageWithoutFormatCapabilities(spv);
                    if (!glsl && spv != null)
                        spv = AddMissingBuiltInCapabilities(spv);
                    r.SpvBytes = spv?.Length ?? 0;
                    r.Status = spv == null ? "no-output" : attempt == 1 ? "ok" : "ok-retry";
                    r.Resources = DescribeResources(program.Info);

                    if (reflection != null)
                    {
                        lock (accessor.Messages)
                            accessor.Messages.AddRange(reflection.Check(stageCode, program.Info));
                    }
                }
            }
            catch (Exception e)
            {
                r.Status = "exception";
                r.Error = $"{e.GetType().Name}: {e.Message}";
                var throwSite = e.StackTrace?.Split('\n').FirstOrDefault(l => l.Contains("Ryujinx.Graphics.Shader"))?.Trim();
                if (throwSite != null)
                    r.Error += " @ " + Regex.Replace(throwSite, @" in (/|[A-Za-z]:\\).*", "");
            }

            // Unsupported instructions override an "ok" or "exception" status and discard the
            // output, and the loop then ends because the status is no longer "exception". With 11
            // forms, the error lists 8 and ends with "; ... 3 more".
            if (unsupported?.Unsupported.Count > 0)
            {
                r.Status = "unsupported";
                r.Unsupported = unsupported.Unsupported.ToList();
                r.Error = "unsupported: " + string.Join("; ", r.Unsupported.Take(8)) + (r.Unsupported.Count > 8 ? $"; ... {r.Unsupported.Count - 8} more" : "");
                r.SpvBytes = 0;
                spv = null;
            }

            lock (accessor.Messages)
                r.Messages = accessor.Messages.Distinct().ToList();
            r.Queries = string.Join(',', accessor.DrawTimeQueries);

            if (r.Status != "exception")
                break;
        }
        r.Ms = clock.Elapsed.TotalMilliseconds;
        return r;
    }

    /// <summary>
    /// The constant buffer slots and handles of the 1D TLD fetches without the LL, AOFFI or
    /// MS modifiers: the first two constant bank operands give the slot and the handle.
    /// </summary>
    static IEnumerable<(int cbufSlot, int handleIndex)> BufferFetchHandles(
        IReadOnlyList<Nx.Shaders.Ampere.SassInst> insts, bool compute)
    {
        // The sequence is lazy, so it is enumerated again on each attempt, over the same decoded
        // list.
        foreach (var i in insts)
        {
            // Only plain TLD fetches count. Any of the LL, AOFFI or MS modifiers excludes the
            // instruction.
            if (i.Opcode != "TLD" || i.Mods.Any(m => m is "LL" or "AOFFI" or "MS"))
                continue;
            var o = i.Operands;
            // A text operand "1D" marks the fetch as one-dimensional; TLD fetches of other
            // dimensions are skipped.
            if (!o.Any(x => x.Kind == Nx.Shaders.Ampere.OperandKind.Text && x.Text == "1D"))
                continue;
            var cbs = o.Where(x => x.Kind == Nx.Shaders.Ampere.OperandKind.ConstBank).ToList();
            // The first constant bank operand supplies the slot and the second the handle, both
            // taken from ImmBits and cast to int. Fetches with fewer than two such operands are
            // skipped.
            if (cbs.Count < 2)
                continue;
            var bank = (int)cbs[0].ImmBits;
            var handle = (int)cbs[1].ImmBits;
            // A bank 2 handle is also reported with slot -1.
            if (bank == 2)
                yield return (-1, handle);
            yield return (bank, handle);
        }
    }

    /// <summary>
    /// Inserts OpCapability StorageImageReadWithoutFormat and
    /// OpCapability StorageImageWriteWithoutFormat right after the five-word
    /// module header, where the capabilities begin.
    /// </summary>
    static byte[] AddImageWithoutFormatCapabilities(byte[] spv)
    {
        // 131089 = (2 << 16) | 17, OpCapability; 55 and 56 are the two WithoutFormat capabilities.
        uint[] added = [0x20011, 55, 0x20011, 56];
        // The result grows by 16 bytes, four words. The input must hold at least the 20-byte
        // header, and existing capability declarations are not checked for.
        var result = new byte[spv.Length + added.Length * 4];
        // Magic number, version, generator, bound and schema.
        Array.Copy(spv, result, 20);
        Buffer.BlockCopy(added, 0, result, 20, added.Length * 4);
        Array.Copy(spv, 20, result, 20 + added.Length * 4, spv.Length - 20);
        return result;
    }

    /// <summary>
    /// Adds OpCapability MultiViewport when the module decorates a variable with BuiltIn
    /// ViewportIndex but declares none of MultiViewport, ShaderViewportIndex and
    /// ShaderViewportIndexLayerEXT.
    /// </summary>
    static byte[] AddMissingBuiltInCapabilities(byte[] spv)
    {
        // Views the bytes as 32-bit words without copying; trailing bytes that do not fill a word
        // are ignored.
        var words = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(spv);
        var needed = false;
        var hasViewportCapability = false;
        // Walks instructions from word 5, after the header. Each instruction's first word holds
        // its word count in the high 16 bits and its opcode in the low 16 bits, and i advances by
        // that count.
        for (var i = 5; i < words.Length;)
        {
            var op = words[i] & 0xFFFFu;
            var len = words[i] >> 16;
            // A zero word count would leave i in place forever, so the walk stops there.
            if (len == 0)
                break;
            // OpCapability MultiViewport (57), ShaderViewportIndex (70) or ShaderViewportIndexLayerEXT (5254).
            if (op == 17 && words[i + 1] is 57 or 70 or 5254)
                hasViewportCapability = true;
            // OpDecorate (71) with BuiltIn (11) ViewportIndex (10).
            if (op == 71 && len >= 4 && words[i + 2] == 11 && words[i + 3] == 10)
                needed = true;
            // For example, OpDecorate %x BuiltIn ViewportIndex is [0x40047, %x, 11, 10]: count 4
            // and opcode 71, which sets needed.
            i += (int)len;
        }
        // When nothing changes, the same array is returned.
        if (!needed || hasViewportCapability)
            return spv;

        // 131089 = (2 << 16) | 17, OpCapability; 57 is MultiViewport.
        uint[] added = [0x20011, 57];
        var result = new byte[spv.Length + added.Length * 4];
        Array.Copy(spv, result, 20);
        Buffer.BlockCopy(added, 0, result, 20, added.Length * 4);
        Array.Copy(spv, 20, result, 20 + added.Length * 4, spv.Length - 20);
        return result;
    }

    /// <summary>
    /// Produces space-separated parts such as "cb1=s0b3" or "texBuffer[c2:5x4]=s1b0". The "x"
    /// suffix appears only for arrays longer than 1.
    /// </summary>
    static string DescribeResources(ShaderProgramInfo info)
    {
        var parts = new List<string>();
        foreach (var b in info.CBuffers)
            parts.Add($"cb{b.Slot}=s{b.Set}b{b.Binding}");
        foreach (var b in info.SBuffers)
            parts.Add($"sb[c{b.SbCbSlot}+0x{b.SbCbOffset:x}]=s{b.Set}b{b.Binding}");
        foreach (var t in info.Textures)
            parts.Add($"tex{t.Type}[c{t.CbufSlot}:{t.HandleIndex}{(t.ArrayLength > 1 ? $"x{t.ArrayLength}" : "")}]=s{t.Set}b{t.Binding}");
        foreach (var t in info.Images)
            parts.Add($"img{t.Type}[c{t.CbufSlot}:{t.HandleIndex}{(t.ArrayLength > 1 ? $"x{t.ArrayLength}" : "")}]=s{t.Set}b{t.Binding}");
        // A comma-space inside a part becomes "|", so single spaces separate parts only; Summarize
        // relies on that when splitting the Resources column.
        return string.Join(' ', parts).Replace(", ", "|");
    }

    // ------------------------------------------------------------------ batch

    // Glslc output, keyed by code hash, for the blocks of --reflect corpora.
    static readonly Dictionary<string, string> GlslcByHash = new();

    /// <summary>
    /// Hash keys deduplicate the blocks. In unique.tsv a later row with the same hash replaces the
    /// earlier one, while in manifests the first occurrence is kept and repeats only raise its
    /// Stages count.
    /// </summary>
    static List<Job> LoadJobs(string root)
    {
        var jobs = new Dictionary<string, Job>();

        // A deduplicated corpus lists its blocks in unique.tsv, with the blobs in the
        // code, ctrl and glslc folders or in packs.
        var unique = Path.Combine(root, "unique.tsv");
        // The deduplicated layout needs unique.tsv plus a code or pack folder. Otherwise the
        // manifest layout applies.
        if (File.Exists(unique) && (Directory.Exists(Path.Combine(root, "code")) || Directory.Exists(Path.Combine(root, "pack"))))
        {
            foreach (var row in ReadTsv(unique))
            {
                // Each row must contain the columns read here, or the dictionary lookup throws and
                // ends the batch.
                var hash = row["code_sha1_16"];
                jobs[hash] = new Job(hash, row["stage"],
                    CorpusBlob(root, row, "code_ref", "code", hash),
                    CorpusBlob(root, row, "ctrl_ref", "ctrl", row["first_ctrl"]),
                    int.Parse(row["occurrences"]),
                    CorpusBlob(root, row, "glslc_ref", "glslc", row["first_glslc"]));
            }
            return jobs.Values.ToList();
        }

        // Checked only for the manifest layout. The exception is not an ArgumentException, so Main
        // returns 3, and in serve mode the chunk fails.
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException("the shader corpus folder does not exist: " + root);

        // Manifests are read in ordinal order of forward-slash paths, so which folder supplies the
        // first copy of a repeated hash is the same on every OS.
        foreach (var manifest in Directory.EnumerateFiles(root, "manifest.tsv", SearchOption.AllDirectories).OrderBy(x => x.Replace('\\', '/'), StringComparer.Ordinal))
        {
            var dir = Path.GetDirectoryName(manifest);
            var group = Path.GetRelativePath(root, dir);
            // The header line is skipped. Columns 10, 11 and 12 hold the hash and the code and
            // control file names, relative to the manifest's folder.
            foreach (var line in File.ReadLines(manifest).Skip(1))
            {
                var f = line.Split('\t');
                var hash = f[10];
                if (jobs.TryGetValue(hash, out var existing))
                {
                    jobs[hash] = existing with { Stages = existing.Stages + 1 };
                    continue;
                }
                // The GLSLc path comes from GlslcByHash, filled by Batch from --reflect before
                // LoadJobs runs; hashes missing there get null.
                jobs[hash] = new Job(hash, group, Path.Combine(dir, f[11]), Path.Combine(dir, f[12]), 1,
                    GlslcByHash.GetValueOrDefault(hash));
            }
        }
        return jobs.Values.ToList();
    }

    /// <summary>
    /// Where a blob lives: either an extracted object under kind/name.bin, or a
    /// reference into a corpus pack ("shard:offset:length"), which becomes
    /// "pack path|offset|length".
    /// </summary>
    static string CorpusBlob(string root, Dictionary<string, string> row, string refColumn, string kind, string name)
    {
        // A missing or empty reference column selects the extracted file. For example, spec
        // "03:4096:512" with kind "code" becomes "<root>/pack/03.code|4096|512".
        if (row.TryGetValue(refColumn, out var spec) && spec != "")
        {
            var a = spec.Split(':');
            return $"{Path.Combine(root, "pack", a[0] + "." + kind)}|{a[1]}|{a[2]}";
        }
        return Path.Combine(root, kind, name + ".bin");
    }

    /// <summary>
    /// Lazily reads the first line as the header and maps the later fields by position. Extra
    /// fields are ignored, and a short row simply lacks the trailing keys.
    /// </summary>
    static IEnumerable<Dictionary<string, string>> ReadTsv(string path)
    {
        string[] header = null;
        foreach (var line in File.ReadLines(path))
        {
            var f = line.Split('\t');
            if (header == null)
            {
                header = f;
                continue;
            }
            var row = new Dictionary<string, string>();
            for (var i = 0; i < header.Length && i < f.Length; i++)
                row[header[i]] = f[i];
            yield return row;
        }
    }

    static int Batch(string[] args)
    {
        // --reflect is loaded before LoadJobs because manifest jobs look up their GLSLc path
        // there. The map is static, so in serve mode entries from earlier chunks stay and are
        // overwritten by key.
        var reflectDir = Opt(args, "--reflect", null);
        if (reflectDir != null)
        {
            foreach (var row in ReadTsv(Path.Combine(reflectDir, "unique.tsv")))
                GlslcByHash[row["code_sha1_16"]] = CorpusBlob(reflectDir, row, "glslc_ref", "glslc", row["first_glslc"]);
        }

        var root = args[1];
        var outDir = Opt(args, "--out", null) ?? throw new ArgumentException("--out is required");
        // --jobs defaults to 2 and --limit to 0, meaning all blocks; non-numeric values throw
        // FormatException.
        var jobsCount = int.Parse(Opt(args, "--jobs", "2"));
        var limit = int.Parse(Opt(args, "--limit", "0"));
        // Passed unchanged to spirv-val's --target-env.
        var targetEnv = Opt(args, "--target-env", "vulkan1.3");
        var validate = !args.Contains("--no-val");
        var spirvVal = Opt(args, "--spirv-val", FindSpirvVal());

        Directory.CreateDirectory(outDir);

        var jobs = LoadJobs(root);
        // The limit is applied after deduplication, so it counts distinct blocks.
        if (limit > 0)
            jobs = jobs.Take(limit).ToList();
        Console.WriteLine($"{jobs.Count} distinct code blocks, {jobsCount} jobs, validation {(validate ? targetEnv : "off")}");
        Progress($"{jobs.Count} blocks loaded, {jobsCount} jobs");

        // Rows reach results.tsv in completion order as blocks finish, while the bag keeps every
        // result for the sorted summary at the end.
        var results = new ConcurrentBag<Result>();
        using var writer = new ResultWriter(Path.Combine(outDir, "results.tsv"));
        var done = 0;
        var total = Stopwatch.StartNew();

        // Timeout-bounded translations abandon their task; the pool may not grow in time.
        ThreadPool.GetMinThreads(out var workers, out var ports);
        ThreadPool.SetMinThreads(Math.Max(workers, jobsCount * 2), Math.Max(ports, jobsCount));
        Parallel.ForEach(jobs, new ParallelOptions { MaxDegreeOfParallelism = jobsCount }, job =>
        {
            Result result;
            byte[] spv = null;
            // The translation runs as a separate task so that Wait can give up on it after the
            // timeout. Read and translation failures become "error" results inside the task, which
            // records the blob paths.
            var task = Task.Run<(Result, byte[])>(() =>
            {
                try
                {
                    var code = Blobs.Read(job.CodePath);
                    var ctrl = Blobs.Read(job.CtrlPath);
                    // The job's GLSLc path is used only when the control block is NVN2.
                    var translated = Translate(code, ctrl, out var s, false, job.GlslcPath);
                    return (translated, s);
                }
                catch (Exception e)
                {
                    return (new Result
                    {
                        Status = "error",
                        Error = $"{e.GetType().Name}: {e.Message} [{job.CodePath} / {job.CtrlPath}]",
                    }, null);
                }
            });
            try
            {
                // On timeout spv stays null, so nothing is written or validated for that block.
                if (task.Wait(Timeout))
                    (result, spv) = task.Result;
                else
                    result = new Result { Status = "timeout", Error = $"no result after {Timeout.TotalSeconds} s" };
            }
            catch (AggregateException e)
            {
                result = new Result { Status = "error", Error = e.InnerException?.Message ?? e.Message };
            }
            // Identity fields come from the job and are set after translation, so timeout and
            // error results carry them too.
            result.Hash = job.Hash;
            result.Group = job.Group;
            result.Stages = job.Stages;

            // The file is named by hash. Validation runs only on produced output, and a non-empty
            // first error turns "ok" or "ok-retry" into "invalid".
            if (spv != null)
            {
                var path = Path.Combine(outDir, job.Hash + ".spv");
                File.WriteAllBytes(path, spv);
                if (validate)
                {
                    result.ValError = RunSpirvVal(spirvVal, targetEnv, path);
                    if (result.ValError != "")
                        result.Status = "invalid";
                }
            }

            writer.Add(result);
            results.Add(result);
            // Interlocked keeps the shared count exact across workers; progress is logged for the
            // first block and every 500th.
            var finished = Interlocked.Increment(ref done);
            if (finished == 1)
                Progress("first block done (" + result.Status + ")");
            if (finished % 500 == 0)
            {
                Console.WriteLine($"  {finished}/{jobs.Count}  {total.Elapsed.TotalSeconds:F0} s");
                Progress($"{finished}/{jobs.Count}");
            }
        });

        // The sort makes input order deterministic. AppendSection shows the first item of each
        // group and breaks ties by first appearance, so summary samples repeat from run to run.
        var all = results.OrderBy(r => r.Group).ThenBy(r => r.Hash).ToList();
        var summary = Summarize(all, total.Elapsed, targetEnv);
        File.WriteAllText(Path.Combine(outDir, "summary.txt"), summary);
        Console.Write(summary);
        Progress($"done: {all.Count} blocks");
        // Returns 0 however many blocks failed; the outcome is in the files.
        return 0;
    }

    /// <summary>
    /// Runs --batch for every corpus folder read from stdin, one per line, into the same
    /// --out directory, so that the process starts once per run instead of once per chunk.
    /// "chunk done" is printed after each folder; "quit" ends the loop. An exception in a
    /// batch is recorded, reported as "chunk failed" and ends the loop with exit code 3.
    /// </summary>
    static int Serve(string[] args)
    {
        var outDir = Opt(args, "--out", null) ?? throw new ArgumentException("--out is required");
        Directory.CreateDirectory(outDir);
        // Forwards every argument except "--serve" to each batch. For example, "--serve --out o
        // --jobs 4" with the line "c1" runs Batch with "--batch c1 --out o --jobs 4".
        var forward = args.Skip(1).Where(a => a != "--serve").ToList();
        using var input = new StreamReader(Console.OpenStandardInput(), new System.Text.UTF8Encoding(false));
        for (string line; (line = input.ReadLine()) != null;)
        {
            // Lines are trimmed, and blank lines are skipped without a reply.
            line = line.Trim();
            if (line.Length == 0)
                continue;
            if (line == "quit")
                break;
            var chunk = new List<string> { "--batch", line };
            chunk.AddRange(forward);
            try
            {
                // Batch's return value is ignored; only an exception marks the chunk as failed.
                Batch(chunk.ToArray());
            }
            catch (Exception e)
            {
                // The failure is recorded in ErrorFile, and the loop ends instead of moving on to
                // the next chunk.
                Fail(outDir, e.ToString());
                Console.WriteLine("chunk failed");
                return 3;
            }
            // One reply per finished folder, so a driver can wait for it before sending the next
            // line.
            Console.WriteLine("chunk done");
        }
        return 0;
    }

    static string RunSpirvVal(string tool, string targetEnv, string path)
    {
        // ArgumentList passes each argument separately, so a path with spaces needs no quoting.
        var psi = new ProcessStartInfo(tool) { ArgumentList = { "--target-env", targetEnv, path } };
        psi.RedirectStandardError = true;
        psi.RedirectStandardOutput = true;
        using var p = Process.Start(psi)!;
        var text = p.StandardError.ReadToEnd() + p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode == 0)
            return "";
        // Only one line is kept: the first line starting with "error", or else the first line of
        // the combined stderr and stdout.
        var line = text.Split('\n').FirstOrDefault(l => l.StartsWith("error")) ?? text.Split('\n')[0];
        return line.Trim();
    }

    /// <summary>
    /// Replaces hex and decimal numbers with # so that messages differing only in them
    /// group together.
    /// </summary>
    static string Normalize(string s) => Regex.Replace(Regex.Replace(s, "0x[0-9A-Fa-f]+", "0x#"), @"\b\d+\b", "#");

    /// <summary>
    /// Sections count blocks, not stages, except the "stages" column, which sums each block's
    /// Stages count.
    /// </summary>
    static string Summarize(List<Result> all, TimeSpan elapsed, string targetEnv)
    {
        var sb = new System.Text.StringBuilder();
        var stages = all.Sum(r => r.Stages);
        sb.AppendLine($"blocks {all.Count} (stages using them: {stages}), {elapsed.TotalSeconds:F0} s, spirv-val --target-env {targetEnv}");
        sb.AppendLine();
        sb.AppendLine("status        blocks   stages   (per stage kind)");
        // Status rows are sorted by block count, largest first, and each row lists its count per
        // stage kind.
        foreach (var g in all.GroupBy(r => r.Status).OrderByDescending(g => g.Count()))
        {
            var kinds = string.Join(", ", g.GroupBy(r => r.Stage).OrderBy(k => k.Key).Select(k => $"{k.Key} {k.Count()}"));
            sb.AppendLine($"{g.Key,-12} {g.Count(),7} {g.Sum(r => r.Stages),8}   ({kinds})");
        }
        sb.AppendLine();
        sb.AppendLine("per group (blocks: ok / ok-retry / invalid / exception / timeout)");
        // Groups named effect_... or layout_... collapse into one row each, so "effect_water"
        // counts under "effect_*".
        foreach (var g in all.GroupBy(r => Regex.Replace(r.Group, "^(effect|layout)_.*", "$1_*")).OrderBy(g => g.Key))
            sb.AppendLine($"  {g.Key,-24} {g.Count(),6}: {g.Count(r => r.Status == "ok")} / {g.Count(r => r.Status == "ok-retry")} / {g.Count(r => r.Status == "invalid")} / {g.Count(r => r.Status == "exception")} / {g.Count(r => r.Status == "timeout")}");

        AppendSection(sb, "exceptions (by message)", all.Where(r => r.Status is "exception" or "timeout").Select(r => r.Error));
        AppendSection(sb, "unsupported instruction forms (blocks)", all.SelectMany(r => r.Unsupported), 40);
        // Mnemonics are cut at the first ':' or '.', with Distinct applied per block so each block
        // counts once per mnemonic.
        AppendSection(sb, "unsupported mnemonics (blocks)", all.SelectMany(r => r.Unsupported.Select(u => u.Split(':', '.')[0]).Distinct()), 40);
        AppendSection(sb, "spirv-val errors (first error, by message)", all.Where(r => r.ValError != "").Select(r => r.ValError));
        AppendSection(sb, "translator messages (blocks reporting them)", all.SelectMany(r => r.Messages));
        AppendSection(sb, "draw-time queries (blocks making them)", all.SelectMany(r => r.Queries.Split(',', StringSplitOptions.RemoveEmptyEntries)));
        // The "=sNbM" binding suffix is stripped, so the same resource kind groups together
        // whatever its set and binding.
        AppendSection(sb, "resource kinds (blocks using them)", all.SelectMany(r => r.Resources.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => Regex.Replace(x, "=s\\d+b\\d+$", "")).Distinct()), 60);
        return sb.ToString();
    }

    /// <summary>
    /// Groups items by their Normalize form and prints the count with the first raw item as the
    /// sample. It shows the n largest groups, default 25, and omits the section when there are no
    /// items.
    /// </summary>
    static void AppendSection(System.Text.StringBuilder sb, string title, IEnumerable<string> items, int n = 25)
    {
        var groups = items.GroupBy(Normalize).OrderByDescending(g => g.Count()).ToList();
        if (groups.Count == 0)
            return;
        sb.AppendLine();
        sb.AppendLine(title);
        foreach (var g in groups.Take(n))
            sb.AppendLine($"  {g.Count(),6}  {g.First()}");
        if (groups.Count > n)
            sb.AppendLine($"  ... {groups.Count - n} more kinds");
    }

    /// <summary>Append-only TSV writer usable from concurrent tasks.</summary>
    sealed class ResultWriter : IDisposable
    {
        /// <summary>
        /// Twelve columns, in the order that Add writes them; changing one requires changing both.
        /// </summary>
        const string Header = "hash\tgroup\tstage\tstages_using\tstatus\tms\tspv_bytes\tresources\ttranslator_messages\terror\tdraw_time_queries\tglslc_reflection";

        readonly StreamWriter _w;
        readonly object _lock = new();

        public ResultWriter(string path)
        {
            // AutoFlush sends every row to disk at once, so rows written before a crash survive,
            // as with the progress file.
            _w = new StreamWriter(path) { NewLine = "\n", AutoFlush = true };
            _w.WriteLine(Header);
        }

        public void Add(Result r)
        {
            // Error and ValError share one column, with tabs and newlines replaced so each result
            // stays on one TSV line.
            var error = (r.Error + " " + r.ValError).Trim().Replace('\t', ' ').Replace('\n', ' ');
            var line = $"{r.Hash}\t{r.Group}\t{r.Stage}\t{r.Stages}\t{r.Status}\t{r.Ms:F1}\t{r.SpvBytes}\t{r.Resources}\t{string.Join(" | ", r.Messages).Replace('\t', ' ')}\t{error}\t{r.Queries}\t{r.Reflection}";
            lock (_lock)
                _w.WriteLine(line);
        }

        public void Dispose() => _w.Dispose();
    }
}
