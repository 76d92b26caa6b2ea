/*
 * Immutable result records that the MCP facade hands back to clients. Each one flattens domain
 * snapshots, previews or execution results into ids, primitive values and read-only lists. They
 * hold no behaviour. The facade does all the sorting, summing and fallback choices before filling
 * them in, so a client sees finished values and never domain objects.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application.Mcp;

/// <summary>
/// ActiveBatchCount counts batches in Frozen, Running or Paused status. PausedBatchCount counts only
/// NeedsAttention batches, not Paused ones. Both are computed from the store's full batch list.
/// </summary>
public sealed record McpStatusSummary(
    string ProductVersion,
    bool SimulationOnly,
    bool McpEnabled,
    string LicenseState,
    string LicenseChannel,
    DateTimeOffset? AuthorizationUntilUtc,
    int ActiveBatchCount,
    int PausedBatchCount);

/// <summary>
/// SourceFileName is empty when the job's source id matches no source in the preview.
/// </summary>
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

/// <summary>
/// The impression and sheet totals are sums of the per-job estimates; for example, jobs of 120 and
/// 80 impressions give 200. IsSimulation is true when the request asked for simulation or the
/// policy forces it.
/// </summary>
public sealed record McpSplitPreviewResult(
    Guid PreviewId,
    bool IsSimulation,
    int SourceCount,
    int ChildJobCount,
    int TotalCopies,
    long EstimatedImpressions,
    long EstimatedSheets,
    IReadOnlyList<string> TargetPrinterIds,
    IReadOnlyList<McpPlannedJobSummary> Jobs);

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
/// FrozenAtUtc falls back to the current clock time when the frozen batch carries no freeze
/// timestamp.
/// </summary>
public sealed record McpFreezeResult(
    Guid BatchId,
    string Name,
    BatchStatus Status,
    DateTimeOffset FrozenAtUtc,
    int SourceCount,
    int ChildJobCount,
    int TotalCopies,
    long EstimatedImpressions,
    IReadOnlyList<string> PrinterPool);

/// <summary>
/// ScheduledImpressions is recounted from the stored batch after the run. If the batch cannot be
/// reloaded, it falls back to the snapshot taken before the run.
/// </summary>
public sealed record McpExecutionSummary(
    Guid BatchId,
    BatchStatus FinalStatus,
    bool IsSimulation,
    int CompletedJobs,
    int AttentionJobs,
    int CancelledJobs,
    long ScheduledImpressions);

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

public sealed record McpAttemptSummary(
    Guid AttemptId,
    Guid ChildJobId,
    int AttemptNumber,
    AttemptStatus Status,
    string DocumentName,
    string PrinterId,
    int? WindowsJobId,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? SubmittedAtUtc,
    DateTimeOffset? UpdatedAtUtc,
    string? ErrorCode,
    string? ErrorMessage);

public sealed record McpEventSummary(
    Guid EventId,
    Guid? ChildJobId,
    Guid? AttemptId,
    DateTimeOffset OccurredAtUtc,
    string EventType,
    string Message,
    string? OperatorReason);

/// <summary>
/// ChildJobs lists every job by sequence, and RecentAttempts lists every attempt oldest first.
/// RecentEvents holds at most 100 events, newest first.
/// </summary>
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
    IReadOnlyList<McpAttemptSummary> RecentAttempts,
    IReadOnlyList<McpEventSummary> RecentEvents);

public sealed record McpExportResult(
    Guid BatchId,
    string FilePath,
    ExportFormat Format,
    long BytesWritten);

/// <summary>
/// A returned result always carries Approved, because a declined or failed approval is raised as an
/// exception instead.
/// </summary>
public sealed record McpPhysicalPrintResult(
    Guid BatchId,
    BatchStatus FinalStatus,
    McpApprovalOutcome Outcome,
    int CompletedJobs,
    int AttentionJobs,
    int CancelledJobs,
    long ScheduledImpressions);

/// <summary>
/// ActiveExecutionFound is true when a running execution handled the request. It is false when the
/// store was updated directly or a fresh service was used.
/// </summary>
public sealed record McpBatchControlResult(
    Guid BatchId,
    BatchStatus PreviousStatus,
    BatchStatus CurrentStatus,
    string Action,
    bool ActiveExecutionFound);

/// <summary>
/// CanReprint is false only for Unknown jobs. The Last* fields come from the attempt
/// with the highest attempt number and are null when the job has no attempts.
/// </summary>
public sealed record McpAttentionItem(
    Guid BatchId,
    string BatchName,
    Guid ChildJobId,
    string SourceFileName,
    int Sequence,
    ChildJobStatus Status,
    string? AssignedPrinterId,
    Guid? LastAttemptId,
    int? LastWindowsJobId,
    string? LastDocumentName,
    string? LastErrorCode,
    string? LastErrorMessage,
    bool CanReprint);

/// <summary>
/// ApprovalOutcome is always Approved in a returned result, since rejections throw before the
/// reprint is created.
/// </summary>
public sealed record McpReprintResult(
    Guid OriginalBatchId,
    Guid OriginalChildJobId,
    Guid NewChildJobId,
    int NewSequence,
    ChildJobStatus NewStatus,
    McpApprovalOutcome ApprovalOutcome);
