/*
 * Holds the allowed status changes for batches, child jobs and print attempts as fixed tables
 * mapping each state to the states it may move to. Each Ensure overload passes its localized
 * entity name and table to one generic check. That check throws InvalidStateTransitionException
 * with the entity and both state names when the move is not listed. No table lists a state as its
 * own destination, so a repeated same-state move is always rejected. Final states map to empty
 * sets, so any move out of them fails.
 */
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Domain;

public static class StateTransitionGuard
{
    public static void Ensure(BatchStatus from, BatchStatus to) =>
        EnsureTransition(SR.Get("Domain.States.Entity.Batch"), from, to, BatchTransitions);

    public static void Ensure(ChildJobStatus from, ChildJobStatus to) =>
        EnsureTransition(SR.Get("Domain.States.Entity.ChildJob"), from, to, ChildTransitions);

    public static void Ensure(AttemptStatus from, AttemptStatus to) =>
        EnsureTransition(SR.Get("Domain.States.Entity.PrintAttempt"), from, to, AttemptTransitions);

    private static void EnsureTransition<T>(string entity, T from, T to, IReadOnlyDictionary<T, IReadOnlySet<T>> transitions) where T : struct, Enum
    {
        // A from-state missing from the table is rejected the same way as an unlisted destination.
        if (!transitions.TryGetValue(from, out var destinations) || !destinations.Contains(to))
            throw new InvalidStateTransitionException(entity, from.ToString(), to.ToString());
    }

    private static IReadOnlySet<T> Set<T>(params T[] values) => new HashSet<T>(values);
    /// <summary>
    /// A batch must be frozen before it runs. Running, Paused and NeedsAttention may move among
    /// each other, except that Paused cannot go straight to CompletedReported. NeedsAttention goes
    /// to Paused when a run that was asked to pause ends. CompletedReported and Cancelled lead only to
    /// Archived, which is final. RecoveryService marks a running, paused or attention batch with a
    /// failed, cancelled or unknown attempt PartiallyFailed, and settles PartiallyFailed and the
    /// cancellation states among themselves (CancellationRequested reaches Cancelled through
    /// CancellationInProgress).
    /// </summary>
    private static readonly IReadOnlyDictionary<BatchStatus, IReadOnlySet<BatchStatus>> BatchTransitions = new Dictionary<BatchStatus, IReadOnlySet<BatchStatus>>
    {
        [BatchStatus.Draft] = Set(BatchStatus.Frozen, BatchStatus.Cancelled),
        [BatchStatus.Frozen] = Set(BatchStatus.Running, BatchStatus.Cancelled),
        [BatchStatus.Running] = Set(BatchStatus.Paused, BatchStatus.NeedsAttention, BatchStatus.CompletedReported, BatchStatus.Cancelled, BatchStatus.PartiallyFailed),
        [BatchStatus.Paused] = Set(BatchStatus.Running, BatchStatus.NeedsAttention, BatchStatus.Cancelled, BatchStatus.PartiallyFailed),
        [BatchStatus.NeedsAttention] = Set(BatchStatus.Running, BatchStatus.Paused, BatchStatus.CompletedReported, BatchStatus.Cancelled, BatchStatus.PartiallyFailed),
        [BatchStatus.PartiallyFailed] = Set(BatchStatus.CancellationRequested, BatchStatus.Cancelled, BatchStatus.CancellationUnknown),
        [BatchStatus.CancellationRequested] = Set(BatchStatus.PartiallyFailed, BatchStatus.CancellationInProgress, BatchStatus.CancellationUnknown),
        [BatchStatus.CancellationInProgress] = Set(BatchStatus.PartiallyFailed, BatchStatus.CancellationRequested, BatchStatus.Cancelled, BatchStatus.CancellationUnknown),
        [BatchStatus.CompletedReported] = Set(BatchStatus.Archived),
        [BatchStatus.Cancelled] = Set(BatchStatus.Archived),
        [BatchStatus.Archived] = Set<BatchStatus>()
    };
    /// <summary>
    /// A child job may step back before submission is confirmed (Preparing to Pending, Ready to
    /// Preparing, Submitting to Ready). An Unknown job can only be settled as CompletedReported or
    /// SkippedByUser, or retire once the reprint replacing it is CompletedReported, as a
    /// FailedConfirmed or CancelledConfirmed job does. Skipping is allowed only from Pending or Unknown.
    /// </summary>
    private static readonly IReadOnlyDictionary<ChildJobStatus, IReadOnlySet<ChildJobStatus>> ChildTransitions = new Dictionary<ChildJobStatus, IReadOnlySet<ChildJobStatus>>
    {
        [ChildJobStatus.Pending] = Set(ChildJobStatus.Preparing, ChildJobStatus.FailedConfirmed, ChildJobStatus.CancelledConfirmed, ChildJobStatus.SkippedByUser),
        [ChildJobStatus.Preparing] = Set(ChildJobStatus.Pending, ChildJobStatus.Ready, ChildJobStatus.FailedConfirmed, ChildJobStatus.CancelledConfirmed),
        [ChildJobStatus.Ready] = Set(ChildJobStatus.Preparing, ChildJobStatus.Submitting, ChildJobStatus.FailedConfirmed, ChildJobStatus.CancelledConfirmed),
        [ChildJobStatus.Submitting] = Set(ChildJobStatus.Ready, ChildJobStatus.Submitted, ChildJobStatus.Processing, ChildJobStatus.CompletedReported, ChildJobStatus.FailedConfirmed, ChildJobStatus.CancelledConfirmed, ChildJobStatus.Unknown),
        [ChildJobStatus.Submitted] = Set(ChildJobStatus.Processing, ChildJobStatus.CompletedReported, ChildJobStatus.FailedConfirmed, ChildJobStatus.CancelledConfirmed, ChildJobStatus.Unknown),
        [ChildJobStatus.Processing] = Set(ChildJobStatus.CompletedReported, ChildJobStatus.FailedConfirmed, ChildJobStatus.CancelledConfirmed, ChildJobStatus.Unknown),
        [ChildJobStatus.Unknown] = Set(ChildJobStatus.CompletedReported, ChildJobStatus.SkippedByUser, ChildJobStatus.Retired),
        [ChildJobStatus.CompletedReported] = Set<ChildJobStatus>(),
        [ChildJobStatus.FailedConfirmed] = Set(ChildJobStatus.Retired),
        [ChildJobStatus.CancelledConfirmed] = Set(ChildJobStatus.Retired),
        [ChildJobStatus.SkippedByUser] = Set<ChildJobStatus>(),
        [ChildJobStatus.Retired] = Set<ChildJobStatus>()
    };
    /// <summary>
    /// Attempts never move backwards, and Unknown is final here, unlike for child jobs.
    /// FailedBeforeAcceptance is reachable only from Prepared or Submitting. A Prepared attempt
    /// cannot be cancelled.
    /// </summary>
    private static readonly IReadOnlyDictionary<AttemptStatus, IReadOnlySet<AttemptStatus>> AttemptTransitions = new Dictionary<AttemptStatus, IReadOnlySet<AttemptStatus>>
    {
        [AttemptStatus.Prepared] = Set(AttemptStatus.Submitting, AttemptStatus.FailedBeforeAcceptance),
        [AttemptStatus.Submitting] = Set(AttemptStatus.Submitted, AttemptStatus.Processing, AttemptStatus.CompletedReported, AttemptStatus.FailedBeforeAcceptance, AttemptStatus.FailedAfterAcceptance, AttemptStatus.CancelledConfirmed, AttemptStatus.Unknown),
        [AttemptStatus.Submitted] = Set(AttemptStatus.Processing, AttemptStatus.CompletedReported, AttemptStatus.FailedAfterAcceptance, AttemptStatus.CancelledConfirmed, AttemptStatus.Unknown),
        [AttemptStatus.Processing] = Set(AttemptStatus.CompletedReported, AttemptStatus.FailedAfterAcceptance, AttemptStatus.CancelledConfirmed, AttemptStatus.Unknown),
        [AttemptStatus.CompletedReported] = Set<AttemptStatus>(),
        [AttemptStatus.FailedBeforeAcceptance] = Set<AttemptStatus>(),
        [AttemptStatus.FailedAfterAcceptance] = Set<AttemptStatus>(),
        [AttemptStatus.CancelledConfirmed] = Set<AttemptStatus>(),
        [AttemptStatus.Unknown] = Set<AttemptStatus>()
    };
}
