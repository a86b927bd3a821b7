using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Ryujinx.Graphics.Shader;
using Ryujinx.Graphics.Shader.CodeGen;

namespace SpirvHarness;

/// <summary>
/// An IGpuAccessor backed entirely by trace data: no GPU, no live state. Code and the stage's
/// constant buffer come from the capture, and descriptor bindings are assigned with a fixed
/// per-stage scheme.
/// </summary>
internal sealed class StaticGpuAccessor : IGpuAccessor, ILogger
{
    // Descriptor sets and the number of bindings each stage owns within them.
    public const int UniformSet = 0;
    public const int StorageSet = 1;
    public const int TextureSet = 2;
    public const int ImageSet = 3;
    public const int MaxUniformBuffersPerStage = 18;
    public const int MaxStorageBuffersPerStage = 16;
    public const int MaxTexturesPerStage = 64;
    public const int MaxImagesPerStage = 16;

    private const int ShaderStages = 5;
    private const int ReservedUniformBuffers = 1;

    private readonly byte[] _code;
    private readonly int _constOff, _constSize, _stageSlot;
    private readonly int _localX, _localY, _localZ, _sharedSize;
    private int _staticTextures, _staticImages, _arrayTextures, _arrayImages;

    // Tessellation layout of an evaluation stage, read from the NVN2 control block.
    private readonly TessPatchType _tessPatchType = TessPatchType.Triangles;
    private readonly TessSpacing _tessSpacing;
    private readonly bool _tessCw;

    public readonly List<string> Messages = new();

    public StaticGpuAccessor(byte[] code, int constOff, int constSize, ShaderStage stage, byte[] ctrl)
    {
        // Tail padding: the translator may read past the end of the final block. Round up to an
        // 8-byte word while at it.
        _code = new byte[(code.Length + 4096 + 7) & ~7];
        code.CopyTo(_code, 0);
        _constOff = constOff;
        _constSize = constSize;
        // The slot picks the stage's block of bindings in every set. Vertex, compute and any other
        // stage share slot 0.
        _stageSlot = stage switch
        {
            ShaderStage.Fragment => 1,
            ShaderStage.Geometry => 2,
            ShaderStage.TessellationControl => 3,
            ShaderStage.TessellationEvaluation => 4,
            _ => 0,
        };
        _localX = _localY = _localZ = 1;
        _sharedSize = 0;
        // NVN2 control blocks carry the compute local size at +0x58..+0x60 and the shared memory
        // size at +0x50; only compute stages read them.
        if (Program.IsNvn2(ctrl))
        {
            // Compute and tessellation fields are read only for their own stage, so other stages
            // keep local size 1 and shared size 0.
            if (stage == ShaderStage.Compute)
            {
                // A local size of zero or less is clamped to 1.
                _localX = Math.Max(1, BinaryPrimitives.ReadInt32LittleEndian(ctrl.AsSpan(88)));
                _localY = Math.Max(1, BinaryPrimitives.ReadInt32LittleEndian(ctrl.AsSpan(92)));
                _localZ = Math.Max(1, BinaryPrimitives.ReadInt32LittleEndian(ctrl.AsSpan(96)));
                _sharedSize = BinaryPrimitives.ReadInt32LittleEndian(ctrl.AsSpan(80));
            }
            if (stage == ShaderStage.TessellationEvaluation)
            {
                // Primitive mode, spacing and winding, stored as GL enumerants.
                (_tessPatchType, _tessSpacing, _tessCw) = TessFromNvn2Control(ctrl, Messages);
            }
        }
        else if (ctrl != null && ctrl.Length >= 0x754)
        {
            // In the other control layout, the local size sits at 0x748..0x750 and needs 0x754
            // bytes.
            _localX = Math.Max(1, BinaryPrimitives.ReadInt32LittleEndian(ctrl.AsSpan(0x748)));
            _localY = Math.Max(1, BinaryPrimitives.ReadInt32LittleEndian(ctrl.AsSpan(0x74c)));
            _localZ = Math.Max(1, BinaryPrimitives.ReadInt32LittleEndian(ctrl.AsSpan(0x750)));
        }
        // Shared size at 0x754 needs four more bytes, so it is checked apart from the local size.
        if (!Program.IsNvn2(ctrl) && ctrl != null && ctrl.Length >= 0x758)
            _sharedSize = BinaryPrimitives.ReadInt32LittleEndian(ctrl.AsSpan(0x754));
    }

    // The evaluation's declared layout: primitive mode at +0x58, spacing at +0x5c and winding at
    // +0x64, all as GL enumerants. Unknown values fall back to triangles with equal spacing.
    private static (TessPatchType, TessSpacing, bool) TessFromNvn2Control(byte[] ctrl, List<string> messages)
    {
        uint mode = BinaryPrimitives.ReadUInt32LittleEndian(ctrl.AsSpan(0x58));
        uint spacing = BinaryPrimitives.ReadUInt32LittleEndian(ctrl.AsSpan(0x5c));
        uint ccw = BinaryPrimitives.ReadUInt32LittleEndian(ctrl.AsSpan(0x64));

        TessPatchType patchType = mode switch
        {
            0x07 => TessPatchType.Quads,       // GL_QUADS
            0x8e7a => TessPatchType.Isolines,  // GL_ISOLINES
            _ => TessPatchType.Triangles,      // GL_TRIANGLES (0x0004)
        };
        TessSpacing tessSpacing = spacing switch
        {
            0x8e7b => TessSpacing.FractionalOddSpacing,    // GL_FRACTIONAL_ODD
            0x8e7c => TessSpacing.FractionalEventSpacing,  // GL_FRACTIONAL_EVEN
            _ => TessSpacing.EqualSpacing,                 // GL_EQUAL (0x0202)
        };

        // The mode check is parenthesised but the spacing and winding alternatives are not; the
        // line passes only when every field holds one of its listed enumerants.
        bool known = (mode is 0x04 or 0x07 or 0x8e7a) && spacing is 0x0202 or 0x8e7b or 0x8e7c && ccw is 0x900 or 0x901;
        if (!known)
            lock (messages) messages.Add($"tessellation layout not recognised: control +0x58 0x{mode:x} +0x5c 0x{spacing:x} +0x64 0x{ccw:x}");

        // Only 0x900 selects clockwise; 0x901 and any unrecognised value give counter-clockwise.
        return (patchType, tessSpacing, ccw == 0x900);
    }

    /// <summary>
    /// Locked because messages may be added from more than one thread.
    /// </summary>
    public void Log(string message) { lock (Messages) Messages.Add(message); }

    // The span runs to the end of the padded code; the tail padding covers the minimum size.
    public ReadOnlySpan<ulong> GetCode(ulong address, int minimumSize) =>
        MemoryMarshal.Cast<byte, ulong>(_code.AsSpan((int)address, _code.Length - (int)address));

    public uint ConstantBuffer1Read(int offset) =>
        offset >= 0 && offset + 4 <= _constSize ? BinaryPrimitives.ReadUInt32LittleEndian(_code.AsSpan(_constOff + offset)) : 0;

    public SetBindingPair CreateConstantBufferBinding(int index) =>
        new(UniformSet, _stageSlot * MaxUniformBuffersPerStage + ReservedUniformBuffers + index);
    public SetBindingPair CreateStorageBufferBinding(int index) =>
        new(StorageSet, _stageSlot * MaxStorageBuffersPerStage + index);

    public SetBindingPair CreateTextureBinding(int count, bool isBuffer)
    {
        // Single textures take stage-relative slots, buffer textures in the upper half of the
        // stage's range; arrays go past every stage's single slots.
        int index = count == 1
            ? _stageSlot * MaxTexturesPerStage * 2 + _staticTextures++ + (isBuffer ? MaxTexturesPerStage : 0)
            : ArraySlot + _arrayTextures++;
        return new(TextureSet, index);
    }

    public SetBindingPair CreateImageBinding(int count, bool isBuffer)
    {
        int index = count == 1
            ? _stageSlot * MaxImagesPerStage * 2 + _staticImages++ + (isBuffer ? MaxImagesPerStage : 0)
            : ImageArraySlot + _arrayImages++;
        return new(ImageSet, index);
    }

    /// <summary>
    /// Every single-texture slot lies below 5 * 128 = 640, so array bindings begin there and are
    /// numbered per accessor, not per stage.
    /// </summary>
    private const int ArraySlot = ShaderStages * MaxTexturesPerStage * 2;  // 640: past every stage's single slots
    /// <summary>
    /// Every single-image slot lies below 5 * 32 = 160.
    /// </summary>
    private const int ImageArraySlot = ShaderStages * MaxImagesPerStage * 2;  // 160: past every stage's single slots

    // Queries answered with a guess rather than from the capture.
    public readonly SortedSet<string> DrawTimeQueries = new();

    public SamplerType QuerySamplerType(int handle, int cbufSlot = -1)
    {
        DrawTimeQueries.Add("samplerType");
        // Only handles recorded beforehand in BufferTextures, keyed by (cbufSlot, handle), are
        // treated as buffers. All others are taken as 2D.
        return BufferTextures.Contains((cbufSlot, handle)) ? SamplerType.TextureBuffer : SamplerType.Texture2D;
    }

    public readonly HashSet<(int, int)> BufferTextures = new();

    public bool QueryTextureCoordNormalized(int handle, int cbufSlot = -1) { DrawTimeQueries.Add("coordNormalized"); return true; }
    public TextureFormat QueryTextureFormat(int handle, int cbufSlot = -1) { DrawTimeQueries.Add("textureFormat"); return TextureFormat.R8G8B8A8Unorm; }
    public bool QueryHasUnalignedStorageBuffer() { DrawTimeQueries.Add("unalignedStorage"); return false; }
    public bool QueryHasConstantBufferDrawParameters() { DrawTimeQueries.Add("drawParameters"); return false; }
    public int QueryComputeLocalSizeX() => _localX;
    public int QueryComputeLocalSizeY() => _localY;
    public int QueryComputeLocalSizeZ() => _localZ;
    public int QueryComputeSharedMemorySize() => _sharedSize;
    /// <summary>
    /// Guessed answers are recorded by name so the output can show which results depend on
    /// draw-time state.
    /// </summary>
    public int QuerySamplerArrayLengthFromPool() { DrawTimeQueries.Add("poolSize"); return 4096; }
    public int QueryTextureArrayLengthFromPool() { DrawTimeQueries.Add("poolSize"); return 4096; }
    public int QueryTextureArrayLengthFromBuffer(int slot) { DrawTimeQueries.Add("cbufSize"); return 32; }

    public GpuGraphicsState QueryGraphicsState()
    {
        var zero32 = new Ryujinx.Common.Memory.Array32<AttributeType>();
        var zero8 = new Ryujinx.Common.Memory.Array8<AttributeType>();
        // The tessellation fields come from the control block. Every other field is fixed, with no
        // vertex attribute types and an always-passing alpha test.
        return new GpuGraphicsState(false, InputTopology.Triangles, _tessCw, _tessPatchType, _tessSpacing, false, false, false, false, false, 1f, AlphaTestOp.Always, 0f, ref zero32, false, ref zero8, false, false, true, false);
    }

    public bool QueryHostReducedPrecision() => !DesktopHost;
    public bool QueryHostSupportsGeometryShader() => DesktopHost;
    public bool QueryHostSupportsGeometryShaderPassthrough() => false;
    public bool QueryHostSupportsTransformFeedback() => false;
    public bool QueryHostSupportsShaderFloat64() => DesktopHost;
    public bool QueryHostSupportsShaderBallot() => false;
    public bool QueryHostSupportsViewportMask() => false;
    public bool QueryHostSupportsNonConstantTextureOffset() => false;
    public bool QueryHostSupportsTextureShadowLod() => false;
    public bool QueryHostSupportsFragmentShaderInterlock() => false;
    public bool QueryHostSupportsShaderNonUniformIndexing() => true;
    public int QueryHostSubgroupSize() => 32;

    /// <summary>Whether the translation targets a desktop host, which enables geometry shaders and
    /// float64 and turns off reduced precision.</summary>
    public static bool DesktopHost = true;
}
