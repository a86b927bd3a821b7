using System.Buffers.Binary;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PokoHex.Parsing;

/// <summary>
/// Extracts every dumpable table from a romfs in one pass and writes them to a folder as the
/// exact sidecar files the parsers already understand.
/// </summary>
public static class GameDataExporter
{
    private const string PortraitList = "PokoHex.Parsing.Data.villager_portraits.txt";

    public static void Export(string path, string destination, Action<int, int>? progress = null)
    {
        string dataFolder = GameItemDumper.GetArchiveFolder(path);
        if (!AssetStore.IsPresent(dataFolder))
        {
            throw new FileNotFoundException("The romfs has no asset store (motor_asset_re). Select the complete game dump.");
        }

        // A trailing separator is dropped so the staging folder is a sibling, not a child that
        // the old export's deletion would take with it.
        destination = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination));
        // Export goes to a sibling staging folder so a failed run never leaves a half-written
        // export at the destination.
        string scratch = destination + ".tmp";
        // A leftover staging folder from an interrupted run is cleared so stale files cannot leak
        // into the new manifest.
        if (Directory.Exists(scratch))
        {
            Directory.Delete(scratch, recursive: true);
        }
        Directory.CreateDirectory(scratch);

        GameItemDumper.UpdateDumps(dataFolder, scratch);
        GameAbilityDumper.UpdateDumps(dataFolder, scratch);
        GameNameDumper.UpdateDumps(dataFolder, scratch);
        GameMapDumper.UpdateDumps(dataFolder, scratch);

        // Assumes the dumpers above already created the byte folder; WriteAllBytes does not create
        // directories.
        string byteFolder = Path.Combine(scratch, "byte");
        File.WriteAllBytes(Path.Combine(byteFolder, "map_buildings.bin"), GameBuildingDumper.GetBuildingList(dataFolder));
        File.WriteAllBytes(Path.Combine(byteFolder, "item_paint.bin"), GamePaintDumper.GetPaintList(dataFolder));
        File.WriteAllBytes(Path.Combine(byteFolder, "item_menuicon.bin"), GamePictureDumper.GetItemMenuIcons());
        File.WriteAllBytes(Path.Combine(byteFolder, "villager_portrait.bin"), GetVillagerPortraits());

        GamePictureDumper.UpdateDumps(dataFolder, scratch, progress);

        // The manifest is built from what actually landed on disk, so it lists every file the
        // dumpers produced.
        var manifest = new Manifest(
            Version: 1,
            Text: List(scratch, "text"),
            Byte: List(scratch, "byte"),
            Images: List(scratch, "images")
        );
        File.WriteAllText(
            Path.Combine(scratch, "manifest.json"),
            JsonSerializer.Serialize(manifest, ManifestJson.Default.Manifest));

        // The old export is deleted before the move because Directory.Move fails when the target
        // exists.
        if (Directory.Exists(destination))
        {
            Directory.Delete(destination, recursive: true);
        }
        Directory.Move(scratch, destination);
    }

    /// <summary>
    /// Reads the manifest of a dump, or null if the folder holds no complete dump.
    /// The manifest is the last thing written, so its presence means the folder is usable.
    /// </summary>
    public static Manifest? ReadManifest(string folder)
    {
        string path = Path.Combine(folder, "manifest.json");
        try
        {
            var manifest = JsonSerializer.Deserialize(File.ReadAllText(path), ManifestJson.Default.Manifest);
            // Any other version is treated as no usable dump, forcing a fresh export.
            return manifest?.Version == 1 ? manifest : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // Ordinal and relative so the sidecar keys match the rom-relative paths the parsers expect.
    private static string[] List(string root, string folder) =>
        [.. Directory.EnumerateFiles(Path.Combine(root, folder), "*", SearchOption.AllDirectories)
            .Select(p => Path.GetRelativePath(root, p).Replace('\\', '/'))
            .Order(StringComparer.Ordinal)];

    private static byte[] GetVillagerPortraits()
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(PortraitList)
            ?? throw new InvalidOperationException("The villager portrait list is missing.");
        using var reader = new StreamReader(stream);
        using var output = new MemoryStream();
        Span<byte> bytes = stackalloc byte[2];

        while (reader.ReadLine() is string line)
        {
            // Blank lines and lines starting with '#' are skipped; every other line must parse as
            // a ushort or the export throws.
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }
            // Each entry becomes two little-endian bytes, so "300" is written as 2C 01.
            BinaryPrimitives.WriteUInt16LittleEndian(
                bytes, ushort.Parse(line, CultureInfo.InvariantCulture));
            output.Write(bytes);
        }
        return output.ToArray();
    }

    public sealed record Manifest(int Version, string[] Text, string[] Byte, string[] Images);
}

[JsonSerializable(typeof(GameDataExporter.Manifest))]
internal sealed partial class ManifestJson : JsonSerializerContext;
