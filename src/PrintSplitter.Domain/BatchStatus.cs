/*
 * Lifecycle states of a whole batch, from draft to archived.
 */
namespace PrintSplitter.Domain;

public enum BatchStatus
{
    Draft = 0,
    Frozen = 1,
    Running = 2,
    Paused = 3,
    NeedsAttention = 4,
    CompletedReported = 5,
    Cancelled = 6,
    Archived = 7,
    PartiallyFailed = 8,
    CancellationRequested = 9,
    CancellationInProgress = 10,
    CancellationUnknown = 11,
    CompletedWithErrors = 12
}
