// Stand-in for the Nx.Shaders.Ampere decoder: names only the SM86 instructions that the harness
// needs (EXIT, NOP, BRA, and TEX and TLD with a constant bank texture reference); any other
// instruction is named by its opcode field in hex.
using System.Buffers.Binary;

namespace Nx.Shaders.Ampere;

public enum OperandKind { Text, ConstBank }

public sealed record SassOperand(OperandKind Kind, string Text, ulong ImmBits);

public sealed record SassInst(string Opcode, IReadOnlyList<string> Mods, IReadOnlyList<SassOperand> Operands);

public static class SassDecoder
{
    private static readonly string[] Dimensions = ["1D", "2D", "3D", "CUBE", "ARRAY_1D", "ARRAY_2D", "6", "ARRAY_CUBE"];

    /// <summary>
    /// Decodes the 16-byte instructions in [start, end).
    /// </summary>
    public static IReadOnlyList<SassInst> DecodeBlock(ReadOnlySpan<byte> code, int start, int end)
    {
        var list = new List<SassInst>();
        for (var at = start; at + 16 <= end; at += 16)
        {
            var low = BinaryPrimitives.ReadUInt64LittleEndian(code[at..]);
            var high = BinaryPrimitives.ReadUInt64LittleEndian(code[(at + 8)..]);
            var opcode = (int)(low & 0xFFF);
            list.Add(opcode switch
            {
                0x94d => new("EXIT", [], []),
                0x947 => new("BRA", [], []),
                0x918 => new("NOP", [], []),
                0xb60 => Texture("TEX", [], low),
                0xb66 => Texture("TLD", TldMods(high), low),
                _ => new($"0x{opcode:x3}", [], []),
            });
        }
        return list;
    }

    // The dimension at bits 61-63; the bank at bits 54-58 and the handle at bits 40-53.
    private static SassInst Texture(string opcode, List<string> mods, ulong low)
    {
        ulong bank = low >> 54 & 0x1F, handle = low >> 40 & 0x3FFF;
        return new(opcode, mods, [
            new(OperandKind.Text, Dimensions[low >> 61], 0),
            new(OperandKind.ConstBank, $"c[0x{bank:x}]", bank),
            new(OperandKind.ConstBank, $"0x{handle:x}", handle)]);
    }

    // Bits 87-89 give the level-of-detail mode (1 LZ, 3 LL); bit 76 is AOFFI and bit 78 MS.
    private static List<string> TldMods(ulong high)
    {
        var mods = new List<string>();
        var lod = high >> 23 & 7;
        if (lod == 1)
            mods.Add("LZ");
        if (lod == 3)
            mods.Add("LL");
        if ((high >> 12 & 1) != 0)
            mods.Add("AOFFI");
        if ((high >> 14 & 1) != 0)
            mods.Add("MS");
        return mods;
    }
}
