/*
 * Immutable inputs for planning a split across the selected printers; when omitted, ChunkSize is
 * null, AutoSplit is on and UseSimulation is off.
 */
namespace PrintSplitter.Application.Mcp;

public sealed record McpPlanRequest(
    IReadOnlyList<McpSourceSpec> Sources,
    IReadOnlyList<string> SelectedPrinterIds,
    int? ChunkSize = null,
    bool AutoSplit = true,
    bool UseSimulation = false);
