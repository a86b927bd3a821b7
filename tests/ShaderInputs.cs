using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;

namespace PokoHex.Tests;

/// <summary>
/// Writes spirv_harness inputs (Maxwell and NVN2 code/control pairs, GLSLC output) and runs the
/// built spirv_harness on them.
/// </summary>
internal static class ShaderInputs
{
    public static readonly (ulong, ulong) Exit = (0x94d, 0);
    // TLD's level-of-detail mode, bits 87-89: 1 LZ, 3 LL.
    public const ulong Lz = 1UL << 23, Ll = 3UL << 23;

    /// <summary>
    /// A TEX or TLD with a constant bank texture reference: dimension (0 is 1D, 1 is 2D), bank and
    /// handle; TLD's modifiers go in the high word.
    /// </summary>
    public static (ulong, ulong) Texture(bool tld, int dimension, int handle, ulong high = 0) =>
        ((tld ? 0xb66UL : 0xb60UL) | (ulong)handle << 40 | 2UL << 54 | (ulong)dimension << 61, high);

    /// <summary>
    /// An NVN2 control block for the stage code, and code: a program header giving the stage
    /// (graphics stages only), the instructions from 0x80, and zero padding.
    /// </summary>
    public static (byte[] Code, byte[] Ctrl) Nvn2(int stageCode, params (ulong Low, ulong High)[] instructions)
    {
        var ctrl = new byte[0xD8];
        BinaryPrimitives.WriteUInt32LittleEndian(ctrl, 0x98761234);
        ctrl[4] = 201;
        var start = stageCode == 5 ? 0 : 0x80;
        var code = new byte[start + instructions.Length * 16 + 64];
        if (start > 0)
            BinaryPrimitives.WriteInt32LittleEndian(code, new[] { 1, 5, 4, 2, 3 }[stageCode] << 10);
        for (var i = 0; i < instructions.Length; i++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(code.AsSpan(start + i * 16), instructions[i].Low);
            BinaryPrimitives.WriteUInt64LittleEndian(code.AsSpan(start + i * 16 + 8), instructions[i].High);
        }
        BinaryPrimitives.WriteInt32LittleEndian(ctrl.AsSpan(0x38), code.Length);
        ctrl[0x56] = (byte)stageCode;
        return (code, ctrl);
    }

    /// <summary>
    /// A Maxwell pair: the program header at 0 gives the graphics stage; a compute pair instead has
    /// stage word 5 at 0x714 of the control block and its local size at 0x748.
    /// </summary>
    public static (byte[] Code, byte[] Ctrl) Maxwell(int stage, int localX = 0)
    {
        var ctrl = new byte[0x758];
        var code = new byte[0x80];
        BinaryPrimitives.WriteInt32LittleEndian(code, stage << 10);
        if (localX > 0)
        {
            ctrl[0x714] = 5;
            BinaryPrimitives.WriteInt32LittleEndian(ctrl.AsSpan(0x748), localX);
        }
        return (code, ctrl);
    }

    /// <summary>
    /// GLSLC output with one reflection section: combined samplers of the given GLSL type, each
    /// used by one stage at one binding.
    /// </summary>
    public static byte[] Glslc(params (string Name, int Type, int StageCode, int Binding)[] samplers)
    {
        var blob = new byte[0x90 * 2 + samplers.Length * 164];
        BinaryPrimitives.WriteUInt32LittleEndian(blob, 0x19866891);
        blob[0x4C] = 1;
        BinaryPrimitives.WriteInt32LittleEndian(blob.AsSpan(0x90 + 4), 0x90 * 2);  // data offset
        blob[0x90 + 8] = 3;
        var pool = new List<byte>();
        for (var i = 0; i < samplers.Length; i++)
        {
            var (name, type, stage, binding) = samplers[i];
            var entry = blob.AsSpan(0x90 * 2 + i * 164);
            BinaryPrimitives.WriteInt32LittleEndian(entry, pool.Count);
            BinaryPrimitives.WriteInt32LittleEndian(entry[4..], name.Length + 1);
            BinaryPrimitives.WriteInt32LittleEndian(entry[40..], type);
            entry[68] = (byte)(1 << stage);
            entry[72..96].Fill(0xFF);
            BinaryPrimitives.WriteInt32LittleEndian(entry[(72 + stage * 4)..], binding);
            entry[96] = 1;
            pool.AddRange([.. Encoding.UTF8.GetBytes(name), 0]);
        }
        // Uniforms (pair 1) at the start of the data, then the string pool's size and offset.
        blob[0x90 + 0x2C + 8] = (byte)samplers.Length;
        BinaryPrimitives.WriteInt32LittleEndian(blob.AsSpan(0x90 + 0x2C + 60), samplers.Length * 164);
        return [.. blob, .. pool];
    }

    public static void Write(string folder, string name, (byte[] Code, byte[] Ctrl) pair)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, name + ".code"), pair.Code);
        File.WriteAllBytes(Path.Combine(folder, name + ".ctrl"), pair.Ctrl);
    }

    /// <summary>
    /// Runs the built spirv_harness in the folder with the input on stdin.
    /// </summary>
    public static (int Code, string Output, string Error) Harness(string folder, string input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "spirv_harness.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    /// <summary>
    /// The exit code of spirv-val on a module.
    /// </summary>
    public static int Validate(string path)
    {
        using var process = Process.Start("spirv-val", ["--target-env", "vulkan1.3", path]);
        process.WaitForExit();
        return process.ExitCode;
    }
}
