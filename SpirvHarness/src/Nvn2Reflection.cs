using System.Text;
using Ryujinx.Graphics.Shader;

namespace SpirvHarness;

/// <summary>
/// The uniforms that a GLSLC output blob reflects, read to tell which texture handles of an NVN2
/// stage are buffer samplers. Layout: a header with the section count at +0x4C, 0x90-byte section
/// headers from +0x90, and in each reflection section (type 3) the uniform table and string pool.
/// </summary>
internal sealed class Nvn2Reflection
{
    private const uint Magic = 0x19866891;
    private const int ReflectionSection = 3;
    private const int UniformSize = 164;
    private const int SamplerKind = 1;

    // NVN keeps bound texture handles in constant bank 2, eight bytes a binding.
    private const int HandleBank = 2;
    private const int HandleStride = 8;

    // Assumed: where the combined-sampler handles start in bank 2 is not established (the
    // separate-texture handles start at byte 0x168), so they are taken to start at byte 0.
    private const int CombinedSamplerHandles = 0;

    // samplerBuffer, isamplerBuffer and usamplerBuffer.
    private static readonly int[] BufferSamplerTypes = [79, 90, 100];

    private sealed record Uniform(string Name, int Type, uint StageMask, int[] Bindings, int Kind);

    private readonly List<Uniform> _uniforms = [];

    public static Nvn2Reflection Read(string blob)
    {
        var data = Blobs.Read(blob);
        int At(long offset) => offset >= 0 && offset <= data.Length - 4
            ? BitConverter.ToInt32(data, (int)offset)
            : throw new InvalidDataException("The GLSLC output is damaged.");
        if ((uint)At(0) != Magic)
            throw new InvalidDataException("The file is not GLSLC output.");

        var reflection = new Nvn2Reflection();
        var sections = At(0x4C);
        for (var i = 0; i < sections; i++)
        {
            var section = 0x90 + i * 0x90L;
            if (At(section + 8) != ReflectionSection)
                continue;
            // The reflection header follows the common part of the section header: (count, offset)
            // pairs, the uniforms second, then the string pool's size and offset. Its offsets
            // count from the section's data.
            var start = (long)At(section + 4);
            var header = section + 0x2C;
            var uniforms = start + At(header + 12);
            var pool = start + At(header + 60);
            var count = At(header + 8);
            for (var u = 0; u < count; u++)
            {
                var entry = uniforms + u * UniformSize;
                // Read for its bounds check: the whole entry must lie inside the blob.
                At(entry + UniformSize - 4);
                var name = pool + At(entry);
                // The name's length counts its NUL.
                var length = At(entry + 4) - 1;
                if (name < 0 || length < 0 || name + length > data.Length)
                    throw new InvalidDataException("The GLSLC output is damaged.");
                reflection._uniforms.Add(new(Encoding.UTF8.GetString(data, (int)name, length), At(entry + 40),
                    (uint)At(entry + 68), [.. Enumerable.Range(0, 6).Select(s => At(entry + 72 + s * 4))], At(entry + 96)));
            }
        }
        return reflection;
    }

    // Stage codes number the stage mask and the bindings alike, as the NVN2 control block does.
    private IEnumerable<Uniform> Used(int stageCode) => _uniforms.Where(u => (u.StageMask >> stageCode & 1) != 0);

    /// <summary>
    /// The uniforms other than plain values that the stage uses, on one line for results.tsv.
    /// </summary>
    public string Describe(int stageCode) =>
        ($"{_uniforms.Count} uniforms; stage {stageCode} uses: " + string.Join(", ", Used(stageCode).Where(u => u.Kind != 0)
            .Select(u => $"{u.Name} kind {u.Kind} type {u.Type} binding {u.Bindings[stageCode]}"))).ReplaceLineEndings(" ").Replace('\t', ' ');

    /// <summary>
    /// The (constant buffer slot, handle) pairs of the stage's buffer samplers, each given for bank
    /// 2 and for slot -1. The control block is not needed: the bank and its layout are fixed.
    /// </summary>
    public IEnumerable<(int, int)> BufferTextureHandles(int stageCode, byte[] ctrl)
    {
        foreach (var u in Used(stageCode).Where(u => u.Kind == SamplerKind && BufferSamplerTypes.Contains(u.Type) && u.Bindings[stageCode] >= 0))
        {
            var handle = (CombinedSamplerHandles + u.Bindings[stageCode] * HandleStride) / 4;
            yield return (HandleBank, handle);
            yield return (-1, handle);
        }
    }

    /// <summary>
    /// A message for each bank 2 texture that the translation and GLSLC see differently.
    /// </summary>
    public IEnumerable<string> Check(int stageCode, ShaderProgramInfo info)
    {
        var buffers = BufferTextureHandles(stageCode, null).ToHashSet();
        foreach (var t in info.Textures.Where(t => t.CbufSlot == HandleBank || t.CbufSlot == -1))
        {
            var translated = t.Type == SamplerType.TextureBuffer;
            if (buffers.Contains((t.CbufSlot, t.HandleIndex)) != translated)
                yield return $"glslc: texture c{t.CbufSlot}:{t.HandleIndex} is {(translated ? "not " : "")}a buffer sampler, translated as {t.Type}";
        }
    }
}
