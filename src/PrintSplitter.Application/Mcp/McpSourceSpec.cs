using PrintSplitter.Domain;

namespace PrintSplitter.Application.Mcp;

/// <summary>Client-supplied freeze source. All print settings are explicit so the freeze never depends on UI state.</summary>
public sealed record McpSourceSpec(
    string Path,
    int Copies,
    bool ForceWholeDocument = false,
    string PaperSize = "A4",
    PageOrientation Orientation = PageOrientation.Portrait,
    DuplexMode Duplex = DuplexMode.SimplexOnly,
    PrintColorMode ColorMode = PrintColorMode.Monochrome,
    string? PaperSource = null,
    string? MediaType = null,
    FinishingMode Finishing = FinishingMode.None,
    bool Collate = true);
