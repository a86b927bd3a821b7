/*
 * Runs pokohex-extract through Program.Main in-process against dumps that GameDump writes to
 * temporary folders, and checks the exit code, the @progress, @done and @error lines, and the
 * exported files. Run redirects Console output and error for the call and restores them
 * afterwards. Png reads the exported pictures straight from their bytes. Exit code 0 means
 * success, 1 a failed export or check, and 2 a usage error.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.Hashing;
using PokoHex.Extract;
using PokoHex.Parsing;

namespace PokoHex.Tests;

/// <summary>
/// pokohex-extract as the host starts it, through Program.Main.
/// </summary>
public class ExtractTests
{
    [Fact]
    public void ExportWritesEveryTableAndPicture()
    {
        var dump = GameDump.Dump();
        var output = Path.Combine(dump, "out");

        var (code, lines, _) = Run(dump, output);

        Assert.Equal(0, code);
        Assert.Equal(["@progress 1 3", "@progress 2 3", "@progress 3 3", "@done"], lines);
        Assert.Equal("Apple1", File.ReadAllLines(Path.Combine(output, "text/en/text_item_en.txt"))[5]);
        Assert.Equal("Apple0", File.ReadAllLines(Path.Combine(output, "text/jp/text_item_jp.txt"))[5]);
        var bytes = Path.Combine(output, "byte");
        // GameDump's part row 1 gives definition 7, which points at item 5, followed by size row
        // 3's bytes 2, 3, 1.
        Assert.Equal([7, 0, 5, 0, 2, 3, 1, 1], File.ReadAllBytes(Path.Combine(bytes, "map_parts.bin"))[8..16]);
        // Building 0 leads through parts row 1 and definition 7 to item 5, followed by its fields
        // 0x1234 and 0x5678 in little-endian order.
        Assert.Equal([5, 0, 0x34, 0x12, 0x78, 0x56], File.ReadAllBytes(Path.Combine(bytes, "map_buildings.bin"))[..6]);
        Assert.Equal(6, File.ReadAllBytes(Path.Combine(bytes, "item_paint.bin"))[5]);
        Assert.Equal(100, BitConverter.ToUInt16(File.ReadAllBytes(Path.Combine(bytes, "item_menuicon.bin")), 200));
        Assert.Equal([4, 0, 5, 0, 0x2C, 1], File.ReadAllBytes(Path.Combine(bytes, "villager_portrait.bin")));

        // Untinted: the sprite as cut, transparent on the left and red on the right.
        var (width, height, pixels) = Png(Path.Combine(output, "images/items/item_100.png"));
        Assert.Equal((4, 8), (width, height));
        Assert.Equal([0, 0, 0, 0], pixels[..4]);
        // The sprite starts at page column 2, so its column 3 is page column 5, a red column of
        // the second block; pixels[^8..^4] is that column in the last row.
        Assert.Equal([255, 0, 0, 255], pixels[^8..^4]);
        // Tinted: trimmed to the opaque columns and recoloured.
        (width, height, pixels) = Png(Path.Combine(output, "images/items/item_101.png"));
        Assert.Equal((2, 8), (width, height));
        Assert.Equal([0x3C, 0xB3, 0x71, 255], pixels[..4]);

        var manifest = GameDataExporter.ReadManifest(output)!;
        // Nine languages times five text tables (entries 4645, 4942, 2332, 2260 and 5086 on) gives
        // 45 files.
        Assert.Equal(45, manifest.Text.Length);
        Assert.Contains("text/zht/text_area_zht.txt", manifest.Text);
        Assert.Equal(["byte/item_menuicon.bin", "byte/item_paint.bin", "byte/map_buildings.bin", "byte/map_parts.bin", "byte/villager_portrait.bin"], manifest.Byte);
        Assert.Equal(["images/items/item_100.png", "images/items/item_101.png", "images/ui/cursor.png"], manifest.Images);
        // The export is built in a ".tmp" sibling folder, which must be gone once it succeeds.
        Assert.False(Directory.Exists(output + ".tmp"));

        // The same folder named with a trailing separator: the new export replaces the old one.
        Assert.Equal(["@progress 1 3", "@progress 2 3", "@progress 3 3", "@done"], Run(dump, output + Path.DirectorySeparatorChar).Lines);
        Assert.NotNull(GameDataExporter.ReadManifest(output));
    }

    [Fact]
    public void CheckAcceptsOnlyACompleteVersion1Export()
    {
        var dump = GameDump.Dump();
        var output = Path.Combine(dump, "out");
        Run(dump, output);
        Assert.Equal(0, Run("--check", output).Code);

        var manifest = Path.Combine(output, "manifest.json");
        // Only the version number changes here, so the failure can come from the version alone.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"Version\":1", "\"Version\":2"));
        Assert.Equal(1, Run("--check", output).Code);
        File.WriteAllText(manifest, "{");
        Assert.Equal(1, Run("--check", output).Code);
        // The dump folder itself holds no manifest.
        Assert.Equal(1, Run("--check", dump).Code);
    }

    [Fact]
    public void ErrorsAreReportedByExitCodeAndOneLine()
    {
        // A --check without a folder is a usage error: code 2, the message on standard error and
        // nothing on standard output.
        var (code, lines, error) = Run("--check");
        Assert.Equal(2, code);
        Assert.Empty(lines);
        Assert.StartsWith("usage: pokohex-extract", error);

        var folder = GameDump.NewFolder();
        (code, lines, _) = Run(folder, Path.Combine(folder, "out"));
        Assert.Equal(1, code);
        Assert.Equal(["@error Select the game dump folder containing romfs, or romfs itself."], lines);

        // A sprite on a page that the texture does not have.
        var dump = GameDump.Dump(spritePage: 1);
        (code, lines, _) = Run(dump, Path.Combine(dump, "out"));
        Assert.Equal(1, code);
        Assert.Equal(["@error The sprite's texture page is missing."], lines);
        // A failed export must leave no output folder behind.
        Assert.False(Directory.Exists(Path.Combine(dump, "out")));
    }

    private static (int Code, string[] Lines, string Error) Run(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var (oldOutput, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            var code = Program.Main(args);
            // Trimming removes a trailing '\r', so either line ending gives the same lines; blank
            // lines are dropped.
            return (code, output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), error.ToString());
        }
        finally
        {
            // Restoring in finally keeps a throwing Main from leaving later tests writing into
            // these writers.
            Console.SetOut(oldOutput);
            Console.SetError(oldError);
        }
    }

    // The size from IHDR (8-bit RGBA, its CRC right) and the rows from the one IDAT chunk, without
    // their filter bytes.
    private static (int Width, int Height, byte[] Pixels) Png(string path)
    {
        var png = File.ReadAllBytes(path);
        // After the 8-byte signature and IHDR's length and type, width sits at 16, height at 20,
        // bit depth at 24 and colour type at 25 (6 is RGBA); the CRC at 29 covers the 17 bytes
        // from the chunk type.
        Assert.Equal([8, 6], png[24..26]);
        Assert.Equal(BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(29)), Crc32.HashToUInt32(png.AsSpan(12, 17)));
        var (width, height) = (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
        var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(33));
        // This reads the IDAT chunk as the one right after IHDR: its length at 33, its type at 37
        // and its data from 41.
        Assert.Equal("IDAT"u8.ToArray(), png[37..41]);
        using var rows = new ZLibStream(new MemoryStream(png, 41, length), CompressionMode.Decompress);
        var pixels = new byte[height * width * 4];
        for (var y = 0; y < height; y++)
        {
            // Each row must use filter type 0, so its bytes are the pixels as they stand.
            Assert.Equal(0, rows.ReadByte());
            rows.ReadExactly(pixels.AsSpan(y * width * 4, width * 4));
        }
        return (width, height, pixels);
    }
}
