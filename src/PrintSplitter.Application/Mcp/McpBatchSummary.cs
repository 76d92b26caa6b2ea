using PrintSplitter.Domain;

namespace PrintSplitter.Application.Mcp;

/// <summary>
/// Lightweight batch description.
/// </summary>
public sealed record McpBatchSummary(
    Guid BatchId,
    string Name,
    BatchStatus Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? FrozenAtUtc,
    int TotalPages,
    int TotalCopies,
    IReadOnlyList<string> PrinterPool);

/// <summary>
/// Child job entry.
/// </summary>
public sealed record McpChildJobSummary(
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
    string? AssignedPrinterId,
    ChildJobStatus Status,
    IReadOnlyList<string> CandidatePrinterIds);
