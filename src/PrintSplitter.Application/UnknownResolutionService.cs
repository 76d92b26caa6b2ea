/*
 * Settles a child print job that was left in an unknown printer state by an indeterminate attempt.
 * It either queues a fresh copy or closes the original as printed or skipped. ResolveAsync
 * validates the command and loads the batch, the child and the matching attempt. It then writes
 * exactly one store change together with an audit event that carries the trimmed reason.
 */
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Application;

public sealed class UnknownResolutionService
{
    private IPrintStore _store;
    private readonly TimeProvider _timeProvider;
    public UnknownResolutionService(IPrintStore store, TimeProvider? timeProvider = null) { _store = store; _timeProvider = timeProvider ?? TimeProvider.System; }
    public async Task ResolveAsync(ResolveUnknownCommand command, CancellationToken cancellationToken = default)
    {
        command.Validate();
        var batch = await _store.GetBatchAsync(command.BatchId, cancellationToken).ConfigureAwait(false) ?? throw new DomainValidationException(SR.Get("Infra.Common.BatchNotFound"));
        var child = batch.ChildJobs.SingleOrDefault(item => item.Id == command.ChildJobId) ?? throw new DomainValidationException(SR.Get("Infra.Common.ChildJobNotFound"));
        // The attempt must belong to this child. An attempt ID from another child in the batch is
        // reported as not found.
        var attempt = batch.Attempts.SingleOrDefault(item => item.Id == command.AttemptId && item.ChildJobId == child.Id) ?? throw new DomainValidationException(SR.Get("Infra.Common.AttemptNotFound"));
        if (child.Status != ChildJobStatus.Unknown || attempt.Status != AttemptStatus.Unknown) throw new DomainValidationException(SR.Get("AppSvc.Unknown.OnlyUnknownAllowed"));
        var now = _timeProvider.GetUtcNow();
        var eventType = command.Resolution.ToString();
        // For a reprint, the original keeps its unknown status and only a new job is added.
        if (command.Resolution == UnknownResolution.Reprint)
        {
            var replacement = child with
            {
                Id = Guid.NewGuid(),
                // A new physical-copy identity must not inherit assignment
                // or status from the UNKNOWN occurrence.
                AssignedPrinterId = null,
                Status = ChildJobStatus.Ready,
                Sequence = batch.ChildJobs.Max(item => item.Sequence) + 1
            };
            await _store.AddChildJobAsync(replacement, NewEvent(command, child, attempt, now, eventType, SR.Get("AppSvc.Unknown.CreatedReprintEvent")), cancellationToken).ConfigureAwait(false);
            return;
        }
        // Any resolution other than confirmed printed or a reprint closes the job as
        // SkippedByUser.
        var resolved = command.Resolution == UnknownResolution.MarkCompleted ? ChildJobStatus.CompletedReported : ChildJobStatus.SkippedByUser;
        StateTransitionGuard.Ensure(child.Status, resolved);
        await _store.UpdateChildJobAsync(child with { Status = resolved }, NewEvent(command, child, attempt, now, eventType, SR.Format("AppSvc.Unknown.ResolvedEvent", resolved)), cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// The event uses the enum name of the resolution as its type and the time from the injected
    /// time provider.
    /// </summary>
    private static PrintEvent NewEvent(ResolveUnknownCommand command, PrintChildJob child, PrintAttempt attempt, DateTimeOffset now, string eventType, string message) => new(Guid.NewGuid(), command.BatchId, child.Id, attempt.Id, now, eventType, message, command.Reason.Trim());
}
