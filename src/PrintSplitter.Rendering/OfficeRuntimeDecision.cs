/*
 * Positional records hold an approval decision, launch details, an original file's name and hash,
 * and a consumption entry; the consumption entry repeats the decision's identity fields and adds
 * Phase and DecisionSha256.
 */
namespace PrintSplitter.Rendering;

internal sealed record OfficeRuntimeDecision(
    int Schema,
    Guid Nonce,
    Guid RequestId,
    string RequestSha256,
    string TicketSha256,
    string PlanSha256,
    OfficeWorkerIdentity Parent,
    OfficeWorkerIdentity Worker,
    int Sequence,
    string SnapshotSha256,
    bool Approved,
    string Reason,
    DateTimeOffset RecordedUtc);

internal sealed record OfficeRuntimeLaunch(
    string TicketPath,
    string TicketSha256,
    string RuntimeRoot);

internal sealed record OfficeRuntimeOriginal(string Name, string Sha256);

/// <summary>
/// As a record, two entries compare equal only when every field matches, including ConsumedUtc.
/// </summary>
internal sealed record OfficeRuntimeConsumption(
    int Schema,
    Guid Nonce,
    Guid RequestId,
    string RequestSha256,
    string TicketSha256,
    string PlanSha256,
    OfficeWorkerIdentity Parent,
    OfficeWorkerIdentity Worker,
    int Sequence,
    string Phase,
    string SnapshotSha256,
    string DecisionSha256,
    bool Approved,
    DateTimeOffset ConsumedUtc);
