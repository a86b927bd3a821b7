using System.Buffers.Binary;
using System.Text;

namespace PokoHex.Parsing;

/// <summary>
/// A named rectangle on one page of a texture.
/// </summary>
public sealed record Sprite(int Page, int X, int Y, int Width, int Height)
{
    public Rgba Cut(IReadOnlyList<Rgba> pages)
    {
        if (Page >= pages.Count)
            throw new InvalidDataException("The sprite's texture page is missing.");
        return pages[Page].Crop(X, Y, Width, Height);
    }
}

public static class SpriteTable
{
    /// <summary>
    /// The game's own sprite table layout is not known here, so this reads the plainest one: a
    /// 64-byte header with the int32 sprite count at +0, then from +64 one 16-byte record per
    /// sprite (uint32 name offset relative to the record, as the text tables store it, then uint16
    /// page, x, y, width and height, and 2 unused bytes), then the NUL-terminated UTF-8 names.
    /// </summary>
    public static Dictionary<string, Sprite> Read(byte[] asset)
    {
        if (asset.Length < 64)
            throw new InvalidDataException("The sprite table is not supported.");
        var count = BinaryPrimitives.ReadInt32LittleEndian(asset);
        // Widened to long so a huge count cannot wrap past the length check.
        var names = 64 + (long)count * 16;
        if (count < 0 || names > asset.Length)
            throw new InvalidDataException("The sprite table is damaged.");
        var sprites = new Dictionary<string, Sprite>();
        for (var i = 0; i < count; i++)
        {
            var offset = 64 + i * 16;
            var record = asset.AsSpan(offset, 16);
            var start = offset + (long)BinaryPrimitives.ReadUInt32LittleEndian(record);
            // Names must lie after the records, so a damaged offset cannot point back into them.
            if (start < names || start >= asset.Length)
                throw new InvalidDataException("The sprite name offset is invalid.");
            var name = asset.AsSpan((int)start);
            var terminator = name.IndexOf((byte)0);
            if (terminator < 0)
                throw new InvalidDataException("The sprite name is not terminated.");
            sprites[new UTF8Encoding(false, true).GetString(name[..terminator])] = new(
                BinaryPrimitives.ReadUInt16LittleEndian(record[4..]), BinaryPrimitives.ReadUInt16LittleEndian(record[6..]),
                BinaryPrimitives.ReadUInt16LittleEndian(record[8..]), BinaryPrimitives.ReadUInt16LittleEndian(record[10..]),
                BinaryPrimitives.ReadUInt16LittleEndian(record[12..]));
        }
        return sprites;
    }
}
