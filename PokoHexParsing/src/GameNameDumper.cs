/*
 * Produces villager and area name lists for each language from the game's text tables, using
 * GameAbilityDumper's shared reader and language list, and writes them as UTF-8 text dumps.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace PokoHex.Parsing;

public static partial class GameNameDumper
{
    public static string[] GetVillagerList(string path, string language = "en")
    {
        // The list is moved up by four slots, so output slots 0 to 3 are always blank. Loaded
        // names beyond slot 1049 are dropped.
        var loaded = GameAbilityDumper.ReadTextTable(path, language, 2260, 1024, 1024);
        var names = new string[1050];
        Array.Fill(names, "");
        for (var i = 0; i < loaded.Length && i + 4 < names.Length; i++)
            names[i + 4] = loaded[i];
        return names;
    }

    public static string[] GetAreaList(string path, string language = "en")
    {
        var names = GameAbilityDumper.ReadTextTable(path, language, 5086, 32, 32);
        // Strips the markup described by the regex below from every area name, in place.
        for (var i = 0; i < names.Length; i++)
            names[i] = Reading().Replace(names[i], "$1");
        return names;
    }

    public static void UpdateDumps(string path, string destination)
    {
        foreach (var language in GameAbilityDumper.LanguageCodes)
        {
            var folder = Path.Combine(destination, "text", language);
            Directory.CreateDirectory(folder);
            // Each language folder gets a villager file and an area file, both without a
            // byte-order mark.
            File.WriteAllLines(Path.Combine(folder, $"text_villager_{language}.txt"), GetVillagerList(path, language), new UTF8Encoding(false));
            File.WriteAllLines(Path.Combine(folder, $"text_area_{language}.txt"), GetAreaList(path, language), new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// Matches an angle-bracketed tag with a colon and keeps only the text before the colon. For
    /// example, "&lt;abc:def&gt;" becomes "abc". Tags without a colon are left alone.
    /// </summary>
    [GeneratedRegex("<([^:<>]*):[^<>]*>")]
    private static partial Regex Reading();
}
