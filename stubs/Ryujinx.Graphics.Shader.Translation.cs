// Stand-in for the translation front ends of Ryujinx.Graphics.Shader, the Maxwell Translator and
// the Ampere AmpereTranslator: only what SpirvHarness uses. No instruction is translated;
// Translate gives a minimal module for the stage.
using Nx.Shaders.Ampere;
using Ryujinx.Graphics.Shader.CodeGen;

namespace Ryujinx.Graphics.Shader.Translation;

public enum TargetLanguage { Glsl, Spirv }

public enum TargetApi { Vulkan }

[Flags]
public enum TranslationFlags { Compute = 1, DebugMode = 2 }

public sealed record TranslationOptions(TargetLanguage TargetLanguage, TargetApi TargetApi, TranslationFlags Flags);

public static class Translator
{
    /// <summary>
    /// The shader program header of a graphics stage starts at the address.
    /// </summary>
    public static TranslatorContext CreateContext(ulong address, IGpuAccessor gpuAccessor, TranslationOptions options) =>
        new(address, gpuAccessor, options, []);
}

/// <summary>
/// The outcome of an Ampere translation: the distinct instruction forms it could not translate.
/// </summary>
public sealed class AmpereProgram
{
    public List<string> Unsupported { get; } = [];
}

public static class AmpereTranslator
{
    /// <summary>
    /// The code of an Ampere graphics stage starts with its program header at address 0.
    /// </summary>
    public static TranslatorContext CreateContext(IGpuAccessor gpuAccessor, TranslationOptions options,
        IReadOnlyList<SassInst> decoded, ref AmpereProgram program)
    {
        program = new AmpereProgram();
        var textures = new List<TextureDescriptor>();
        foreach (var inst in decoded)
        {
            if (inst.Opcode is "TEX" or "TLD")
            {
                // The decoder gives the bank and then the handle as constant bank operands.
                var reference = inst.Operands.Where(o => o.Kind == OperandKind.ConstBank).Select(o => (int)o.ImmBits).ToList();
                int bank = reference[0], handle = reference[1];
                // One descriptor per texture, however many instructions sample it.
                if (textures.Any(t => t.CbufSlot == bank && t.HandleIndex == handle))
                    continue;
                var type = gpuAccessor.QuerySamplerType(handle, bank);
                var (set, binding) = gpuAccessor.CreateTextureBinding(1, type is SamplerType.TextureBuffer);
                textures.Add(new(set, binding, type, bank, handle, 1));
            }
            else if (inst.Opcode is not ("EXIT" or "NOP" or "BRA"))
            {
                var form = string.Join('.', [inst.Opcode, .. inst.Mods]);
                if (!program.Unsupported.Contains(form))
                    program.Unsupported.Add(form);
            }
        }
        return new(0, gpuAccessor, options, textures);
    }
}

public sealed class TranslatorContext
{
    private readonly ulong _address;
    private readonly IGpuAccessor _gpuAccessor;
    private readonly TranslationOptions _options;
    private readonly IReadOnlyList<TextureDescriptor> _textures;

    internal TranslatorContext(ulong address, IGpuAccessor gpuAccessor, TranslationOptions options, IReadOnlyList<TextureDescriptor> textures)
    {
        _address = address;
        _gpuAccessor = gpuAccessor;
        _options = options;
        _textures = textures;
    }

    /// <summary>
    /// The stand-in has no use for the option.
    /// </summary>
    public ShaderProgram Translate(bool option)
    {
        // Bits 10 to 13 of the header's first word give a graphics stage; unknown values are
        // taken as vertex.
        var stage = _options.Flags.HasFlag(TranslationFlags.Compute) ? ShaderStage.Compute
            : ((uint)_gpuAccessor.GetCode(_address, 8)[0] >> 10 & 0xF) switch
            {
                2 => ShaderStage.TessellationControl,
                3 => ShaderStage.TessellationEvaluation,
                4 => ShaderStage.Geometry,
                5 => ShaderStage.Fragment,
                _ => ShaderStage.Vertex,
            };
        var info = new ShaderProgramInfo([], [], _textures, []);
        return _options.TargetLanguage == TargetLanguage.Glsl
            ? new(info, ModuleWriter.Glsl(stage, _gpuAccessor), null)
            : new(info, null, ModuleWriter.Spirv(stage, _gpuAccessor));
    }
}
