/*
 * Immutable snapshot of one print attempt, linked to its child job by ChildJobId, carrying status,
 * printer, timing and error text.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application.Mcp;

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
    DateTimeOffset UpdatedAtUtc,
    string ErrorCode,
    string ErrorMessage);
