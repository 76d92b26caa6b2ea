/*
 * Preview of a split plan: per-chunk summaries plus totals of copies, impressions and sheets.
 */
namespace PrintSplitter.Application.Mcp;

public sealed record McpSplitPreviewResult(
    Guid PreviewId,
    bool IsSimulation,
    int SourceCount,
    int ChildJobCount,
    int TotalCopies,
    long TotalImpressions,
    long TotalSheets,
    IReadOnlyList<string> SelectedPrinterIds,
    IReadOnlyList<McpPlannedJobSummary> ChildJobs);
