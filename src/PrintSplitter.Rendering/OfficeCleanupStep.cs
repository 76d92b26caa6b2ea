/*
 * Defines one immutable positional record holding an audited cleanup step, which links to engine,
 * worker and process types from the application layer.
 */
using PrintSplitter.Application;

namespace PrintSplitter.Rendering;

/// <summary>
/// Being a record, two steps compare equal only when every member, RecordedUtc included, matches.
/// </summary>
internal sealed record OfficeCleanupStep(
    int Schema,
    string Scope,
    Guid RequestId,
    string RequestSha256,
    OfficeEngineDescriptor Engine,
    OfficeWorkerIdentity Worker,
    OwnedOfficeProcess Native,
    int Sequence,
    string ParentSha256,
    string Operation,
    string Role,
    string State,
    bool? Result,
    string? ExceptionType,
    int? HResult,
    double ElapsedMilliseconds,
    int ThreadId,
    string ApartmentState,
    bool? CollectionAvailable,
    bool? UserControlled,
    int? ExpectedCount,
    int? ObservedCount,
    int? ExitBudgetMilliseconds,
    DateTimeOffset RecordedUtc);
