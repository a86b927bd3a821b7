// Stand-in for the code generators of Ryujinx.Graphics.Shader: writes an empty main for the stage,
// with the execution modes that Vulkan requires of that stage, as SPIR-V or as GLSL.
using System.Runtime.InteropServices;

namespace Ryujinx.Graphics.Shader.CodeGen;

public static class ModuleWriter
{
    // Result ids: void type, function type, label and the main function.
    private const uint Void = 1, Function = 2, Label = 3, Main = 4;

    public static byte[] Spirv(ShaderStage stage, IGpuAccessor gpu)
    {
        // Header: magic, version 1.0, generator, id bound, schema.
        List<uint> words = [0x07230203, 0x00010000, 0, Main + 1, 0];
        void Op(uint opcode, params uint[] operands)
        {
            words.Add((uint)(operands.Length + 1) << 16 | opcode);
            words.AddRange(operands);
        }

        Op(17, 1);  // OpCapability Shader
        if (stage == ShaderStage.Geometry)
            Op(17, 2);  // OpCapability Geometry
        if (stage is ShaderStage.TessellationControl or ShaderStage.TessellationEvaluation)
            Op(17, 3);  // OpCapability Tessellation
        Op(14, 0, 1);  // OpMemoryModel Logical GLSL450
        // OpEntryPoint: the execution model, which ShaderStage numbers alike, then "main".
        Op(15, (uint)stage, Main, 0x6E69616D, 0);
        foreach (var mode in Modes(stage, gpu))
            Op(16, [Main, .. mode]);  // OpExecutionMode
        Op(19, Void);  // OpTypeVoid
        Op(33, Function, Void);  // OpTypeFunction
        Op(54, Void, Main, 0, Function);  // OpFunction
        Op(248, Label);  // OpLabel
        Op(253);  // OpReturn
        Op(56);  // OpFunctionEnd
        return MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(words)).ToArray();
    }

    public static string Glsl(ShaderStage stage, IGpuAccessor gpu)
    {
        var layout = stage switch
        {
            ShaderStage.TessellationControl => "layout (vertices = 3) out;\n",
            ShaderStage.TessellationEvaluation =>
                $"layout ({string.Join(", ", TessLayout(gpu.QueryGraphicsState()).Select(m => m.Glsl))}) in;\n",
            ShaderStage.Geometry => "layout (triangles) in;\nlayout (points, max_vertices = 1) out;\n",
            ShaderStage.Compute => $"layout (local_size_x = {gpu.QueryComputeLocalSizeX()}, local_size_y = " +
                $"{gpu.QueryComputeLocalSizeY()}, local_size_z = {gpu.QueryComputeLocalSizeZ()}) in;\n",
            _ => "",
        };
        return "#version 450\n" + layout + "\nvoid main()\n{\n}\n";
    }

    // SPIR-V execution modes with their operands. A tessellation control stage declares its patch
    // size, three vertices; a geometry stage takes triangles and emits at most one point.
    private static uint[][] Modes(ShaderStage stage, IGpuAccessor gpu)
    {
        switch (stage)
        {
            case ShaderStage.TessellationControl:
                return [[26, 3]];  // OutputVertices 3
            case ShaderStage.TessellationEvaluation:
                return [.. TessLayout(gpu.QueryGraphicsState()).Select(m => new[] { m.Mode })];
            case ShaderStage.Geometry:
                return [[22], [27], [26, 1]];  // Triangles, OutputPoints, OutputVertices 1
            case ShaderStage.Fragment:
                return [[7]];  // OriginUpperLeft
            case ShaderStage.Compute:
                return [[17, (uint)gpu.QueryComputeLocalSizeX(), (uint)gpu.QueryComputeLocalSizeY(), (uint)gpu.QueryComputeLocalSizeZ()]];
            default:
                return [];
        }
    }

    // The evaluation stage's primitive, spacing and winding, as SPIR-V modes and GLSL qualifiers.
    private static (uint Mode, string Glsl)[] TessLayout(GpuGraphicsState state) =>
    [
        state.TessPatchType switch
        {
            TessPatchType.Quads => (24u, "quads"),
            TessPatchType.Isolines => (25u, "isolines"),
            _ => (22u, "triangles"),
        },
        state.TessSpacing switch
        {
            TessSpacing.FractionalEventSpacing => (2u, "fractional_even_spacing"),
            TessSpacing.FractionalOddSpacing => (3u, "fractional_odd_spacing"),
            _ => (1u, "equal_spacing"),
        },
        state.TessCw ? (4u, "cw") : (5u, "ccw"),
    ];
}
