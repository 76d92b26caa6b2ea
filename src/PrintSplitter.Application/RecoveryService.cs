/*
 * Reconciles unfinished print attempts with the spooler, then settles batches left
 * mid-cancellation. Each recovery item is either closed as FailedBeforeAcceptance or looked up through the
 * gateway. MapObservation turns the lookup into new attempt and sub-job states, which are saved
 * with an event. A failed, cancelled or unknown result pushes the batch to PartiallyFailed. A
 * second pass over all batches picks each cancelling batch's final status, and the report counts
 * items seen, reconciled, unknown and completed.
 */
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Application;

public sealed class RecoveryService : IRecoveryService
{
    private readonly IPrintStore _store;
    private readonly IPrintGateway _gateway;
    private readonly TimeProvider _timeProvider;

    public RecoveryService(IPrintStore store, IPrintGateway gateway, TimeProvider? timeProvider = null)
    {
        _store = store;
        _gateway = gateway;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<RecoveryReport> RecoverAsync(CancellationToken cancellationToken = default)
    {
        var items = await _store.GetRecoveryItemsAsync(cancellationToken).ConfigureAwait(false);
        var reconciled = 0;
        var unknown = 0;
        var completed = 0;

        foreach (var item in items)
        {
            // An attempt still preparing with no spooler job id was never handed to the printer.
            // It is closed as FailedBeforeAcceptance without asking the gateway, its sub-job is saved
            // unchanged, and the batch status is not touched.
            if (item.Attempt.Status == AttemptStatus.Prepared && item.Attempt.WindowsJobId is null)
            {
                await _store.UpdateAttemptAndChildAsync(
                    item.Attempt with
                    {
                        Status = AttemptStatus.FailedBeforeAcceptance,
                        UpdatedAtUtc = _timeProvider.GetUtcNow(),
                        ErrorCode = "RECOVERED_BEFORE_SUBMIT"
                    },
                    item.ChildJob,
                    new PrintEvent(
                        Guid.NewGuid(),
                        item.BatchId,
                        item.ChildJob.Id,
                        item.Attempt.Id,
                        _timeProvider.GetUtcNow(),
                        "RecoveryNotSubmitted",
                        SR.Get("AppSvc.Recovery.PreparedNotSubmitted"),
                        null),
                    cancellationToken).ConfigureAwait(false);
                reconciled++;
                continue;
            }

            GatewayJobObservation observation;
            try
            {
                // With a known job id that exact job is queried. Otherwise the printer is searched
                // by document name and only a single match is used. Zero or two matches give an
                // Unknown observation.
                if (item.Attempt.WindowsJobId is { } jobId)
                {
                    observation = await _gateway.QueryAsync(item.Attempt.PrinterId, jobId, item.Attempt.DocumentName, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    var matches = await _gateway.FindByDocumentNameAsync(item.Attempt.PrinterId, item.Attempt.DocumentName, cancellationToken).ConfigureAwait(false);
                    observation = matches.Count == 1 ? matches[0] : UnknownObservation(item);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation stops the whole run; items already saved stay saved.
                throw;
            }
            catch (Exception exception)
            {
                // Any other gateway error becomes an Unknown observation carrying the exception
                // type name, so one failing lookup does not stop the loop.
                observation = UnknownObservation(item) with { RawStatus = exception.GetType().Name };
            }
            var next = MapObservation(item, observation);
            var recoveryEvent = new PrintEvent(
                Guid.NewGuid(),
                item.BatchId,
                item.ChildJob.Id,
                item.Attempt.Id,
                _timeProvider.GetUtcNow(),
                "RecoveryReconciled",
                SR.Format("AppSvc.Recovery.MappedStatus", observation.Status, next.Attempt.Status),
                null);
            await _store.UpdateAttemptAndChildAsync(next.Attempt, next.ChildJob, recoveryEvent, cancellationToken).ConfigureAwait(false);
            reconciled++;
            if (next.Attempt.Status == AttemptStatus.Unknown)
            {
                unknown++;
            }
            // The batch is reread because earlier items in this loop may have changed it. Batches
            // already Cancelled, CancellationUnknown or Archived keep their status.
            if (next.Attempt.Status is AttemptStatus.FailedAfterAcceptance or AttemptStatus.CancelledConfirmed or AttemptStatus.Unknown)
            {
                var updatedBatch = await _store.GetBatchAsync(item.BatchId, cancellationToken).ConfigureAwait(false);
                if (updatedBatch!.Batch.Status is not (BatchStatus.Cancelled or BatchStatus.CancellationUnknown or BatchStatus.Archived))
                {
                    await _store.UpdateBatchStatusAsync(item.BatchId, BatchStatus.PartiallyFailed, cancellationToken).ConfigureAwait(false);
                }
            }
            else if (next.Attempt.Status == AttemptStatus.CompletedReported)
            {
                completed++;
            }
        }

        foreach (var batch in await _store.ListBatchesAsync(cancellationToken).ConfigureAwait(false))
        {
            if (batch.Status is BatchStatus.CancellationRequested or BatchStatus.CancellationInProgress or BatchStatus.PartiallyFailed)
            {
                var snapshot = await _store.GetBatchAsync(batch.Id, cancellationToken).ConfigureAwait(false);
                foreach (var child in snapshot!.ChildJobs.Where(j => j.Status == ChildJobStatus.CancellationRequested))
                {
                    // A cancel-requested sub-job goes back to Ready only if none of its attempts
                    // has a spooler job id or a status past Prepared or FailedBeforeAcceptance.
                    if (!snapshot.Attempts.Any(a => a.ChildJobId == child.Id && (a.WindowsJobId is not null || a.Status is not (AttemptStatus.Prepared or AttemptStatus.FailedBeforeAcceptance))))
                    {
                        await _store.UpdateChildJobAsync(child with { Status = ChildJobStatus.Ready }, new PrintEvent(Guid.NewGuid(), batch.Id, child.Id, null, _timeProvider.GetUtcNow(), "RecoveryPreparing", SR.Get("AppSvc.Recovery.PreparingReset"), null), cancellationToken).ConfigureAwait(false);
                    }
                }
                // The target comes from the snapshot read before those resets. A
                // cancellation-requested, failed or unknown sub-job gives PartiallyFailed,
                // otherwise CancellationRequested, and the two checks below may override it in
                // order.
                var target = snapshot.ChildJobs.Any(j => j.Status is ChildJobStatus.CancellationRequested or ChildJobStatus.FailedConfirmed or ChildJobStatus.Unknown)
                    ? BatchStatus.PartiallyFailed
                    : BatchStatus.CancellationRequested;
                // An empty sub-job list also passes All, so a batch with no sub-jobs gets
                // Cancelled.
                if (snapshot.ChildJobs.All(j => j.Status is ChildJobStatus.CompletedReported or ChildJobStatus.CancelledConfirmed))
                {
                    target = BatchStatus.Cancelled;
                }
                // This check runs last, so it wins. Example: Cancelled and Completed sub-jobs give
                // Cancelled, and so do two Cancelled sub-jobs.
                if (snapshot.ChildJobs.Count > 0 && snapshot.ChildJobs.All(j => j.Status == ChildJobStatus.CancelledConfirmed))
                {
                    target = BatchStatus.Cancelled;
                }
                if (batch.Status != target)
                {
                    // A move from CancellationRequested to Cancelled is written as two updates,
                    // passing through CancellationInProgress first.
                    if (target == BatchStatus.Cancelled && batch.Status == BatchStatus.CancellationRequested)
                    {
                        await _store.UpdateBatchStatusAsync(batch.Id, BatchStatus.CancellationInProgress, cancellationToken).ConfigureAwait(false);
                    }
                    await _store.UpdateBatchStatusAsync(batch.Id, target, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        // Each item handled without an exception counts once as reconciled.
        return new RecoveryReport(items.Count, reconciled, unknown, completed);
    }

    /// <summary>
    /// This is the fallback when the spooler gives no single answer. It keeps the stored job id and
    /// document name and leaves both optional detail fields null.
    /// </summary>
    private GatewayJobObservation UnknownObservation(RecoveryItem item) => new(
        item.Attempt.PrinterId,
        item.Attempt.WindowsJobId,
        item.Attempt.DocumentName,
        GatewayJobStatus.Unknown,
        null,
        null,
        _timeProvider.GetUtcNow(),
        "No unique spooler match");

    private (PrintAttempt Attempt, PrintChildJob ChildJob) MapObservation(RecoveryItem item, GatewayJobObservation observation)
    {
        var now = _timeProvider.GetUtcNow();
        // An attempt already Unknown stays Unknown whatever the gateway reports, with its sub-job
        // unchanged. Only a newly seen job id is filled in, so the attempt is counted as unknown
        // again and again marks the batch PartiallyFailed.
        if (item.Attempt.Status == AttemptStatus.Unknown)
        {
            return (item.Attempt with { WindowsJobId = observation.WindowsJobId ?? item.Attempt.WindowsJobId, UpdatedAtUtc = now }, item.ChildJob);
        }
        // A queued job whose attempt was Processing keeps Processing rather than stepping back to
        // Submitted. Outside the fallback, the observed job id replaces the stored one even when
        // null.
        return observation.Status switch
        {
            GatewayJobStatus.Queued when item.Attempt.Status == AttemptStatus.Processing => (
                item.Attempt with { WindowsJobId = observation.WindowsJobId, UpdatedAtUtc = now },
                item.ChildJob with { Status = ChildJobStatus.Processing }),
            GatewayJobStatus.Queued => (
                item.Attempt with { Status = AttemptStatus.Submitted, WindowsJobId = observation.WindowsJobId, UpdatedAtUtc = now },
                item.ChildJob with { Status = ChildJobStatus.Submitted }),
            GatewayJobStatus.Processing => (
                item.Attempt with { Status = AttemptStatus.Processing, WindowsJobId = observation.WindowsJobId, UpdatedAtUtc = now },
                item.ChildJob with { Status = ChildJobStatus.Processing }),
            GatewayJobStatus.CompletedReported => (
                item.Attempt with { Status = AttemptStatus.CompletedReported, WindowsJobId = observation.WindowsJobId, UpdatedAtUtc = now },
                item.ChildJob with { Status = ChildJobStatus.CompletedReported }),
            GatewayJobStatus.CancelledConfirmed => (
                item.Attempt with { Status = AttemptStatus.CancelledConfirmed, WindowsJobId = observation.WindowsJobId, UpdatedAtUtc = now },
                item.ChildJob with { Status = ChildJobStatus.CancelledConfirmed }),
            GatewayJobStatus.FailedAfterAcceptance => (
                item.Attempt with { Status = AttemptStatus.FailedAfterAcceptance, WindowsJobId = observation.WindowsJobId, UpdatedAtUtc = now },
                item.ChildJob with { Status = ChildJobStatus.FailedConfirmed }),
            _ => (
                item.Attempt with { Status = AttemptStatus.Unknown, WindowsJobId = observation.WindowsJobId ?? item.Attempt.WindowsJobId, UpdatedAtUtc = now },
                item.ChildJob with { Status = ChildJobStatus.Unknown })
        };
    }
}
