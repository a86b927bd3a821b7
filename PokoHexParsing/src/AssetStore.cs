/*
 * Loads two index files from a fixed folder under the given romfs path, then reads assets out of
 * data files on demand. The constructor maps each data-file index to a numeric name from root.rdx,
 * and each asset id to its type, offset and data-file index from root.rdb. Read looks the id up
 * and gets the data file's stream through GetFile. It then checks the record header and returns
 * the payload, sending it through Unpack when its stored and raw sizes differ. Opened streams stay
 * cached in Open until Dispose closes them.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace PokoHex.Parsing;

public sealed class AssetStore : IDisposable
{
    private readonly string Root;
    private readonly Dictionary<ushort, uint> DataFiles = [];
    private readonly Dictionary<uint, Asset> Assets = [];
    /// <summary>
    /// A null value records that no file was found, so the folders are not searched again for that
    /// index.
    /// </summary>
    private readonly Dictionary<ushort, FileStream?> Open = [];

    public AssetStore(string romfs)
    {
        Root = Path.Combine(romfs, "motor_asset_re/KIDS_PLATFORM_OUNCE");
        byte[] fileTable = File.ReadAllBytes(Path.Combine(Root, "root.rdx"));
        // Each 8-byte entry holds a uint16 index at +0 and a uint32 name at +4. Bytes +2 and +3
        // are not read, a trailing partial entry is skipped, and a repeated index keeps its last
        // name.
        for (int offset = 0; offset + 8 <= fileTable.Length; offset += 8)
            DataFiles[BinaryPrimitives.ReadUInt16LittleEndian(fileTable.AsSpan(offset))] = BinaryPrimitives.ReadUInt32LittleEndian(fileTable.AsSpan(offset + 4));
        byte[] table = File.ReadAllBytes(Path.Combine(Root, "root.rdb"));
        if (table.Length < 32 || !"_DRK0000"u8.SequenceEqual(table.AsSpan(0, 8)))
            throw new InvalidDataException("The asset table is not supported.");
        int count = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(16));
        int recordOffset = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(8));
        for (int i = 0; i < count; i++)
        {
            if (recordOffset < 0 || recordOffset + 48 > table.Length || !"IDRK0000"u8.SequenceEqual(table.AsSpan(recordOffset, 8)))
                throw new InvalidDataException("The asset table is damaged.");
            int size = (int)BinaryPrimitives.ReadInt64LittleEndian(table.AsSpan(recordOffset + 8));
            int footer = (int)BinaryPrimitives.ReadInt64LittleEndian(table.AsSpan(recordOffset + 16));
            // A record holds its int64 total size at +8 and its footer length at +16. The footer
            // is the record's last bytes and needs at least 12 of them so the uint16 at +10 fits.
            if (size < 48 || footer < 12 || recordOffset + size > table.Length)
                throw new InvalidDataException("The asset table is damaged.");
            uint id = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(recordOffset + 36));
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(recordOffset + 40));
            // The footer gives the asset's uint32 offset in its data file at +2 and the data-file
            // index at +10; a repeated id keeps its last record.
            Span<byte> tail = table.AsSpan(recordOffset + size - footer, footer);
            Assets[id] = new(type, BinaryPrimitives.ReadUInt32LittleEndian(tail[2..]), BinaryPrimitives.ReadUInt16LittleEndian(tail[10..]));
            // Records start on 4-byte boundaries, so a 50-byte record puts the next one 52 bytes
            // on.
            recordOffset += (size + 3) & ~3;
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
        // The payload is the record's last payload bytes; it and the unpacked size are both capped
        // at 256 MiB.
        if (payload <= 0 || payload > size || raw <= 0 || raw > (1L << 28) || payload > (1L << 28))
            throw new InvalidDataException($"Asset 0x{id:X8} is damaged.");
        byte[] data = new byte[payload];
        stream.Position = asset.Offset + size - payload;
        stream.ReadExactly(data);
        return payload == raw ? data : Unpack(data, (int)raw, id);
    }

    /// <summary>
    /// The payload is a run of chunks, each a 10-byte header whose first uint16 is the packed
    /// length, followed by that many bytes. Every chunk yields 0x4000 bytes except the last, which
    /// yields what remains: a raw size of 40000 takes 16384, 16384 and 7232.
    /// </summary>
    private static byte[] Unpack(byte[] payload, int rawSize, uint id)
    {
        byte[] data = new byte[rawSize];
        int position = 0;
        ushort packedSize;
        int packEnd;
        for (int offset = 0; position < rawSize && offset + 10 <= payload.Length; offset = packEnd + packedSize)
        {
            packedSize = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(offset));
            packEnd = offset + 10;
            if (packEnd + packedSize > payload.Length)
                break;
            ReadOnlySpan<byte> pack = payload.AsSpan(packEnd, packedSize);
            int counted = Math.Min(0x4000, rawSize - position);
            // A zlib chunk must inflate to the full count or ReadAtLeast throws. Any other chunk
            // is copied, and if it is shorter, the rest of its slot stays zero.
            if (IsZlib(pack))
                using (MemoryStream packed = new(payload, packEnd, packedSize, false))
                using (ZLibStream inflater = new(packed, CompressionMode.Decompress))
                    inflater.ReadAtLeast(data.AsSpan(position, counted), counted, throwOnEndOfStream: true);
            else pack[..Math.Min(packedSize, counted)].CopyTo(data.AsSpan(position));
            position += counted;
        }
        if (position != rawSize)
            throw new InvalidDataException($"Asset 0x{id:X8} is damaged.");
        return data;
    }

    /// <summary>
    /// Compression method 8 in the low nibble, and both bytes read big-endian a multiple of 31:
    /// 0x78 0x9C gives 30876 = 31 × 996.
    /// </summary>
    private static bool IsZlib(ReadOnlySpan<byte> data) =>
        data.Length > 2 && (data[0] & 15) == 8 && (((data[0] << 8) | data[1]) % 31) == 0;

    /// <summary>
    /// Searches the root, then MountPoint_1, then MountPoint_2, and takes the first match.
    /// </summary>
    private FileStream? GetFile(ushort index)
    {
        if (Open.TryGetValue(index, out FileStream? stream))
            return stream;
        stream = null;
        if (DataFiles.TryGetValue(index, out uint name))
        {
            string file = $"0x{name:x8}.fdata";
            foreach (string folder in new[] { "", "MountPoint_1", "MountPoint_2" })
            {
                string path = Path.Combine(Root, folder, file);
                if (File.Exists(path))
                {
                    stream = File.OpenRead(path);
                    break;
                }
            }
        }
        return Open[index] = stream;
    }

    public void Dispose()
    {
        foreach (FileStream? file in Open.Values)
            file?.Dispose();
        Open.Clear();
    }

    private readonly record struct Asset(uint Type, long Offset, ushort File);
}
