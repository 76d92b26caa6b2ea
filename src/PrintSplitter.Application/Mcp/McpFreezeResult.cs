using PrintSplitter.Domain;

namespace PrintSplitter.Application.Mcp;

/// <summary>
/// Detailed payload describing a frozen batch and its generated child jobs.
/// </summary>
public sealed record McpFreezeResult(
    Guid BatchId,
    string Name,
    BatchStatus Status,
    DateTimeOffset FrozenAtUtc,
    int SourceCount,
    int ChildJobCount,
    int TotalCopies,
    long TotalImpressions,
    IReadOnlyList<string> PrinterPool);
