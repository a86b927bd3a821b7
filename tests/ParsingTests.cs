using System.Buffers.Binary;
using PokoHex.Core;
using PokoHex.Parsing;

namespace PokoHex.Tests;

/// <summary>
/// The archive, asset store and item table rules that an export rests on.
/// </summary>
public class ParsingTests
{
    // Patterned so that each block compresses, over three 64 KiB blocks.
    private static readonly byte[] Raw = [.. Enumerable.Range(0, 150_000).Select(i => (byte)(i * 7 % 251))];

    [Fact]
    public void CompressedArchiveBlocksAreInflatedAndChecked()
    {
        var folder = GameDump.NewFolder();
        GameDump.Archive(folder, 1, new() { [0] = Raw });
        using (var archive = new GameArchive(folder))
            Assert.Equal(Raw, archive.Read(0));

        // The inflater checks the Adler-32 trailer before the reader's own check can.
        GameDump.Archive(folder, 1, new() { [0] = Raw }, badChecksum: true);
        using (var archive = new GameArchive(folder))
            Assert.Throws<InvalidDataException>(() => archive.Read(0));
    }

    [Fact]
    public void ChunkedAssetPayloadsAreJoined()
    {
        // Two zlib chunks of 0x4000 bytes, then a stored chunk of 0x1000.
        var raw = Raw[..0x9000];
        var romfs = GameDump.NewFolder();
        GameDump.Assets(romfs, new() { [0x77] = raw }, chunked: true);
        using var assets = new AssetStore(romfs);
        Assert.Equal(raw, assets.Read(0x77));
    }

    [Fact]
    public void TexturePagesAreReadFromTheirTiledLayout()
    {
        // Opaque black BC1 blocks, but for a red one at byte 32 of the 512-byte group: the third
        // block of the first block row.
        var g1t = GameDump.Texture();
        g1t.AsSpan(52).Clear();
        new byte[] { 0x00, 0xF8, 0x00, 0xF8 }.CopyTo(g1t, 52 + 32);
        var pixels = GameTexture.ReadPages(g1t)[0].Pixels;
        Assert.Equal([255, 0, 0, 255], pixels[(8 * 4)..(9 * 4)]);
        Assert.Equal([0, 0, 0, 255], pixels[(8 * 16 * 4)..(8 * 16 * 4 + 4)]);
    }

    [Fact]
    public void OlderArchivesKeepItemsInTheirOwnLayout()
    {
        var folder = OlderArchive(damaged: false);
        Assert.Equal([new ItemInfo(0, "(Empty)"), new ItemInfo(9, "Pear")], GameItemDumper.ReadItems(folder));
    }

    [Fact]
    public void ANameOffsetIntoTheRecordsIsDamage()
    {
        var folder = OlderArchive(damaged: true);
        Assert.Equal("The item name offset is invalid.", Assert.Throws<InvalidDataException>(() => GameItemDumper.ReadItems(folder)).Message);
    }

    // 11783 entries: parameters in entry 853 (version 2, 64-byte rows, name index at +28) and the
    // English names in entry 4454; item 9 is named by text record 2.
    private static string OlderArchive(bool damaged)
    {
        var items = GameDump.Table(4600, 2, 64);
        GameDump.Row(items, 64, 9, 28, 2);
        var text = GameDump.Text(3001, 32, new() { [2] = "Pear" });
        // An offset of 32 from record 2 points at record 3.
        if (damaged)
            BinaryPrimitives.WriteInt32LittleEndian(text.AsSpan(64 + 2 * 32), 32);
        var folder = GameDump.NewFolder();
        GameDump.Archive(folder, 11783, new() { [853] = items, [4454] = text });
        return folder;
    }
}
