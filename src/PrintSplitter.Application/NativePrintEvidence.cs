/*
 * Holds native print-path observations for one attempt, and the failure counts from the shutdown
 * drain.
 */
namespace PrintSplitter.Application;

public sealed record NativePrintCompletionEvidence(Guid AttemptId, int? WindowsJobId, int Completion, int HResult,
    bool ProtocolFault, bool PayloadClosed, bool CancelRequested, bool ResourcesReleased, DateTimeOffset ObservedAtUtc)
{
    public bool PhysicalOutputConfirmed => false;
    /// <summary>
    /// The job id may be null but must not be zero or negative, and Completion spans 0 to 3.
    /// </summary>
    public void Validate() { if (AttemptId == Guid.Empty || WindowsJobId is <= 0 || Completion is < 0 or > 3 || ObservedAtUtc == default) throw new ArgumentException("NATIVE_EVIDENCE_INVALID"); }
}

public sealed record PrintShutdownDrainResult(int NativeLifetimeFailures, int EvidenceWriteFailures)
{
    public bool CanExit => NativeLifetimeFailures == 0 && EvidenceWriteFailures == 0;
}
