/*
 * Runs a command-line tool that either checks an output folder for a readable manifest or exports
 * game data into it, writing progress, completion and errors to standard output as lines starting
 * with "@". It exits with 0 on success, 1 on failure and 2 on bad usage.
 */
namespace PokoHex.Extract;

using PokoHex.Parsing;

public static class Program
{
    public static int Main(string[] args)
    {
        // The output folder already holds a readable manifest from an earlier extraction.
        if (args is [ "--check", var cached ])
            return GameDataExporter.ReadManifest(cached) is not null ? 0 : 1;

        // Any other argument count, including "--check" alone, prints usage.
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: pokohex-extract <game dump or romfs> <output folder>");
            Console.Error.WriteLine("       pokohex-extract --check <output folder>");
            return 2;
        }

        try
        {
            // The callback keeps the previous whole percentage here, and -1 makes sure the first
            // call always prints.
            var last = -1;
            GameDataExporter.Export(args[0], args[1], (done, total) =>
            {
                // only report when the whole percentage changes
                var progress = done * 100 / total;
                // Integer division means that with total 400, done values 4 through 7 all give 1,
                // so only the first of them is printed.
                if (progress == last) return;
                last = progress;

                Console.Out.WriteLine($"@progress {done} {total}");
                Console.Out.Flush();
            });
            Console.Out.WriteLine("@done");
            return 0;
        }
        catch (Exception e) when (e is IOException or InvalidDataException
                                     or UnauthorizedAccessException or ArgumentException)
        {
            // Line endings are flattened so each error stays on a single "@error" line.
            Console.Out.WriteLine("@error " + e.Message.ReplaceLineEndings(" "));
            return 1;
        }
    }
}
