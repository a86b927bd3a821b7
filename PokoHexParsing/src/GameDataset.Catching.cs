using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PokoHex.Parsing;

public sealed class AssetStore : IDisposable
{
    private readonly string Root;
    private readonly Dictionary<ushort, uint> DataFiles = [];
    private readonly Dictionary<uint, Asset> Assets = [];
    private readonly Dictionary<ushort, FileStream?> Open = [];

    public AssetStore(string romfs)
    {
        Root = Path.Combine(romfs, "motor_asset_re/KIDS_PLATFORM_OUNCE");
        byte[] fileTable = File.ReadAllBytes(Path.Combine(Root, "root.rdx"));
        // The file table is a run of 8-byte records: a uint16 data file index, then at +4 the
        // uint32 that names the file. Trailing bytes short of a full record are ignored.
        for (int offset = 0; offset + 8 <= fileTable.Length; offset += 8)
            DataFiles[BinaryPrimitives.ReadUInt16LittleEndian(fileTable.AsSpan(offset))] = BinaryPrimitives.ReadUInt32LittleEndian(fileTable.AsSpan(offset + 4));
        byte[] table = File.ReadAllBytes(Path.Combine(Root, "root.rdb"));
        if (table.Length < 32 || !"_DRK0000"u8.SequenceEqual(table.AsSpan(0, 8)))
            throw new InvalidDataException("The asset table is not supported.");
        int count = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(16));
        int offset2 = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(8));
        for (int i = 0; i < count; i++)
        {
            // Every record must hold at least the 48 bytes whose fields are read below, and the
            // cursor is checked again on each pass because it comes from untrusted sizes.
            if (offset2 < 0 || offset2 + 48 > table.Length || !"IDRK0000"u8.SequenceEqual(table.AsSpan(offset2, 8)))
                throw new InvalidDataException("The asset table is damaged.");
            int size = (int)BinaryPrimitives.ReadInt64LittleEndian(table.AsSpan(offset2 + 8));
            int footer = (int)BinaryPrimitives.ReadInt64LittleEndian(table.AsSpan(offset2 + 16));
            if (size < 48 || footer < 12 || offset2 + size > table.Length)
                throw new InvalidDataException("The asset table is damaged.");
            uint id = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(offset2 + 36));
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(offset2 + 40));
            Span<byte> tail = table.AsSpan(offset2 + size - footer, footer);
            // The record's last footer bytes hold the asset's byte offset in its data file (uint32
            // at +2) and the data file index (uint16 at +10).
            Assets[id] = new(type, BinaryPrimitives.ReadUInt32LittleEndian(tail[2..]), BinaryPrimitives.ReadUInt16LittleEndian(tail[10..]));
            // Records start on 4-byte boundaries, so a 50-byte record moves the cursor on by 52.
            offset2 += (size + 3) & ~3;
        }
    }

    public static bool IsPresent(string romfs) => File.Exists(Path.Combine(romfs, "motor_asset_re/KIDS_PLATFORM_OUNCE", "root.rdb"));

    public byte[]? Read(uint id)
    {
        if (!Assets.TryGetValue(id, out Asset asset))
            throw new InvalidDataException($"The game files have no asset 0x{id:X8}; this game version is not supported.");
        FileStream? stream = GetFile(asset.File);
        if (stream is null)
            return null;
        Span<byte> buffer = stackalloc byte[32];
        stream.Position = asset.Offset;
        stream.ReadExactly(buffer);
        if (!"IDRK0000"u8.SequenceEqual(buffer[..8]))
            throw new InvalidDataException($"Asset 0x{id:X8} is damaged.");
        long size = BinaryPrimitives.ReadInt64LittleEndian(buffer[8..]);
        long payload = BinaryPrimitives.ReadInt64LittleEndian(buffer[16..]);
        long raw = BinaryPrimitives.ReadInt64LittleEndian(buffer[24..]);
        // Both sizes are capped at 256 MiB (1 << 28) so a damaged header cannot force a huge
        // allocation.
        if (payload <= 0 || payload > size || raw <= 0 || raw > (1L << 28) || payload > (1L << 28))
            throw new InvalidDataException($"Asset 0x{id:X8} is damaged.");
        byte[] data = new byte[payload];
        stream.Position = asset.Offset + size - payload;
        stream.ReadExactly(data);
        // Equal stored and raw sizes mean the payload was kept as is; otherwise it is split into
        // compressed chunks.
        return payload == raw ? data : Unpack(data, (int)raw, id);
    }

    private static byte[] Unpack(byte[] payload, int rawSize, uint id)
    {
        byte[] data = new byte[rawSize];
        int position = 0;
        ushort packedSize;
        int packEnd;
        // Each chunk has a 10-byte header whose first two bytes give the packed length; each chunk
        // yields up to 0x4000 raw bytes, so a 0x9000-byte asset takes three chunks (0x4000,
        // 0x4000, 0x1000).
        for (int offset = 0; position < rawSize && offset + 10 <= payload.Length; offset = packEnd + packedSize)
        {
            packedSize = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(offset));
            packEnd = offset + 10;
            if (packEnd + packedSize > payload.Length)
                break;
            ReadOnlySpan<byte> pack = payload.AsSpan(packEnd, packedSize);
            int counted = Math.Min(0x4000, rawSize - position);
            // A chunk that does not start with a zlib header is copied as raw bytes, truncated to
            // the bytes this chunk still owes.
            if (IsZlib(pack))
                using (MemoryStream packed = new(payload, packEnd, packedSize, false))
                using (ZLibStream inflater = new(packed, CompressionMode.Decompress))
                    inflater.ReadAtLeast(data.AsSpan(position, counted), counted, throwOnEndOfStream: true);
            else pack[..Math.Min(packedSize, counted)].CopyTo(data.AsSpan(position));
            position += counted;
        }
        // Stopping early, whether from running out of payload or from a chunk overrunning it,
        // leaves the asset short and is reported as damage.
        if (position != rawSize)
            throw new InvalidDataException($"Asset 0x{id:X8} is damaged.");
        return data;
    }

    /// <summary>
    /// A zlib header has compression method 8 (deflate) in the low nibble of the first byte, and
    /// the two header bytes read big-endian are a multiple of 31.
    /// </summary>
    private static bool IsZlib(ReadOnlySpan<byte> data) =>
        data.Length > 2 && (data[0] & 15) == 8 && (((data[0] << 8) | data[1]) % 31) == 0;

    private FileStream? GetFile(ushort index)
    {
        if (Open.TryGetValue(index, out FileStream? stream))
            return stream;
        stream = null;
        if (DataFiles.TryGetValue(index, out uint name))
        {
            string file = $"0x{name:x8}.fdata";
            // The data file may sit in the root folder or in either mount point folder; the first
            // match wins.
            foreach (string path in new[] { "", "MountPoint_1", "MountPoint_2" })
            {
                string file2 = Path.Combine(Root, path, file);
                if (File.Exists(file2))
                {
                    stream = File.OpenRead(file2);
                    break;
                }
            }
        }
        // A missing data file is cached as null too, so it is searched for only once, and Read
        // then returns null for every asset in it.
        return Open[index] = stream;
    }

    /// <summary>
    /// Cached streams are closed once and the cache is emptied, so a later Read reopens files.
    /// </summary>
    public void Dispose()
    {
        foreach (FileStream? file in Open.Values)
            file?.Dispose();
        Open.Clear();
    }

    private readonly record struct Asset(uint Type, long Offset, ushort File);
}

public static class GameAbilityDumper
{
    private static readonly IReadOnlyDictionary<string, int> Languages = new Dictionary<string, int>
    {
        ["jp"] = 0,
        ["en"] = 1,
        ["fr"] = 2,
        ["it"] = 3,
        ["de"] = 4,
        ["es"] = 5,
        ["zht"] = 6,
        ["ko"] = 7,
        ["zhs"] = 8
    };

    public static IEnumerable<string> LanguageCodes => Languages.Keys;

    public static string[] GetSkillList(string path, string language = "en") =>
        ReadTextTable(path, language, 4942, 61, 64);

    public static string[] GetReactionList(string path, string language = "en") =>
        ReadTextTable(path, language, 2332, 128, 128);

    internal static string[] ReadTextTable(string path, string language, int first, int count, int capacity)
    {
        if (!Languages.TryGetValue(language, out int index))
            throw new ArgumentException("This language is not supported.", nameof(language));
        using GameArchive archive = new(GameItemDumper.GetArchiveFolder(path));
        // Table entries are read by fixed numbers, so an archive of any other size is rejected
        // rather than read at the wrong entries.
        if (archive.EntryCount != 12298)
            throw new InvalidDataException("The player ability tables are not supported for this game version.");
        // The nine language tables sit at consecutive entries, so the English skill table is entry
        // 4943.
        byte[] table = archive.Read(first + index)!;
        // A table has a 64-byte header, starting with the count and version 2, then 8-byte entries
        // whose first uint32 is a string offset relative to that entry.
        if (table.Length < 64 + count * 8 || BinaryPrimitives.ReadInt32LittleEndian(table) != count ||
            BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(4)) != 2)
            throw new InvalidDataException("The player ability text table is not supported.");
        // Slots beyond the table's count stay empty, so every skill file has 64 lines of which 61
        // come from the game.
        string[] result = new string[capacity];
        Array.Fill(result, string.Empty);
        for (int i = 0; i < count; i++)
        {
            int offset = 64 + i * 8;
            long value = offset + BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(offset));
            if (value < 64 + count * 8 || value >= table.Length)
                throw new InvalidDataException("The ability name offset is invalid.");
            Span<byte> bytes = table.AsSpan((int)value);
            int terminator = bytes.IndexOf((byte)0);
            if (terminator < 0)
                throw new InvalidDataException("The ability name is not terminated.");
            // The decoder throws on malformed UTF-8 instead of inserting replacement characters.
            result[i] = new UTF8Encoding(false, true).GetString(bytes[..terminator]);
        }
        return result;
    }

    public static void UpdateDumps(string path, string destination)
    {
        foreach (string language in Languages.Keys)
        {
            string folder = Path.Combine(destination, "text", language);
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, "text_skill_" + language + ".txt"),
                GetSkillList(path, language), new UTF8Encoding(false));
            File.WriteAllLines(Path.Combine(folder, "text_reaction_" + language + ".txt"),
                GetReactionList(path, language), new UTF8Encoding(false));
        }
    }
}

public sealed class GameArchive : IDisposable
{
    private readonly byte[] Index;
    private readonly FileStream Data;

    public int EntryCount => Index.Length / 32;

    public GameArchive(string folder)
    {
        Index = File.ReadAllBytes(Path.Combine(folder, "LI_C0_R.IDX"));
        if (Index.Length == 0 || Index.Length % 32 != 0)
            throw new InvalidDataException("The game archive index is invalid.");
        Data = File.OpenRead(Path.Combine(folder, "LD_C0_R.BIN"));
    }

    public byte[]? Read(int index)
    {
        if ((uint)index >= Index.Length / 32)
            throw new InvalidDataException("The game archive version is not supported.");
        Span<byte> entry = Index.AsSpan(index * 32, 32);
        long raw = BinaryPrimitives.ReadInt64LittleEndian(entry);
        long compressedSize = BinaryPrimitives.ReadInt64LittleEndian(entry[8..]);
        long rawSize = BinaryPrimitives.ReadInt64LittleEndian(entry[16..]);
        long type = BinaryPrimitives.ReadInt64LittleEndian(entry[24..]);
        // A type 0 entry is stored plainly and its stored length equals the field at +8. For type
        // 1 the field at +16 gives the stored length and the field at +8 gives the length after
        // decompression.
        long length = type == 0 ? compressedSize : rawSize;
        if ((type != 0 && type != 1) || compressedSize < 0 || compressedSize > 64L << 20 ||
            rawSize < 0 || rawSize > 64L << 20 ||
            (type == 0 && rawSize != compressedSize) || (length == 0 && compressedSize != 0) ||
            raw < 0 || raw > Data.Length - length)
            throw new InvalidDataException("The game archive entry is invalid.");
        if (length == 0)
            return [];
        byte[] stored = new byte[(int)length];
        Data.Position = raw;
        Data.ReadExactly(stored);
        return type == 0 ? stored : Decompress(stored, (int)compressedSize);
    }

    private static byte[] Decompress(byte[] data, int rawSize)
    {
        if (data.Length < 12 || BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8)) != rawSize)
            throw new InvalidDataException("The compressed archive header is invalid.");
        int blockSize = BinaryPrimitives.ReadInt32LittleEndian(data);
        if (blockSize is not (1 << 16 or 1 << 17 or 1 << 19))
            throw new InvalidDataException("The archive block size is not supported.");
        int blocks = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
        if (blocks < 0 || blocks != (rawSize + blockSize - 1) / blockSize)
            throw new InvalidDataException("The archive block count is invalid.");
        int table = 12 + blocks * 4;
        // Block data begins at the next 128-byte boundary after the table of block lengths, and
        // the gap must be zero. With 3 blocks the table ends at 24 and data starts at 128.
        int offset = (table + 127) & ~127;
        if (offset > data.Length || data.AsSpan(table, offset - table).ContainsAnyExcept((byte)0))
            throw new InvalidDataException("The archive block table is invalid.");
        byte[] result = new byte[rawSize];
        int written = 0;
        for (int i = 0; i < blocks; i++)
        {
            int stored = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(12 + i * 4));
            if (stored <= 0 || stored > data.Length - offset)
                throw new InvalidDataException("The archive block length is invalid.");
            int length = Math.Min(blockSize, result.Length - written);
            // A block whose stored length equals its output length was kept uncompressed.
            if (stored == length)
                data.AsSpan(offset, stored).CopyTo(result.AsSpan(written, length));
            else
            {
                if (stored <= 4)
                    throw new InvalidDataException("The archive block length is invalid.");
                // A compressed block starts with a 4-byte length of the zlib stream that follows.
                // At least 6 bytes are needed for the 2-byte zlib header and 4-byte trailer.
                int size = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset));
                if (size < 6 || size != stored - 4)
                    throw new InvalidDataException("The archive block length is invalid.");
                using MemoryStream packed = new(data, offset + 4, size, false);
                using ZLibStream inflater = new(packed, CompressionMode.Decompress);
                inflater.ReadExactly(result.AsSpan(written, length));
                // Data left in the stream after the block's exact output length counts as a size
                // mismatch.
                if (inflater.ReadByte() != -1)
                    throw new InvalidDataException("The archive block size is invalid.");
                // The last four bytes of the zlib stream are its big-endian Adler-32 trailer,
                // checked here against the output bytes.
                if (GetAdler32(result.AsSpan(written, length)) !=
                    BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset + stored - 4)))
                    throw new InvalidDataException("The archive block checksum is invalid.");
            }
            written += length;
            int end = offset + stored;
            // Every block is padded with zeros to a 128-byte boundary, and the last padding must
            // end exactly at the end of the data.
            offset = (end + 127) & ~127;
            if (offset > data.Length || data.AsSpan(end, offset - end).ContainsAnyExcept((byte)0))
                throw new InvalidDataException("The archive block padding is invalid.");
        }
        if (offset != data.Length)
            throw new InvalidDataException("The compressed archive length is invalid.");
        return result;
    }

    private static uint GetAdler32(ReadOnlySpan<byte> data)
    {
        const uint modulo = 65521;
        uint lower = 1, upper = 0;
        foreach (byte value in data)
        {
            lower = (lower + value) % modulo;
            upper = (upper + lower) % modulo;
        }
        // Adler-32 of no bytes is 1, since lower starts at 1 and upper at 0.
        return (upper << 16) | lower;
    }

    public void Dispose() => Data.Dispose();
}

public static class GameBuildingDumper
{
    public static byte[] GetBuildingList(string path)
    {
        using GameArchive archive = new(GameItemDumper.GetArchiveFolder(path));
        if (archive.EntryCount != 12298)
            throw new InvalidDataException("The building parameter version is not supported.");
        // Archive entries 51, 40 and 41 are read here.
        byte[] buildings = archive.Read(51)!;
        byte[] structures = archive.Read(40)!;
        byte[] models = archive.Read(41)!;
        // Each table is checked for an exact length, count and version, so the fixed-offset reads
        // below stay inside it.
        CheckTable(buildings, 128, 0, 92);
        CheckTable(structures, 4096, 0, 80);
        CheckTable(models, 4096, 3, 16);
        // Each of the 128 buildings takes 6 bytes: item id, then the values from +20 and +18,
        // giving 768 bytes.
        byte[] result = new byte[768];
        for (int index = 0; index < 128; index++)
        {
            Span<byte> building = buildings.AsSpan(64 + index * 92, 92);
            ushort structure = BinaryPrimitives.ReadUInt16LittleEndian(building[50..]);
            if (structure >= 4096)
                throw new InvalidDataException("A building definition is outside its table.");
            // Each building's index at +50 selects a record in the table from entry 41, whose
            // value at +4 selects a record in the table from entry 40; the item id is read at +6
            // of that record.
            ushort model = BinaryPrimitives.ReadUInt16LittleEndian(models.AsSpan(64 + structure * 16 + 4));
            if (model >= 4096)
                throw new InvalidDataException("A building definition is outside its table.");
            ushort item = BinaryPrimitives.ReadUInt16LittleEndian(structures.AsSpan(64 + model * 80 + 6));
            // Item ids must be below 4600.
            if (item >= 4600)
                throw new InvalidDataException("A building item is outside its table.");
            Span<byte> output = result.AsSpan(index * 6, 6);
            BinaryPrimitives.WriteUInt16LittleEndian(output, item);
            BinaryPrimitives.WriteUInt16LittleEndian(output[2..], BinaryPrimitives.ReadUInt16LittleEndian(building[20..]));
            BinaryPrimitives.WriteUInt16LittleEndian(output[4..], BinaryPrimitives.ReadUInt16LittleEndian(building[18..]));
        }
        return result;
    }

    private static void CheckTable(byte[] table, int count, int version, int stride)
    {
        if (table.Length != 64 + count * stride || BinaryPrimitives.ReadInt32LittleEndian(table) != count ||
            BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(4)) != version)
            throw new InvalidDataException("The building parameter table is not supported.");
    }
}
