/*
 * Defines one positional record whose members are all init-only and set only through its
 * constructor.
 */
namespace PrintSplitter.Rendering;

/// <summary>
/// Record equality compares Originals by reference, so the same contents in two different list
/// instances still make the records unequal.
/// </summary>
internal sealed record OfficeRuntimeTerminal(
    int Schema,
    string Scope,
    Guid Nonce,
    Guid RequestId,
    string RequestSha256,
    string TicketSha256,
    string PlanSha256,
    OfficeWorkerIdentity Parent,
    OfficeWorkerIdentity Worker,
    int Sequence,
    string Phase,
    DateTimeOffset CompletedUtc,
    IReadOnlyList<OfficeRuntimeOriginal> Originals);
