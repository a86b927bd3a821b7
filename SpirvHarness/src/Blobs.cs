namespace SpirvHarness;

/// <summary>
/// A blob is a file path, or a slice of a corpus pack as "pack path|offset|length".
/// </summary>
internal static class Blobs
{
    public static byte[] Read(string blob)
    {
        var parts = blob.Split('|');
        if (parts.Length != 3)
            return File.ReadAllBytes(blob);
        using var pack = File.OpenRead(parts[0]);
        var data = new byte[int.Parse(parts[2])];
        pack.Position = long.Parse(parts[1]);
        pack.ReadExactly(data);
        return data;
    }

    public static bool Exists(string blob) => File.Exists(blob.Split('|')[0]);
}
