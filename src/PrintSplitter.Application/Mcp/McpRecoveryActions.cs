/*
 * Immutable records that carry the outcome of batch recovery actions: a batch's status change, one
 * child job awaiting attention, and the replacement job created by a reprint.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application.Mcp;

public sealed record McpBatchControlResult(
    Guid BatchId,
    BatchStatus PreviousStatus,
    BatchStatus CurrentStatus,
    string Action,
    bool HadActiveExecution);

/// <summary>
/// LatestAttemptId, WindowsJobId and DocumentName are nullable, so consumers must handle items that
/// carry no attempt details.
/// </summary>
public sealed record McpAttentionItem(
    Guid BatchId,
    string BatchName,
    Guid ChildJobId,
    string SourceFileName,
    int Sequence,
    ChildJobStatus ChildStatus,
    string AssignedPrinterId,
    Guid? LatestAttemptId,
    int? WindowsJobId,
    string? DocumentName,
    string ErrorCode,
    string ErrorMessage,
    bool CanRequestReprint);

/// <summary>
/// Holds both the original and replacement child job ids.
/// </summary>
public sealed record McpReprintResult(
    Guid BatchId,
    Guid OriginalChildJobId,
    Guid ReplacementChildJobId,
    int ReplacementSequence,
    ChildJobStatus Status,
    McpApprovalOutcome ApprovalOutcome);
