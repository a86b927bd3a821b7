/*
 * Builds a binary table of 4096 8-byte rows describing map parts, taken from four parameter tables
 * in the newer archive version. Each part row points to a definition row and a path row, and the
 * path row picks an entry in the size table. Every table is checked for count, version and exact
 * length before any row is read, so the fixed offsets below stay in bounds.
 */
using System.Buffers.Binary;

namespace PokoHex.Parsing;

public static class GameMapDumper
{
    public static byte[] GetPartList(string path)
    {
        // Only the 12298-entry archive version has this layout.
        using var archive = new GameArchive(GameItemDumper.GetArchiveFolder(path));
        if (archive.EntryCount != 12298)
            throw new InvalidDataException("The map parameter version is not supported.");
        var definitions = archive.Read(40);
        var parts = archive.Read(41);
        var sizes = archive.Read(42);
        var paths = archive.Read(44);
        CheckTable(definitions, 4096, 0, 80);
        CheckTable(parts, 4096, 3, 16);
        CheckTable(paths, 4096, 0, 100);
        // The size table is 1088 bytes: a 64-byte header plus 256 rows of 4 bytes, with 255
        // recorded in the header.
        if (sizes.Length != 1088 || BinaryPrimitives.ReadInt32LittleEndian(sizes) != 255 ||
            BinaryPrimitives.ReadInt32LittleEndian(sizes.AsSpan(4)) != 0)
            throw new InvalidDataException("The map size table is not supported.");

        // Row i of the output starts at byte i*8, so part 3 fills bytes 24 to 31. Row 0 and parts
        // with definition 0 stay all zero.
        var list = new byte[4096 * 8];
        for (var i = 1; i < 4096; i++)
        {
            var p = parts.AsSpan(64 + i * 16, 16);
            var definition = BinaryPrimitives.ReadUInt16LittleEndian(p[4..]);
            // A part row holds the path index at offset 0 and the definition index at offset 4.
            var pathIndex = BinaryPrimitives.ReadUInt16LittleEndian(p);
            if (definition >= 4096 || pathIndex >= 4096)
                throw new InvalidDataException("A map definition is outside its table.");
            if (definition == 0) continue;

            var map = definitions.AsSpan(64 + definition * 80, 80);
            var route = paths.AsSpan(64 + pathIndex * 100, 100);
            // The path row's byte 91 selects a size row. It must be below 255, which keeps the
            // 3-byte read inside the 1088-byte table.
            var size = route[91];
            if (size >= 255 || BinaryPrimitives.ReadUInt16LittleEndian(map[6..]) >= 4600)
                throw new InvalidDataException("The map definition is invalid.");

            var sizeBytes = sizes.AsSpan(64 + size * 4, 3);
            var row = list.AsSpan(i * 8, 8);
            BinaryPrimitives.WriteUInt16LittleEndian(row, definition);
            BinaryPrimitives.WriteUInt16LittleEndian(row[2..], BinaryPrimitives.ReadUInt16LittleEndian(map[6..]));
            sizeBytes.CopyTo(row[4..]);
            // Output layout: definition index, the definition's 16-bit value at offset 6, three
            // size bytes, then a flag. The flag is 1 only when definition byte 38 is 1, path byte
            // 95 is 2 and none of the size bytes is zero.
            row[7] = map[38] == 1 && route[95] == 2 && sizeBytes.IndexOf((byte)0) < 0 ? (byte)1 : (byte)0;
        }
        return list;
    }

    /// <summary>
    /// A table counts as valid only if its header count and version match and its length is exactly
    /// the header plus count rows.
    /// </summary>
    private static void CheckTable(byte[] table, int count, int version, int stride)
    {
        if (table.Length != 64 + count * stride || BinaryPrimitives.ReadInt32LittleEndian(table) != count ||
            BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(4)) != version)
            throw new InvalidDataException("The map parameter table is not supported.");
    }

    public static void UpdateDumps(string path, string destination)
    {
        var folder = Path.Combine(destination, "byte");
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "map_parts.bin"), GetPartList(path));
    }
}
