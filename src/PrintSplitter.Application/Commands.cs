/*
 * Records carrying the inputs for freezing, starting and resolving print batches, and the shapes
 * returned after freezing and when reading a batch. Only ResolveUnknownCommand checks itself,
 * through Validate, which callers must invoke before acting on it.
 */
namespace PrintSplitter.Application;

using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

public sealed record FreezeBatchCommand(
    string Name,
    IReadOnlyList<DraftSourceRequest> Sources,
    IReadOnlyList<string> SelectedPrinterIds,
    SplitPolicy Policy,
    IReadOnlyDictionary<string, string>? ReviewedPrinterHashes = null,
    string? ArrayReview = null);

public sealed record ResolveUnknownCommand(
    Guid BatchId,
    Guid ChildJobId,
    Guid AttemptId,
    UnknownResolution Resolution,
    string Reason)
{
    public void Validate()
    {
        // Whitespace-only reasons fail just like null or empty ones.
        if (string.IsNullOrWhiteSpace(Reason))
        {
            throw new DomainValidationException(SR.Get("AppSvc.Commands.UnknownReasonRequired"));
        }
    }
}

/// <summary>
/// Physical submission stays off unless the caller passes true.
/// </summary>
public sealed record StartBatchCommand(Guid BatchId, bool PhysicalSubmissionAuthorized = false);

public sealed record FrozenBatchAggregate(
    PrintBatch Batch,
    IReadOnlyList<PrintSource> Sources,
    IReadOnlyList<PrintChildJob> ChildJobs)
{
    public string? ArrayReview { get; init; }
}

public sealed record BatchSnapshot(
    PrintBatch Batch,
    IReadOnlyList<PrintSource> Sources,
    IReadOnlyList<PrintChildJob> ChildJobs,
    IReadOnlyList<PrintAttempt> Attempts,
    IReadOnlyList<PrintEvent> Events)
{
    /// <summary>
    /// An empty ChildJobs list yields 0.
    /// </summary>
    public long CountScheduledImpressions() => ChildJobs.Sum(job => job.EstimatedImpressions);
}
