/*
 * Reads fixed-size name lists from the game archive's text tables and writes them to per-language
 * text files. GetSkillList and GetReactionList differ only in the first entry, name count and
 * array size they pass to ReadTextTable, which adds the language's index to that entry.
 * UpdateDumps calls both for every language, and each call opens the archive anew.
 */
using System.Buffers.Binary;
using System.Text;

namespace PokoHex.Parsing;

public static class GameAbilityDumper
{
    /// <summary>
    /// The value is added to a list's first archive entry, so "fr" reads skills from entry 4942 + 2
    /// = 4944.
    /// </summary>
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
        if (archive.EntryCount != 12298)
            throw new InvalidDataException("The player ability tables are not supported for this game version.");
        byte[] table = archive.Read(first + index)!;
        // A table holds its int32 name count at +0 and the int32 2 at +4, then one 8-byte record
        // per name from +64.
        if (table.Length < 64 + count * 8 || BinaryPrimitives.ReadInt32LittleEndian(table) != count ||
            BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(4)) != 2)
            throw new InvalidDataException("The player ability text table is not supported.");
        string[] result = new string[capacity];
        // Slots past the count stay empty, such as the last 3 of the 64 skill slots.
        Array.Fill(result, string.Empty);
        for (int i = 0; i < count; i++)
        {
            int offset = 64 + i * 8;
            // Offsets count from their own record. With 61 names, a stored 0x1E8 in the first
            // record points to byte 552, the first byte past the records.
            long value = offset + BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(offset));
            if (value < 64 + count * 8 || value >= table.Length)
                throw new InvalidDataException("The ability name offset is invalid.");
            Span<byte> bytes = table.AsSpan((int)value);
            int terminator = bytes.IndexOf((byte)0);
            if (terminator < 0)
                throw new InvalidDataException("The ability name is not terminated.");
            // The strict decoder throws on invalid UTF-8 rather than replacing it.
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
