/*
 * Describes one planned chunk of a source file: its page and copy range, estimated impressions and
 * sheets, and the printers that can take it.
 */
namespace PrintSplitter.Application.Mcp;

public sealed record McpPlannedJobSummary(
    Guid ChildJobId,
    Guid SourceId,
    string SourceFileName,
    int Sequence,
    int PageStart,
    int PageEnd,
    int CopyStart,
    int CopyCount,
    long EstimatedImpressions,
    long EstimatedSheets,
    IReadOnlyList<string> CandidatePrinterIds);
