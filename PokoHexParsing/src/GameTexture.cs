/*
 * Decodes the game's texture container into RGBA pages. ReadPages walks the page offset table,
 * ReadPage reads each page's format and power-of-two size, Untile rearranges the block data into
 * plain row order, and the BCnEncoder decoder expands the blocks to pixels. Rgba holds the result
 * as row-major bytes, four per pixel, and can crop it.
 */
using System.Buffers.Binary;
using BCnEncoder.Decoder;
using BCnEncoder.Shared;

namespace PokoHex.Parsing;

public sealed class Rgba(int width, int height, byte[] pixels)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public byte[] Pixels { get; } = pixels;

    /// <summary>
    /// The rectangle is clamped to the image instead of throwing. On a 10-pixel-wide image, Crop(8,
    /// 0, 5, h) gives width 2, and a rectangle fully outside gives an empty image.
    /// </summary>
    public Rgba Crop(int x, int y, int width, int height)
    {
        x = Math.Clamp(x, 0, Width);
        y = Math.Clamp(y, 0, Height);
        width = Math.Clamp(width, 0, Width - x);
        height = Math.Clamp(height, 0, Height - y);
        var pixels = new byte[width * height * 4];
        for (var row = 0; row < height; row++)
            Pixels.AsSpan(((y + row) * Width + x) * 4, width * 4).CopyTo(pixels.AsSpan(row * width * 4));
        return new Rgba(width, height, pixels);
    }
}

public static class GameTexture
{
    private static readonly BcDecoder Decoder = new();

    public static IReadOnlyList<Rgba> ReadPages(byte[] g1t)
    {
        // The container must start with the "GT1G" tag and hold at least the 32 bytes whose fields
        // are read here.
        if (g1t.Length < 32 || !g1t.AsSpan(0, 4).SequenceEqual("GT1G"u8))
            throw new InvalidDataException("The texture is not supported.");
        // Offset 12 locates the page offset table and offset 16 gives the page count, which is
        // allowed from 1 to 256.
        var header = BinaryPrimitives.ReadInt32LittleEndian(g1t.AsSpan(12));
        var count = BinaryPrimitives.ReadInt32LittleEndian(g1t.AsSpan(16));
        if (header < 0 || count <= 0 || count > 256 || header + count * 4 > g1t.Length)
            throw new InvalidDataException("The texture is damaged.");
        var pages = new Rgba[count];
        for (var i = 0; i < count; i++)
            pages[i] = ReadPage(g1t, header + BinaryPrimitives.ReadInt32LittleEndian(g1t.AsSpan(header + i * 4)));
        return pages;
    }

    private static Rgba ReadPage(byte[] g1t, int header)
    {
        if (header < 0 || header + 12 > g1t.Length)
            throw new InvalidDataException("The texture is damaged.");
        var format = g1t[header + 1];
        // Byte 2 packs log2 of the width in its low nibble and log2 of the height in its high
        // nibble. For example, 0x98 means 256 wide and 512 high.
        var width = 1 << (g1t[header + 2] & 15);
        var height = 1 << (g1t[header + 2] >> 4);
        // BC1 blocks take 8 bytes, and BC3 and BC7 blocks take 16. Each block covers 4×4 pixels.
        var (blockSize, compressed) = format switch
        {
            0x60 => (8, CompressionFormat.Bc1WithAlpha),
            0x62 => (16, CompressionFormat.Bc3),
            0x66 => (16, CompressionFormat.Bc7),
            _ => throw new InvalidDataException($"Texture format 0x{format:X2} is not supported.")
        };
        var blocksWide = Math.Max(1, width / 4);
        var blocksHigh = Math.Max(1, height / 4);
        // The value at page offset 8 is the pixel data's start, relative to that field's own
        // position.
        var position = header + 8 + BinaryPrimitives.ReadInt32LittleEndian(g1t.AsSpan(header + 8));
        if (position < 0 || position > g1t.Length)
            throw new InvalidDataException("The texture is damaged.");
        var tiled = Untile(g1t.AsSpan(position), blocksWide, blocksHigh, blockSize);
        var decoded = Decoder.DecodeRaw(tiled, width, height, compressed);
        var rgba = new byte[width * height * 4];
        // The decoder's output is turned into plain bytes in red, green, blue, alpha order.
        for (var i = 0; i < decoded.Length; i++)
        {
            rgba[i * 4] = decoded[i].r;
            rgba[i * 4 + 1] = decoded[i].g;
            rgba[i * 4 + 2] = decoded[i].b;
            rgba[i * 4 + 3] = decoded[i].a;
        }
        return new Rgba(width, height, rgba);
    }

    private static byte[] Untile(ReadOnlySpan<byte> tiled, int blocksWide, int blocksHigh, int blockSize)
    {
        // Data is laid out in 512-byte groups, each covering 64 bytes of 8 block rows. pitchTiles
        // is the row width rounded up to 64-byte units.
        var pitch = blocksWide * blockSize;
        var pitchTiles = (pitch + 63) / 64;
        // Groups are stacked vertically in runs of tilesPerColumn, the smallest power of two up to
        // 16 whose 8-row groups cover all block rows. Only then does the layout move right to the
        // next 64-byte column.
        var tilesPerColumn = 1;
        while (tilesPerColumn < 16 && tilesPerColumn * 8 < blocksHigh) tilesPerColumn *= 2;
        var result = new byte[pitch * blocksHigh];
        for (var line = 0; line < blocksHigh; line++)
        {
            var lineTile = line / 8;
            // The bits of the row within its 8-row tile are spread across bits 4, 6 and 7 of the
            // byte offset inside the 512-byte group.
            var lineSwizzle = (line & 1) << 4 | ((line >> 1) & 1) << 6 | ((line >> 2) & 1) << 7;
            // Index of the first group for this row. For example, row 10 with 8 groups per column
            // and 16 column units gives 0*16*8 + 1 = 1.
            var tileRow = lineTile / tilesPerColumn * pitchTiles * tilesPerColumn + lineTile % tilesPerColumn;
            for (var column = 0; column < pitch; column++)
            {
                var swizzle = (column & 15) | lineSwizzle | ((column >> 4) & 1) << 5 | ((column >> 5) & 1) << 8;
                // With 8 groups per column, column 70 of row 10 lands in group 1 + 1*8 = 9 at byte
                // 4608. The swizzle is 6 | 64 = 70, so the source is byte 4678. Bytes that fall
                // past the input's end stay zero.
                var source = (tileRow + column / 64 * tilesPerColumn) * 512 + swizzle;
                if (source < tiled.Length)
                    result[line * pitch + column] = tiled[source];
            }
        }
        return result;
    }
}
