namespace SpirvHarness;

/// <summary>
/// One distinct code block of a corpus: where its code, control and GLSLC blobs are, and how many
/// stages use it.
/// </summary>
internal sealed record Job(string Hash, string Group, string CodePath, string CtrlPath, int Stages, string GlslcPath);
