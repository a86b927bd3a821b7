/*
 * Runs the built spirv_harness as a child process on code and control pairs and GLSLC blobs that
 * ShaderInputs writes, then checks its exit code, its stdout report, the files it writes and,
 * through spirv-val, the SPIR-V it emits. Each test writes its inputs first, then calls Harness
 * with the test's folder as working directory, so the relative paths in the arguments resolve
 * there. Batch and serve runs write results.tsv under --out, which Results reads back keyed by
 * code hash.
 */
using static PokoHex.Tests.ShaderInputs;

namespace PokoHex.Tests;

/// <summary>
/// spirv_harness as built, on inputs the tests write.
/// </summary>
public class HarnessTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test writes into its own fresh folder and
    /// runs cannot see each other's files.
    /// </summary>
    private readonly string _folder = GameDump.NewFolder();

    [Fact]
    public void SingleMaxwellTranslatesTheHeadersStage()
    {
        // Maxwell(5) writes stage 5 into the header word as 5 << 10 and writes no instructions, so
        // the resources list in the report is empty.
        Write(_folder, "fragment", Maxwell(5));
        // With -o the module goes to out.spv. Without it, the module is named after the input, as
        // texture.spv shows below.
        var (code, output, _) = Harness(_folder, "", "fragment.code", "fragment.ctrl", "-o", "out.spv");
        Assert.Equal(0, code);
        Assert.Matches(@"^fragment ok \d+ bytes [\d.]+ ms -> out\.spv\nresources: \n$", output);
        // spirv-val exits 0 only when the module is valid for the vulkan1.3 target.
        Assert.Equal(0, Validate(Path.Combine(_folder, "out.spv")));

        // A compute pair takes its local size from the control block.
        Write(_folder, "compute", Maxwell(1, localX: 8));
        (code, output, _) = Harness(_folder, "", "compute.code", "compute.ctrl", "--glsl");
        Assert.Equal(0, code);
        Assert.StartsWith("compute ok", output);
        // --glsl writes compute.glsl next to the inputs; local size 8 is the value Maxwell wrote
        // at control offset 0x748.
        Assert.Contains("layout (local_size_x = 8, local_size_y = 1, local_size_z = 1) in;", File.ReadAllText(Path.Combine(_folder, "compute.glsl")));
    }

    [Fact]
    public void SingleNvn2ReportsUnsupportedFormsAndBufferTextures()
    {
        // Nvn2 stage code 1 puts 1 << 10 into the header word, the same word Maxwell(5) gives, so
        // this pair is also reported as a fragment stage.
        Write(_folder, "texture", Nvn2(1, Texture(false, 1, 5), Exit));
        var (code, output, _) = Harness(_folder, "", "texture.code", "texture.ctrl");
        Assert.Equal(0, code);
        Assert.StartsWith("fragment ok", output);
        Assert.Contains("resources: texTexture2D[c2:5]=s2b128\n", output);
        Assert.Equal(0, Validate(Path.Combine(_folder, "texture.spv")));

        // Two copies of the unknown form 0x123 are followed by Exit.
        Write(_folder, "unknown", Nvn2(1, (0x123, 0), (0x123, 0), Exit));
        (code, output, _) = Harness(_folder, "", "unknown.code", "unknown.ctrl");
        // The run exits 1 and reports 0 bytes with "-> -" because no module is written. The form
        // is listed once even though it appears twice.
        Assert.Equal(1, code);
        Assert.StartsWith("fragment unsupported 0 bytes", output);
        Assert.Contains("-> -\n", output);
        Assert.Contains("unsupported: 0x123\nerror: unsupported: 0x123\n", output);

        // A 1D TLD.LZ fetch is taken as a buffer texture, in the upper half of the stage's range.
        Write(_folder, "lz", Nvn2(1, Texture(true, 0, 2, Lz), Exit));
        // Tld modifiers go in the high word, so Lz sets the level-of-detail bits that mark this
        // fetch as the buffer case.
        Assert.Contains("resources: texTextureBuffer[c2:2]=s2b192\n", Harness(_folder, "", "lz.code", "lz.ctrl").Output);

        // The inference skips a TLD.LL; GLSLC names binding 1 (handle 2) a samplerBuffer.
        Write(_folder, "ll", Nvn2(1, Texture(true, 0, 2, Ll), Exit));
        Assert.Contains("resources: texTexture2D[c2:2]=s2b128\n", Harness(_folder, "", "ll.code", "ll.ctrl").Output);
        // Only uBuffer and uColour have stage code 1; uOther is stage 0, so the reflection line
        // leaves it out.
        File.WriteAllBytes(Path.Combine(_folder, "ll.glslc"), Glslc(("uBuffer", 79, 1, 1), ("uColour", 67, 1, 2), ("uOther", 79, 0, 3)));
        output = Harness(_folder, "", "ll.code", "ll.ctrl", "--glslc", "ll.glslc").Output;
        // The GLSLC type on binding 1 turns the handle-2 resource into a buffer texture, which
        // TLD.LL alone did not.
        Assert.Contains("resources: texTextureBuffer[c2:2]=s2b192\n", output);
        Assert.Contains("glslc reflection: 3 uniforms; stage 1 uses: uBuffer kind 1 type 79 binding 1, uColour kind 1 type 67 binding 2\n", output);
    }

    [Fact]
    public void Nvn2ControlBlockRules()
    {
        // Quads (GL_QUADS), fractional odd spacing and counter-clockwise winding (GL_CCW).
        var evaluation = Nvn2(4, Exit);
        // Stage code 4 writes header stage 3. These three words fill the control-block slots that
        // the "not recognised" report below echoes by offset.
        BitConverter.GetBytes(7).CopyTo(evaluation.Ctrl, 0x58);
        BitConverter.GetBytes(0x8e7b).CopyTo(evaluation.Ctrl, 0x5c);
        BitConverter.GetBytes(0x901).CopyTo(evaluation.Ctrl, 0x64);
        Write(_folder, "evaluation", evaluation);
        var (code, output, _) = Harness(_folder, "", "evaluation.code", "evaluation.ctrl", "--glsl");
        Assert.Equal(0, code);
        Assert.DoesNotContain("translator:", output);
        Assert.Contains("layout (quads, fractional_odd_spacing, ccw) in;", File.ReadAllText(Path.Combine(_folder, "evaluation.glsl")));

        // An unknown spacing falls back to equal spacing and is reported.
        BitConverter.GetBytes(0x1234).CopyTo(evaluation.Ctrl, 0x5c);
        // Rewriting the same pair replaces the previous files, so only the spacing word differs
        // from the first run.
        Write(_folder, "evaluation", evaluation);
        output = Harness(_folder, "", "evaluation.code", "evaluation.ctrl", "--glsl").Output;
        Assert.Contains("translator: tessellation layout not recognised: control +0x58 0x7 +0x5c 0x1234 +0x64 0x901\n", output);
        Assert.Contains("layout (quads, equal_spacing, ccw) in;", File.ReadAllText(Path.Combine(_folder, "evaluation.glsl")));

        // Trailing zero instructions are trimmed; a block of nothing else has no code.
        Write(_folder, "empty", Nvn2(1, (0, 0)));
        (code, output, _) = Harness(_folder, "", "empty.code", "empty.ctrl");
        Assert.Equal(1, code);
        // One zero instruction is trimmed, leaving nothing: 0x80 header plus 16 bytes of
        // instruction plus 64 of padding gives the 0xd0 shown twice.
        Assert.Contains("error: NVN2 block without code (stage 1, program end 0xd0, code 0xd0 bytes)", output);
    }

    [Fact]
    public void BatchOverManifestTrees()
    {
        // Three rows, two of them the same code; the GLSLC blob comes from the --reflect corpus.
        var group = Path.Combine(_folder, "corpus/game/vs");
        Write(group, "a", Nvn2(1, Texture(true, 0, 2, Ll), Exit));
        Write(group, "b", Nvn2(1, (0x123, 0), Exit));
        // Each row has ten filler columns before the hash, code and control columns. The header
        // line is skipped, and the repeated aaaa row counts as a second use of the same block.
        File.WriteAllText(Path.Combine(group, "manifest.tsv"), "header\n" + string.Concat(
            new[] { "aaaa\ta.code\ta.ctrl", "bbbb\tb.code\tb.ctrl", "aaaa\ta.code\ta.ctrl" }.Select(row => "0\t1\t2\t3\t4\t5\t6\t7\t8\t9\t" + row + "\n")));
        Directory.CreateDirectory(Path.Combine(_folder, "reflect/glslc"));
        // unique.tsv maps hash aaaa to the GLSLC name g, read from reflect/glslc/g.bin; bbbb has
        // no entry, so it gets no reflection.
        File.WriteAllText(Path.Combine(_folder, "reflect/unique.tsv"), "code_sha1_16\tfirst_glslc\naaaa\tg\n");
        File.WriteAllBytes(Path.Combine(_folder, "reflect/glslc/g.bin"), Glslc(("uBuffer", 79, 1, 1)));

        var (code, output, _) = Harness(_folder, "", "--batch", "corpus", "--out", "out", "--reflect", "reflect");

        Assert.Equal(0, code);
        Assert.StartsWith("2 distinct code blocks, 2 jobs, validation vulkan1.3\n", output);
        var rows = Results("out");
        // The first five columns are hash, group, stage, number of uses (2 for aaaa) and status.
        // Column 7 holds resources, column 9 the unsupported forms and column 11 the GLSLC
        // reflection.
        Assert.Equal(["aaaa", "game/vs", "fragment", "2", "ok"], rows["aaaa"][..5]);
        Assert.Equal("texTextureBuffer[c2:2]=s2b192", rows["aaaa"][7]);
        Assert.StartsWith("1 uniforms; stage 1 uses: uBuffer", rows["aaaa"][11]);
        Assert.Equal(["bbbb", "game/vs", "fragment", "1", "unsupported"], rows["bbbb"][..5]);
        Assert.Equal("unsupported: 0x123", rows["bbbb"][9]);
        var summary = File.ReadAllText(Path.Combine(_folder, "out/summary.txt"));
        // There are three manifest rows but only two distinct blocks.
        Assert.Contains("blocks 2 (stages using them: 3)", summary);
        Assert.Contains("  game/vs                       2: 1 / 0 / 0 / 0 / 0\n", summary);
        Assert.Contains("unsupported instruction forms (blocks)\n       1  0x123\n", summary);
        Assert.Contains("done: 2 blocks", File.ReadAllText(Path.Combine(_folder, "out/harness_progress.txt")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BatchOverUniqueCorpora(bool packs)
    {
        var corpus = Path.Combine(_folder, "corpus");
        // Stage code 5 is compute, so Nvn2 writes no header and starts the instructions at 0.
        var (code, ctrl) = Nvn2(5, Texture(false, 1, 5), Exit);
        BitConverter.GetBytes(8).CopyTo(ctrl, 0x58);
        var glslc = Glslc(("uBuffer", 79, 5, 3));
        // The columns follow the unique.tsv header: hash, stage, first control, occurrences and
        // GLSLC name. The pack case adds three refs.
        var row = "cccc\tcompute\tk1\t4\tg1";
        if (packs)
        {
            // Each blob sits after three bytes of another in its shard.
            foreach (var (kind, blob) in new[] { ("code", code), ("ctrl", ctrl), ("glslc", glslc) })
            {
                Directory.CreateDirectory(Path.Combine(corpus, "pack"));
                File.WriteAllBytes(Path.Combine(corpus, "pack", "s0." + kind), [1, 2, 3, .. blob]);
                // The refs are appended in code, control, GLSLC order to match the code_ref,
                // ctrl_ref and glslc_ref columns. Each ref gives shard s0, offset 3 past the
                // filler bytes, and the blob's length.
                row += $"\ts0:3:{blob.Length}";
            }
        }
        else
        {
            // Without packs, blobs are looked up by name: the code by its hash, the control by
            // first_ctrl, and the GLSLC blob by first_glslc.
            foreach (var (path, blob) in new[] { ("code/cccc.bin", code), ("ctrl/k1.bin", ctrl), ("glslc/g1.bin", glslc) })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(corpus, path))!);
                File.WriteAllBytes(Path.Combine(corpus, path), blob);
            }
        }
        File.WriteAllText(Path.Combine(corpus, "unique.tsv"), "code_sha1_16\tstage\tfirst_ctrl\toccurrences\tfirst_glslc\tcode_ref\tctrl_ref\tglslc_ref\n" + row + "\n");

        Assert.Equal(0, Harness(_folder, "", "--batch", "corpus", "--out", "out").Code);

        var result = Results("out")["cccc"];
        // The stage column from unique.tsv stands in the group column, and occurrences 4 is
        // carried into the uses column.
        Assert.Equal(["cccc", "compute", "compute", "4", "ok"], result[..5]);
        Assert.Equal("texTexture2D[c2:5]=s2b0", result[7]);
        // The GLSLC entry was written with stage code 5, matching this compute block.
        Assert.Equal("1 uniforms; stage 5 uses: uBuffer kind 1 type 79 binding 3", result[11]);
        Assert.Equal(0, Validate(Path.Combine(_folder, "out/cccc.spv")));
        Assert.Contains("ok                 1        4   (compute 1)\n", File.ReadAllText(Path.Combine(_folder, "out/summary.txt")));
    }

    [Fact]
    public void ServeRunsABatchForEachFolderUntilQuit()
    {
        Write(Path.Combine(_folder, "one/g"), "a", Nvn2(0, Exit));
        Write(Path.Combine(_folder, "two/g"), "b", Nvn2(2, Exit));
        File.WriteAllText(Path.Combine(_folder, "one/g/manifest.tsv"), "header\n0\t1\t2\t3\t4\t5\t6\t7\t8\t9\taaaa\ta.code\ta.ctrl\n");
        File.WriteAllText(Path.Combine(_folder, "two/g/manifest.tsv"), "header\n0\t1\t2\t3\t4\t5\t6\t7\t8\t9\tbbbb\tb.code\tb.ctrl\n");

        // The blank line is skipped and quit ends the session, so "missing" is never read and
        // exactly two chunks finish.
        var (code, output, _) = Harness(_folder, "one\n\ntwo\nquit\nmissing\n", "--serve", "--out", "out");

        Assert.Equal(0, code);
        Assert.Equal(2, output.Split('\n').Count(line => line == "chunk done"));
        // Each chunk writes its own results into --out.
        Assert.Equal(["bbbb", "g", "geometry", "1", "ok"], Results("out")["bbbb"][..5]);

        (code, output, _) = Harness(_folder, "missing\none\n", "--serve", "--out", "out");
        // A folder that does not exist fails the chunk, gives exit code 3, and stops the session
        // before "one" is read.
        Assert.Equal(3, code);
        Assert.EndsWith("chunk failed\n", output);
        Assert.Contains("the shader corpus folder does not exist: missing", File.ReadAllText(Path.Combine(_folder, "out/harness_error.txt")));
    }

    [Fact]
    public void HelpAndUnknownArguments()
    {
        var (code, output, _) = Harness(_folder, "", "--help");
        Assert.Equal(0, code);
        Assert.StartsWith("usage: spirv_harness <code.bin> <ctrl.bin>", output);

        (code, _, var error) = Harness(_folder, "", "--bogus", "--out", "out");
        // An unknown argument exits 2 and prints the usage to stderr. --out is still honoured, so
        // the error file is written and starts with the arguments echoed back.
        Assert.Equal(2, code);
        Assert.Contains("usage: spirv_harness", error);
        Assert.StartsWith("arguments: --bogus --out out\nusage: spirv_harness", File.ReadAllText(Path.Combine(_folder, "out/harness_error.txt")));
    }

    // The rows of results.tsv by hash, after its header.
    private Dictionary<string, string[]> Results(string output) =>
        File.ReadLines(Path.Combine(_folder, output, "results.tsv")).Skip(1).Select(line => line.Split('\t')).ToDictionary(f => f[0]);
}
