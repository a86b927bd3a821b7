/*
 * Reads item names for one language from the game's packed archive and turns them into an
 * id-indexed list or per-language text dumps. ReadItems does the parsing: it finds the archive
 * folder, chooses table layouts by archive version, checks both table headers, then follows each
 * item row's name index into the text table. GetItemList places the names into a fixed 4600-slot
 * array, and UpdateDumps writes one UTF-8 file per supported language. Bad input ends in
 * exceptions rather than partial output.
 */
using System.Buffers.Binary;
using System.Text;
using PokoHex.Core;

namespace PokoHex.Parsing;

public static class GameItemDumper
{
    /// <summary>
    /// Maps each supported language code to its base archive entry for item-name text. ReadItems
    /// adds the version's shift to it before reading.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> ItemNames = new Dictionary<string, int>
    {
        ["en"] = 4454, ["jp"] = 4453, ["de"] = 4457, ["es"] = 4458, ["fr"] = 4455,
        ["it"] = 4456, ["ko"] = 4460, ["zhs"] = 4461, ["zht"] = 4459
    };

    /// <summary>
    /// The slot index is the item id, so line n of a dump is item n. Ids without a name stay "",
    /// and slot 0 holds "(Empty)". Ids come from ReadItems' loop bound of 4600, so they always fit.
    /// </summary>
    public static string[] GetItemList(string path, string language = "en")
    {
        var names = new string[4600];
        Array.Fill(names, "");
        foreach (var item in ReadItems(path, language))
            names[item.Value] = item.Text;
        return names;
    }

    /// <summary>
    /// Opens the archive once per language through GetItemList. Each file gets 4600 lines,
    /// including blank ones, written without a byte-order mark.
    /// </summary>
    public static void UpdateDumps(string path, string destination)
    {
        foreach (var language in ItemNames.Keys)
        {
            var names = GetItemList(path, language);
            var folder = Path.Combine(destination, "text", language);
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, $"text_item_{language}.txt"), names, new UTF8Encoding(false));
        }
    }

    public static ItemInfo[] ReadItems(string path, string language = "en")
    {
        if (!ItemNames.TryGetValue(language, out var textFile))
            throw new ArgumentException("This language is not supported.", nameof(language));

        path = GetArchiveFolder(path);
        using var archive = new GameArchive(path);
        // The archive entry count identifies the game version, which fixes the parameter entry,
        // text entry shift, parameter version, row stride and name field offset. For 12298
        // entries and English the text entry is 4454 + 192 = 4646.
        var (paramFile, textShift, parameterVersion, stride, nameOffset) = archive.EntryCount switch
        {
            11783 => (853, 0, 2, 64, 28),
            12298 => (983, 192, 3, 68, 34),
            _ => throw new InvalidDataException("The game archive version is not supported.")
        };
        var parameters = archive.Read(paramFile);
        var text = archive.Read(textFile + textShift);
        // Both tables start with a 64-byte header: a row count at offset 0 and a version at offset
        // 4. The 64-byte minimum makes those reads safe.
        if (parameters.Length < 64 || text.Length < 64 ||
            BinaryPrimitives.ReadInt32LittleEndian(parameters.AsSpan(4)) != parameterVersion ||
            BinaryPrimitives.ReadInt32LittleEndian(text.AsSpan(4)) != 2)
            throw new InvalidDataException("The item tables are not supported.");

        var parameterCount = BinaryPrimitives.ReadInt32LittleEndian(parameters);
        var textCount = BinaryPrimitives.ReadInt32LittleEndian(text);
        // The parameter table must be exactly header plus 4600 rows. The text table only has to
        // hold its 3001 32-byte entries, since string data follows them.
        if (parameterCount != 4600 || parameters.Length != 64 + parameterCount * stride || textCount != 3001 || text.Length < 64 + textCount * 32)
            throw new InvalidDataException("The item table version is not supported.");

        // Id 0 is added by hand because the loop starts at 1.
        var items = new List<ItemInfo> { new(0, "(Empty)") };
        for (ushort index = 1; index < parameterCount; index++)
        {
            // Each parameter row holds a 16-bit text index at nameOffset. Index 0 or anything past
            // the text table means the item has no name, so the row is skipped.
            var nameIndex = BinaryPrimitives.ReadUInt16LittleEndian(parameters.AsSpan(64 + index * stride + nameOffset));
            if (nameIndex == 0 || nameIndex >= textCount) continue;
            var offset = 64 + nameIndex * 32;
            // Each 32-byte text entry starts with a 32-bit offset relative to that entry itself.
            // For example, nameIndex 5 gives entry offset 224, and a stored 9000 points to byte
            // 9224. This is computed in long so a large stored value cannot wrap before the range
            // check.
            var start = offset + (long)BinaryPrimitives.ReadUInt32LittleEndian(text.AsSpan(offset));
            if (start < 64 + textCount * 32 || start >= text.Length)
                throw new InvalidDataException("The item name offset is invalid.");
            var nameSpan = text.AsSpan((int)start);
            var terminator = nameSpan.IndexOf((byte)0);
            if (terminator < 0)
                throw new InvalidDataException("The item name is not terminated.");
            // Strict decoding throws on invalid UTF-8 instead of inserting replacement characters.
            var name = new UTF8Encoding(false, true).GetString(nameSpan[..terminator]);
            if (name.Length > 0) items.Add(new ItemInfo(index, name));
        }
        return items.ToArray();
    }

    /// <summary>
    /// Accepts either the folder that holds LI_C0_R.IDX or its parent with a romfs subfolder, and
    /// returns whichever matched.
    /// </summary>
    public static string GetArchiveFolder(string path)
    {
        if (File.Exists(Path.Combine(path, "LI_C0_R.IDX"))) return path;
        var romfs = Path.Combine(path, "romfs");
        if (File.Exists(Path.Combine(romfs, "LI_C0_R.IDX"))) return romfs;
        throw new FileNotFoundException("Select the game dump folder containing romfs, or romfs itself.");
    }
}
