/*
 * Exports item and other pictures as PNG files, driven by an embedded tab-separated list of
 * entries. Each entry names an output set and file, a sprite table, a texture and a sprite name,
 * plus an optional tint colour. UpdateDumps decodes each texture's pages once per group and caches
 * sprite tables across groups. It cuts each sprite from the pages, trims and tints it when a
 * colour is given, and writes it to disk. GetItemMenuIcons uses only the list, not the game files.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;

namespace PokoHex.Parsing;

public static class GamePictureDumper
{
    public sealed record Entry(string Set, string File, uint Table, uint Texture, string Sprite, uint? Color);

    /// <summary>
    /// Loaded once when the class is first used. A missing resource or a malformed line makes that
    /// first use throw.
    /// </summary>
    public static IReadOnlyList<Entry> Entries { get; } = ReadEntries();

    public static int UpdateDumps(string path, string destination, Action<int, int>? progress = null)
    {
        using var assets = new AssetStore(GameItemDumper.GetArchiveFolder(path));
        var sprites = new Dictionary<uint, Dictionary<string, Sprite>>();
        var done = 0;
        // The entries are already sorted by texture, so grouping decodes each texture only once
        // for all of its sprites.
        foreach (var group in Entries.GroupBy(e => e.Texture))
        {
            var pages = GameTexture.ReadPages(assets.Read(group.Key) ?? throw new FileNotFoundException($"The game files are missing texture 0x{group.Key:X8}."));
            foreach (var entry in group)
            {
                // Sprite tables are shared between textures, so they are read once and kept for
                // the whole run.
                if (!sprites.TryGetValue(entry.Table, out var table))
                    sprites[entry.Table] = table = SpriteTable.Read(assets.Read(entry.Table) ?? throw new FileNotFoundException($"The game files are missing sprite table 0x{entry.Table:X8}."));
                if (!table.TryGetValue(entry.Sprite, out var sprite))
                    throw new InvalidDataException($"The game files have no sprite {entry.Sprite}.");

                var image = sprite.Cut(pages);
                // Tinting replaces colour but keeps alpha, so only the sprite's shape remains.
                // Trimming first removes the nearly transparent border.
                if (entry.Color is { } color) image = Tint(Trim(image), color);
                var folder = Path.Combine(destination, "images", entry.Set);
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, $"{entry.File}.png"), PngWriter.Encode(image));
                done++;
                // Reports the running count against the total number of entries after each file is
                // written.
                progress?.Invoke(done, Entries.Count);
            }
        }
        return done;
    }

    public static byte[] GetItemMenuIcons()
    {
        // Holds one 16-bit slot per item id. Each "items" entry stores its own id in its slot, and
        // ids without an icon stay 0.
        var icons = new byte[4600 * 2];
        foreach (var entry in Entries.Where(e => e.Set == "items"))
        {
            // The id is the file name from its sixth character onward. It must be all digits and
            // below 4600, or the parse or the span throws.
            var id = ushort.Parse(entry.File.AsSpan(5), CultureInfo.InvariantCulture);
            BinaryPrimitives.WriteUInt16LittleEndian(icons.AsSpan(id * 2), id);
        }
        return icons;
    }

    /// <summary>
    /// Sets each pixel's red, green and blue to bits 16–23, 8–15 and 0–7 of the colour, leaving
    /// alpha as is. For example, 0x00FF8000 gives 255, 128, 0. The input image's pixels are not
    /// changed.
    /// </summary>
    private static Rgba Tint(Rgba image, uint color)
    {
        var pixels = (byte[])image.Pixels.Clone();
        for (var i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = (byte)(color >> 16);
            pixels[i + 1] = (byte)(color >> 8);
            pixels[i + 2] = (byte)color;
        }
        return new(image.Width, image.Height, pixels);
    }

    private static Rgba Trim(Rgba image)
    {
        // The bounds start inverted so any pixel found pulls them inward, and right stays -1 when
        // nothing is found.
        int left = image.Width, right = -1, top = image.Height, bottom = -1;
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
                if (image.Pixels[(y * image.Width + x) * 4 + 3] > 16)
                {
                    left = Math.Min(left, x); right = Math.Max(right, x);
                    top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                }
        // An image whose alpha never exceeds 16 is returned untouched rather than cropped to
        // nothing.
        return right < 0 ? image : image.Crop(left, top, right - left + 1, bottom - top + 1);
    }

    private static Entry[] ReadEntries()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("PokoHex.Parsing.Data.pictures.tsv")
            ?? throw new InvalidOperationException("The picture list is missing.");
        using var reader = new StreamReader(stream);
        var list = new List<Entry>();
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            // Blank lines and lines starting with '#' are ignored. The columns are set, file, hex
            // table id, hex texture id, sprite name and an optional hex colour.
            if (line.Length == 0 || line[0] == '#') continue;
            var p = line.Split('\t');
            list.Add(new(p[0], p[1], uint.Parse(p[2], NumberStyles.HexNumber),
                uint.Parse(p[3], NumberStyles.HexNumber), p[4],
                p.Length > 5 ? uint.Parse(p[5], NumberStyles.HexNumber) : null));
        }
        // The sort is stable, so entries sharing a texture keep their order from the file.
        return list.OrderBy(e => e.Texture).ToArray();
    }
}
