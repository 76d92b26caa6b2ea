/*
 * Creates a manual reprint of one finished or failed sub-job. It checks the reason, the batch
 * state and the sub-job state, then adds a copy of the sub-job. The copy has a new id, the next
 * sequence number, no assigned printer and Ready status. The copy is stored together with an event
 * that links the old and new ids and keeps the trimmed reason.
 */
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Application;

public sealed class ReprintService
{
    private readonly IPrintStore _store;
    private readonly TimeProvider _timeProvider;

    public ReprintService(IPrintStore store, TimeProvider? timeProvider = null)
    {
        _store = store;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<PrintChildJob> CreateAsync(Guid batchId, Guid childJobId, string reason, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new DomainValidationException(SR.Get("AppSvc.Reprint.ReasonRequired"));
        }
        var snapshot = await _store.GetBatchAsync(batchId, cancellationToken).ConfigureAwait(false)
            ?? throw new DomainValidationException(SR.Get("Infra.Common.BatchNotFound"));
        var original = snapshot.ChildJobs.SingleOrDefault(item => item.Id == childJobId)
            ?? throw new DomainValidationException(SR.Get("Infra.Common.ChildJobNotFound"));
        // Only batches in CancellationInProgress or Archived are refused; a Cancelled batch still
        // accepts reprints.
        if (snapshot.Batch.Status is BatchStatus.CancellationInProgress or BatchStatus.Archived)
        {
            throw new DomainValidationException(SR.Get("AppSvc.Reprint.BatchStateNotAllowed"));
        }
        // Only terminal sub-job states may be reprinted. Ready, Submitted, Processing and
        // Unknown sub-jobs are rejected.
        if (original.Status is not (ChildJobStatus.CompletedReported or ChildJobStatus.FailedConfirmed or ChildJobStatus.CancelledConfirmed))
        {
            throw new DomainValidationException(SR.Get("AppSvc.Reprint.JobStateNotAllowed"));
        }
        var replacement = original with
        {
            Id = Guid.NewGuid(),
            Sequence = snapshot.ChildJobs.Max(item => item.Sequence) + 1,
            AssignedPrinterId = null,
            Status = ChildJobStatus.Ready
        };
        var @event = new PrintEvent(
            Guid.NewGuid(),
            batchId,
            original.Id,
            null,
            _timeProvider.GetUtcNow(),
            "ManualReprint",
            SR.Format("AppSvc.Reprint.CreatedEvent", original.Id.ToString("D"), replacement.Id.ToString("D")),
            reason.Trim());
        await _store.AddChildJobAsync(replacement, @event, cancellationToken).ConfigureAwait(false);
        return replacement;
    }
}
