/*
 * Builds one byte per item id (4600) describing the item's paint material, from the newer archive
 * version's tables. Each item parameter row names a source table and a row in it, that row gives a
 * definition index, and the definition's material byte becomes the output value. Ids with no
 * usable source, a zero index or another material stay 0.
 */
using System.Buffers.Binary;

namespace PokoHex.Parsing;

public static class GamePaintDumper
{
    public static byte[] GetPaintList(string path)
    {
        using var archive = new GameArchive(GameItemDumper.GetArchiveFolder(path));
        if (archive.EntryCount != 12298)
            throw new InvalidDataException("The paint parameter version is not supported.");
        var paint = archive.Read(983);
        var goods = archive.Read(34);
        var definitions = archive.Read(40);
        var productGoods = archive.Read(41);
        // Every table is validated first, so the fixed-offset reads below cannot run past their
        // tables.
        CheckTable(paint, 4600, 3, 68);
        CheckTable(goods, 2048, 3, 16);
        CheckTable(definitions, 4096, 0, 80);
        CheckTable(productGoods, 4096, 3, 16);

        var list = new byte[4600];
        for (var i = 1; i < list.Length; i++)
        {
            var p = paint.AsSpan(64 + i * 68, 68);
            // Only the low 16 bits of the 32-bit value at offset 12 are used as the row index.
            var source = BinaryPrimitives.ReadUInt32LittleEndian(p[12..]) & 0xFFFF;
            ushort goodIndex;
            // Byte 58 picks the source table: 1 reads the 2048-row table's 16-bit field at offset
            // 8, and 2 reads the 4096-row table's field at offset 4. Indexes outside the chosen
            // table, or 0, skip the item.
            if (p[58] == 1 && source > 0 && source < 2048)
                goodIndex = BinaryPrimitives.ReadUInt16LittleEndian(goods.AsSpan(64 + (int)source * 16 + 8));
            else if (p[58] == 2 && source > 0 && source < 4096)
                goodIndex = BinaryPrimitives.ReadUInt16LittleEndian(productGoods.AsSpan(64 + (int)source * 16 + 4));
            else
                continue;

            if (goodIndex >= 4096)
                throw new InvalidDataException("A paint definition is outside its table.");
            if (goodIndex == 0) continue;

            var good = definitions.AsSpan(64 + goodIndex * 80, 80);
            var material = good[65];
            // Materials 2 to 4 become 1 to 3 in the low bits, and bit 3 of definition byte 77 adds
            // 4. For example, material 3 with byte 77 set to 0x08 gives 2|4 = 6.
            if (material is >= 2 and <= 4)
                list[i] = (byte)(material - 1 | ((good[77] & 8) == 0 ? 0 : 4));
        }
        return list;
    }

    /// <summary>
    /// Uses the same count, version and exact-length rule as the map dumper, with its own message.
    /// </summary>
    private static void CheckTable(byte[] table, int count, int version, int stride)
    {
        if (table.Length != 64 + count * stride || BinaryPrimitives.ReadInt32LittleEndian(table) != count ||
            BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(4)) != version)
            throw new InvalidDataException("The paint parameter table is not supported.");
    }
}
