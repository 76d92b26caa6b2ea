/*
 * Immutable inputs for freezing a split, matching McpPlanRequest plus a Name, with the same
 * defaults.
 */
namespace PrintSplitter.Application.Mcp;

public sealed record McpFreezeRequest(
    string Name,
    IReadOnlyList<McpSourceSpec> Sources,
    IReadOnlyList<string> SelectedPrinterIds,
    int? ChunkSize = null,
    bool AutoSplit = true,
    bool UseSimulation = false);
