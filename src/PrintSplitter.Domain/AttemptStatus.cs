/*
 * Lifecycle states of one print attempt, from preparation to a final or unknown outcome.
 */
namespace PrintSplitter.Domain;

public enum AttemptStatus
{
    Prepared = 0,
    Submitting = 1,
    Submitted = 2,
    Processing = 3,
    CompletedReported = 4,
    FailedBeforeAcceptance = 5,
    FailedAfterAcceptance = 6,
    CancelledConfirmed = 7,
    Unknown = 8
}
