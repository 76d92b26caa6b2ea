/*
 * Immutable records carrying print work across the application boundary; they hold data only, with
 * no validation or behaviour of their own.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

/// <summary>
/// The last two strings default to null, so callers may omit them.
/// </summary>
public sealed record PrintSubmissionRequest(
    Guid AttemptId,
    string PrinterId,
    string DocumentName,
    RenderedDocument Document,
    PrintSettings Settings,
    int Copies,
    bool PhysicalSubmissionAuthorized,
    string? ValidatedPrintTicketXml = null,
    string? ExpectedCapabilityHash = null);

/// <summary>
/// Nothing here ties the nullable job id or error fields to Accepted.
/// </summary>
public sealed record PrintSubmissionResult(
    bool Accepted,
    int? WindowsJobId,
    SubmissionFailureKind FailureKind,
    string? ErrorCode,
    string? ErrorMessage);

public sealed record GatewayJobObservation(
    string PrinterId,
    int? WindowsJobId,
    string DocumentName,
    GatewayJobStatus Status,
    int? PagesPrinted,
    int? TotalPages,
    DateTimeOffset ObservedAtUtc,
    string RawStatus);

/// <summary>
/// The four counts are separate integers, and no relation between them is enforced here.
/// </summary>
public sealed record RecoveryReport(
    int Examined,
    int Reconciled,
    int MarkedUnknown,
    int CompletedReported);
