/*
 * Contract for the printer gateway. It submits jobs, observes them by Windows job id or by
 * document name, reports queued impressions per printer and cancels jobs, and it has a flag that
 * marks a simulated gateway. GatewayJobStatus classifies what is observed, and
 * SubmissionFailureKind classifies why a submission failed. A shutdown participant can hold back
 * new submissions and drain what is already under way.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public enum GatewayJobStatus
{
    Queued,
    Processing,
    CompletedReported,
    FailedAfterAcceptance,
    CancelledConfirmed,
    NotFound,
    Unknown
}

public enum SubmissionFailureKind
{
    None,
    RetryableNotAccepted,
    PermanentNotAccepted,
    Uncertain
}

public interface IPrintGateway
{
    bool IsSimulation { get; }

    Task<PrintSubmissionResult> SubmitAsync(PrintSubmissionRequest request, CancellationToken cancellationToken = default);

    Task<GatewayJobObservation> QueryAsync(
        string printerId,
        int windowsJobId,
        string documentName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lookup by document name returns a list, so the caller must handle zero matches as well as
    /// several jobs that share one name.
    /// </summary>
    Task<IReadOnlyList<GatewayJobObservation>> FindByDocumentNameAsync(
        string printerId,
        string documentName,
        CancellationToken cancellationToken = default);

    Task<long> GetQueuedImpressionsAsync(string printerId, CancellationToken cancellationToken = default);

    Task<bool> CancelAsync(string printerId, int windowsJobId, CancellationToken cancellationToken = default);
}

public interface IPrintShutdownParticipant
{
    /// <summary>
    /// The caller owns the returned IDisposable and is the one that disposes it.
    /// </summary>
    IDisposable SuspendNewSubmissions();
    Task<PrintShutdownDrainResult> DrainAsync(CancellationToken cancellationToken = default);
}
