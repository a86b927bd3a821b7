using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using PokoHex.Parsing;

namespace PokoHex.Tests;

/// <summary>
/// Writes small game dumps to temporary folders: the archive holds the tables that each dumper
/// reads, and the asset store a texture and a sprite table for every entry of pictures.tsv.
/// </summary>
internal static class GameDump
{
    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "pokohex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// A complete dump under romfs/. Item 5 is named "Apple1" in English (text entries 4645 on
    /// hold "Apple0" to "Apple8", one a language); it is map part 1 and building 0, and paint
    /// value 6. Every sprite is the 4 by 8 rectangle at x 2 of a page whose 4-pixel blocks are red in
    /// their left two columns, so a sprite is transparent in its left half.
    /// </summary>
    public static string Dump(int spritePage = 0)
    {
        var dump = NewFolder();
        var romfs = Path.Combine(dump, "romfs");
        var items = Table(4600, 3, 68);
        Row(items, 68, 5, 34, 1);  // name index 1
        Row(items, 68, 5, 12, 1);  // paint source: goods row 1
        items[64 + 5 * 68 + 58] = 1;
        var goods = Table(2048, 3, 16);
        Row(goods, 16, 1, 8, 7);
        var definitions = Table(4096, 0, 80);
        Row(definitions, 80, 7, 6, 5);  // item 5
        definitions[64 + 7 * 80 + 38] = 1;
        definitions[64 + 7 * 80 + 65] = 3;  // material 3, flag 8: paint (3 - 1) | 4
        definitions[64 + 7 * 80 + 77] = 8;
        var parts = Table(4096, 3, 16);
        Row(parts, 16, 1, 0, 2);  // path 2
        Row(parts, 16, 1, 4, 7);  // definition 7
        // Room for 256 rows, of which 255 are counted.
        var sizes = Table(256, 0, 4);
        BinaryPrimitives.WriteInt32LittleEndian(sizes, 255);
        new byte[] { 2, 3, 1 }.CopyTo(sizes, 64 + 3 * 4);
        var paths = Table(4096, 0, 100);
        paths[64 + 2 * 100 + 91] = 3;  // size row 3
        paths[64 + 2 * 100 + 95] = 2;
        var buildings = Table(128, 0, 92);
        Row(buildings, 92, 0, 50, 1);  // parts row 1
        Row(buildings, 92, 0, 20, 0x1234);
        Row(buildings, 92, 0, 18, 0x5678);

        var entries = new Dictionary<int, byte[]>
        {
            [983] = items, [34] = goods, [40] = definitions, [41] = parts, [42] = sizes, [44] = paths, [51] = buildings,
        };
        for (var language = 0; language < 9; language++)
        {
            entries[4645 + language] = Text(3001, 32, new() { [1] = $"Apple{language}" });
            entries[4942 + language] = Text(61, 8, []);
            entries[2332 + language] = Text(128, 8, []);
            entries[2260 + language] = Text(1024, 8, []);
            entries[5086 + language] = Text(32, 8, []);
        }
        Archive(romfs, 12298, entries);

        var assets = new Dictionary<uint, byte[]>();
        foreach (var entry in GamePictureDumper.Entries)
        {
            assets[entry.Texture] = Texture();
            assets[entry.Table] = Sprites(spritePage, GamePictureDumper.Entries.Where(e => e.Table == entry.Table).Select(e => e.Sprite));
        }
        Assets(romfs, assets);
        return dump;
    }

    /// <summary>
    /// A table with its 64-byte header: the row count and the version.
    /// </summary>
    public static byte[] Table(int count, int version, int stride)
    {
        var table = new byte[64 + count * stride];
        BinaryPrimitives.WriteInt32LittleEndian(table, count);
        BinaryPrimitives.WriteInt32LittleEndian(table.AsSpan(4), version);
        return table;
    }

    public static void Row(byte[] table, int stride, int row, int field, ushort value) =>
        BinaryPrimitives.WriteUInt16LittleEndian(table.AsSpan(64 + row * stride + field), value);

    /// <summary>
    /// A version 2 text table: each record starts with its string's offset from the record, and
    /// records without a name point at a shared empty string after the records.
    /// </summary>
    public static byte[] Text(int count, int stride, Dictionary<int, string> names)
    {
        var table = Table(count, 2, stride);
        var strings = new List<byte> { 0 };
        for (var i = 0; i < count; i++)
        {
            var at = table.Length;
            if (names.TryGetValue(i, out var name))
            {
                at += strings.Count;
                strings.AddRange([.. Encoding.UTF8.GetBytes(name), 0]);
            }
            BinaryPrimitives.WriteInt32LittleEndian(table.AsSpan(64 + i * stride), at - (64 + i * stride));
        }
        return [.. table, .. strings];
    }

    /// <summary>
    /// Writes LI_C0_R.IDX and LD_C0_R.BIN with every given entry stored compressed in 64 KiB zlib
    /// blocks; the other entries are empty.
    /// </summary>
    public static void Archive(string folder, int count, Dictionary<int, byte[]> entries, bool badChecksum = false)
    {
        Directory.CreateDirectory(folder);
        var index = new byte[count * 32];
        using var data = File.Create(Path.Combine(folder, "LD_C0_R.BIN"));
        foreach (var (id, raw) in entries)
        {
            var stored = Compress(raw, badChecksum);
            var entry = index.AsSpan(id * 32);
            BinaryPrimitives.WriteInt64LittleEndian(entry, data.Position);
            BinaryPrimitives.WriteInt64LittleEndian(entry[8..], raw.Length);
            BinaryPrimitives.WriteInt64LittleEndian(entry[16..], stored.Length);
            BinaryPrimitives.WriteInt64LittleEndian(entry[24..], 1);
            data.Write(stored);
        }
        File.WriteAllBytes(Path.Combine(folder, "LI_C0_R.IDX"), index);
    }

    // Block size, count and raw size, the stored block lengths, then each block as its zlib
    // length and stream; the table and every block are padded to 128 bytes.
    private static byte[] Compress(byte[] raw, bool badChecksum)
    {
        const int block = 1 << 16;
        var blocks = (raw.Length + block - 1) / block;
        var header = new byte[(12 + blocks * 4 + 127) & ~127];
        BinaryPrimitives.WriteInt32LittleEndian(header, block);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), blocks);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8), raw.Length);
        using var output = new MemoryStream();
        output.Write(header);
        for (var i = 0; i < blocks; i++)
        {
            var zlib = Zlib(raw.AsSpan(i * block, Math.Min(block, raw.Length - i * block)));
            // The last byte of the stream belongs to its Adler-32 trailer.
            if (badChecksum)
                zlib[^1] ^= 1;
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(12 + i * 4), zlib.Length + 4);
            output.Write(BitConverter.GetBytes(zlib.Length));
            output.Write(zlib);
            output.Write(new byte[(128 - output.Length % 128) % 128]);
        }
        output.Position = 0;
        output.Write(header);
        return output.ToArray();
    }

    public static byte[] Zlib(ReadOnlySpan<byte> raw)
    {
        using var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal))
            zlib.Write(raw);
        return packed.ToArray();
    }

    /// <summary>
    /// Writes root.rdx, root.rdb and one data file holding every asset. A chunked asset is split
    /// into 0x4000-byte chunks, each zlib-packed but the last, which is stored as it is.
    /// </summary>
    public static void Assets(string romfs, Dictionary<uint, byte[]> assets, bool chunked = false)
    {
        var root = Path.Combine(romfs, "motor_asset_re/KIDS_PLATFORM_OUNCE");
        Directory.CreateDirectory(root);
        File.WriteAllBytes(Path.Combine(root, "root.rdx"), [0, 0, 0, 0, 0x34, 0x12, 0, 0]);
        var table = new byte[32 + assets.Count * 64];
        "_DRK0000"u8.CopyTo(table);
        table[8] = 32;
        table[16] = (byte)assets.Count;
        using var data = File.Create(Path.Combine(root, "0x00001234.fdata"));
        var record = table.AsSpan(32);
        foreach (var (id, raw) in assets)
        {
            // A 64-byte record whose last 16 bytes locate the asset in data file 0.
            "IDRK0000"u8.CopyTo(record);
            record[8] = 64;
            record[16] = 16;
            BinaryPrimitives.WriteUInt32LittleEndian(record[36..], id);
            BinaryPrimitives.WriteUInt32LittleEndian(record[50..], (uint)data.Position);
            record = record[64..];

            var payload = new List<byte>();
            for (var at = 0; chunked && at < raw.Length; at += 0x4000)
            {
                var chunk = raw.AsSpan(at, Math.Min(0x4000, raw.Length - at));
                var packed = at + 0x4000 < raw.Length ? Zlib(chunk) : chunk.ToArray();
                payload.AddRange([.. BitConverter.GetBytes((ushort)packed.Length), .. new byte[8], .. packed]);
            }
            if (!chunked)
                payload.AddRange(raw);
            var header = new byte[32];
            "IDRK0000"u8.CopyTo(header);
            BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(8), 32 + payload.Count);
            BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(16), payload.Count);
            BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(24), raw.Length);
            data.Write(header);
            data.Write([.. payload]);
        }
        File.WriteAllBytes(Path.Combine(root, "root.rdb"), table);
    }

    // A G1T texture with one 16 by 16 BC1 page. Every block is red in its left two columns and
    // transparent in the right two (three-colour mode: colour 0 equals colour 1, index 3).
    public static byte[] Texture()
    {
        var texture = new byte[52 + 512];
        "GT1G"u8.CopyTo(texture);
        texture[12] = 32;  // page offsets at 32
        texture[16] = 1;
        texture[32] = 4;  // the page header at 36
        texture[37] = 0x60;
        texture[38] = 0x44;
        texture[44] = 8;  // data at 36 + 8 + 8
        for (var block = 52; block < texture.Length; block += 8)
            new byte[] { 0x00, 0xF8, 0x00, 0xF8, 0xF0, 0xF0, 0xF0, 0xF0 }.CopyTo(texture, block);
        return texture;
    }

    private static byte[] Sprites(int page, IEnumerable<string> names)
    {
        var list = names.ToArray();
        var table = Table(list.Length, 0, 16);
        var strings = new List<byte>();
        for (var i = 0; i < list.Length; i++)
        {
            var record = table.AsSpan(64 + i * 16);
            BinaryPrimitives.WriteInt32LittleEndian(record, table.Length + strings.Count - (64 + i * 16));
            record[4] = (byte)page;
            record[6] = 2;  // x
            record[10] = 4;  // width
            record[12] = 8;  // height
            strings.AddRange([.. Encoding.UTF8.GetBytes(list[i]), 0]);
        }
        return [.. table, .. strings];
    }
}
