/*
 * States of one child job, including user skip and an unresolved unknown state.
 */
namespace PrintSplitter.Domain;

public enum ChildJobStatus
{
    Pending = 0,
    Preparing = 1,
    Ready = 2,
    Submitting = 3,
    Submitted = 4,
    Processing = 5,
    CompletedReported = 6,
    FailedConfirmed = 7,
    CancelledConfirmed = 8,
    Unknown = 9,
    SkippedByUser = 10,
    CancellationRequested = 11,
    Retired = 12
}
