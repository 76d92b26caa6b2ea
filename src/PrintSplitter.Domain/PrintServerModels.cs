/*
 * Models one slice of a split print order, deriving output pages, impressions and sheets from its
 * ranges, settings and optional unit, and records each printer submission attempt with whether it
 * may be retried.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PrintSplitter.Domain;

public sealed record PrintChildJob(
    Guid Id,
    Guid BatchId,
    Guid SourceId,
    int Sequence,
    int PageStart,
    int PageEnd,
    int CopyStart,
    int CopyCount,
    PrintSettings Settings,
    IReadOnlyList<string> CandidatePrinterIds,
    string? AssignedPrinterId,
    ChildJobStatus Status,
    PrintUnit? Unit = null)
{
    /// <summary>
    /// Both ends are inclusive, so pages 3 to 7 give 5; checked arithmetic throws on overflow.
    /// </summary>
    public int PageCount => checked(PageEnd - PageStart + 1);

    public int SeparatorPageCount => Unit?.IncludeSeparator == true
        ? Settings.Duplex == DuplexMode.OneSided ? 1 : 2
        : 0;

    public int OutputPageCount => checked(PageCount + (Unit?.BlankPagesAfter ?? 0) + SeparatorPageCount);

    public long EstimatedImpressions => checked((long)OutputPageCount * CopyCount);

    /// <summary>
    /// Two-sided output rounds up to whole sheets: 5 output pages give 3 sheets, and 4 copies give
    /// 12.
    /// </summary>
    public long EstimatedSheets => checked((long)(Settings.Duplex == DuplexMode.OneSided
        ? OutputPageCount
        : (OutputPageCount + 1) / 2) * CopyCount);

    public bool IsCompleteDocument(int sourcePageCount) => PageStart == 1 && PageEnd == sourcePageCount;
}

public sealed record PrintAttempt(
    Guid Id,
    Guid ChildJobId,
    int AttemptNumber,
    AttemptStatus Status,
    string DocumentName,
    string PrinterId,
    int? WindowsJobId,
    string PrintTicketXml,
    string? RenderedSha256,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? SubmittedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    string? ErrorCode,
    string? ErrorMessage)
{
    /// <summary>
    /// Only a failure before acceptance that has no Windows job id qualifies for automatic retry.
    /// </summary>
    public bool CanRetryAutomatically =>
        Status == AttemptStatus.FailedBeforeAcceptance && WindowsJobId is null;
}
