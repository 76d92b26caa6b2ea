namespace PrintSplitter.Application.Mcp;

/// <summary>Request to preview (without persisting) how a set of sources would be frozen and split.</summary>
public sealed record McpPlanRequest(
    IReadOnlyList<McpSourceSpec> Sources,
    IReadOnlyList<string> SelectedPrinterIds,
    bool AutoSplit = true,
    int? ChunkSize = null,
    bool UseSimulation = false);

/// <summary>Request to freeze a new batch from client-supplied sources with explicit print settings.</summary>
public sealed record McpFreezeRequest(
    string Name,
    IReadOnlyList<McpSourceSpec> Sources,
    IReadOnlyList<string> SelectedPrinterIds,
    bool AutoSplit = true,
    int? ChunkSize = null,
    bool UseSimulation = false);
