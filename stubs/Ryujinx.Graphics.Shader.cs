// Stand-in for Ryujinx.Graphics.Shader, the shader translator: only the types and members that
// SpirvHarness uses. It translates no instructions; see Translation and CodeGen.
using Ryujinx.Common.Memory;

namespace Ryujinx.Graphics.Shader;

public enum ShaderStage { Vertex, TessellationControl, TessellationEvaluation, Geometry, Fragment, Compute }

public enum TessPatchType { Triangles, Quads, Isolines }

public enum TessSpacing { EqualSpacing, FractionalEventSpacing, FractionalOddSpacing }

public enum SamplerType { Texture2D, TextureBuffer }

public enum TextureFormat { R8G8B8A8Unorm }

public enum AttributeType { }

public enum InputTopology { Triangles }

public enum AlphaTestOp { Always }

public readonly record struct SetBindingPair(int Set, int Binding);

/// <summary>
/// Only the tessellation layout is kept; the other fields are taken for the caller's sake and the
/// stand-in has no use for them.
/// </summary>
public readonly struct GpuGraphicsState
{
    public readonly bool TessCw;
    public readonly TessPatchType TessPatchType;
    public readonly TessSpacing TessSpacing;

    public GpuGraphicsState(
        bool option0, InputTopology topology, bool tessCw, TessPatchType tessPatchType, TessSpacing tessSpacing,
        bool option5, bool option6, bool option7, bool option8, bool option9, float value10, AlphaTestOp alphaTest,
        float alphaTestReference, ref Array32<AttributeType> attributeTypes, bool option14,
        ref Array8<AttributeType> outputTypes, bool option16, bool option17, bool option18, bool option19)
    {
        TessCw = tessCw;
        TessPatchType = tessPatchType;
        TessSpacing = tessSpacing;
    }
}

/// <summary>
/// What the translator asks of the GPU state: the members the stand-in calls.
/// </summary>
public interface IGpuAccessor
{
    ReadOnlySpan<ulong> GetCode(ulong address, int minimumSize);
    int QueryComputeLocalSizeX();
    int QueryComputeLocalSizeY();
    int QueryComputeLocalSizeZ();
    GpuGraphicsState QueryGraphicsState();
    SamplerType QuerySamplerType(int handle, int cbufSlot = -1);
    SetBindingPair CreateTextureBinding(int count, bool isBuffer);
}

/// <summary>
/// The translator's message sink; the stand-in translates nothing and so has nothing to log.
/// </summary>
public interface ILogger { }

public sealed record BufferDescriptor(int Set, int Binding, int Slot, int SbCbSlot, int SbCbOffset);

public sealed record TextureDescriptor(int Set, int Binding, SamplerType Type, int CbufSlot, int HandleIndex, int ArrayLength);

public sealed record ShaderProgramInfo(
    IReadOnlyList<BufferDescriptor> CBuffers, IReadOnlyList<BufferDescriptor> SBuffers,
    IReadOnlyList<TextureDescriptor> Textures, IReadOnlyList<TextureDescriptor> Images);

/// <summary>
/// A translated program: GLSL text in Code or a SPIR-V module in BinaryCode.
/// </summary>
public sealed record ShaderProgram(ShaderProgramInfo Info, string Code, byte[] BinaryCode);
