namespace SpirvHarness;

/// <summary>
/// The outcome of one translation. Results made with only a status and an error also reach the
/// summary and results.tsv, so every string starts empty and every list empty.
/// </summary>
internal sealed class Result
{
    public string Hash { get; set; } = "";
    public string Group { get; set; } = "";
    public string Stage { get; set; } = "";
    public int Stages { get; set; }
    public string Status { get; set; } = "";
    public double Ms { get; set; }
    public int SpvBytes { get; set; }
    public string Resources { get; set; } = "";
    public List<string> Messages { get; set; } = [];
    public List<string> Unsupported { get; set; } = [];
    public string Reflection { get; set; } = "";
    public string Error { get; set; } = "";
    public string ValError { get; set; } = "";
    public string Queries { get; set; } = "";
}
