/*
 * Bundles one batch's header and totals with lists of child jobs, attempts and events; attempts
 * and events carry ChildJobId to link back.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application.Mcp;

public sealed record McpBatchDetail(
    Guid BatchId,
    string Name,
    BatchStatus Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? FrozenAtUtc,
    int TotalPages,
    int TotalCopies,
    long ScheduledImpressions,
    IReadOnlyList<string> PrinterPool,
    IReadOnlyList<McpChildJobSummary> ChildJobs,
    IReadOnlyList<McpAttemptSummary> Attempts,
    IReadOnlyList<McpEventSummary> RecentEvents);
