/*
 * Builds a 768-byte list of 6-byte records, one for each of 128 buildings, from three archive
 * tables. Each building's uint16 at +50 selects a record in the table from entry 41. That record's
 * uint16 at +4 selects a record in the table from entry 40, whose uint16 at +6 is the item written
 * out.
 */
using System.Buffers.Binary;

namespace PokoHex.Parsing;

public static class GameBuildingDumper
{
    public static byte[] GetBuildingList(string path)
    {
        using GameArchive archive = new(GameItemDumper.GetArchiveFolder(path));
        if (archive.EntryCount != 12298)
            throw new InvalidDataException("The building parameter version is not supported.");
        byte[] buildings = archive.Read(51)!;
        byte[] structures = archive.Read(40)!;
        byte[] models = archive.Read(41)!;
        // The exact lengths checked here let the index checks below keep every read inside its
        // table.
        CheckTable(buildings, 128, 0, 92);
        CheckTable(structures, 4096, 0, 80);
        CheckTable(models, 4096, 3, 16);
        byte[] result = new byte[768];
        for (int index = 0; index < 128; index++)
        {
            Span<byte> building = buildings.AsSpan(64 + index * 92, 92);
            ushort model = BinaryPrimitives.ReadUInt16LittleEndian(building[50..]);
            if (model >= 4096)
                throw new InvalidDataException("A building definition is outside its table.");
            ushort structure = BinaryPrimitives.ReadUInt16LittleEndian(models.AsSpan(64 + model * 16 + 4));
            if (structure >= 4096)
                throw new InvalidDataException("A building definition is outside its table.");
            ushort item = BinaryPrimitives.ReadUInt16LittleEndian(structures.AsSpan(64 + structure * 80 + 6));
            if (item >= 4600)
                throw new InvalidDataException("A building item is outside its table.");
            // Item, then the building's uint16 at +20, then +18; building 2 fills bytes 12 to 17.
            Span<byte> output = result.AsSpan(index * 6, 6);
            BinaryPrimitives.WriteUInt16LittleEndian(output, item);
            BinaryPrimitives.WriteUInt16LittleEndian(output[2..], BinaryPrimitives.ReadUInt16LittleEndian(building[20..]));
            BinaryPrimitives.WriteUInt16LittleEndian(output[4..], BinaryPrimitives.ReadUInt16LittleEndian(building[18..]));
        }
        return result;
    }

    /// <summary>
    /// A 64-byte header with the int32 count at +0 and version at +4, then exactly count records.
    /// </summary>
    private static void CheckTable(byte[] table, int count, int version, int stride)
    {
        if (table.Length != 64 + count * stride || BinaryPrimitives.ReadInt32LittleEndian(table) != count ||
            BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(4)) != version)
            throw new InvalidDataException("The building parameter table is not supported.");
    }
}
