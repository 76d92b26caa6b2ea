/*
 * Runs a stored print batch from start to a final status. StartAsync takes a per-batch lock,
 * checks the batch status and the physical-submission policy, marks the batch Running and starts a
 * dispatcher loop. Each pass of that loop re-reads the stored snapshot, gives pending copy groups
 * to free printers and starts one lane task per printer. A lane holds a process-wide printer lock
 * while its jobs are handled in order, and jobs the spooler has accepted are polled until their
 * status is final. Pause and cancel work through per-batch in-memory flags that the loop and lanes
 * read between steps, and FinalizeBatchAsync derives the final status from the child job counts.
 */
using System.Collections.Concurrent;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public sealed partial class PrintExecutionService
{
    /// <summary>
    /// Static, so every service instance in the process shares it. It holds one single-permit
    /// semaphore per batch id, which lets only one StartAsync run per batch at a time. Entries are
    /// never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> BatchLocks = new();
    /// <summary>
    /// Process-wide per-printer locks, keyed without regard to case. A lane or recovery monitor
    /// holds one while it works that printer, and AssignPendingJobsAsync reads CurrentCount == 0 as
    /// meaning the printer is busy.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> PrinterLocks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Impressions reserved per printer by running lanes. ProcessLaneAsync adds its lane's volume
    /// on entry and subtracts it on exit, and each assignment pass hands the current value to the
    /// scheduler.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> Reserved = new(StringComparer.OrdinalIgnoreCase);
    private readonly IPrintStore store;
    private readonly ISourceArchive archive;
    private readonly IDocumentRenderer renderer;
    private readonly IPrinterCapabilityProvider capabilityProvider;
    private readonly IPrintGateway gateway;
    private readonly IPrintScheduler scheduler;
    private readonly IPrintSubmissionPolicy? submissionPolicy;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Set by PauseAsync and CancelPendingAsync and cleared by StartAsync. The dispatcher loop, the
    /// lanes, the assignment step and FinalizeBatchAsync all read it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, bool> _pauseRequested;
    /// <summary>
    /// Read only by FinalizeBatchAsync, where it allows a Cancelled result once every child job is
    /// CancelledConfirmed.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, bool> _cancelRequested;
    /// <summary>
    /// PauseAsync takes and at once releases the batch's gate, so it waits for whoever holds the
    /// gate at that moment.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _submissionGates;
    /// <summary>
    /// Observe is fed every pool printer on each assignment pass, and Get is consulted when the
    /// scheduler could not place a group.
    /// </summary>
    private readonly PrinterAvailabilityTracker _availability;

    /// <summary>
    /// Invoked synchronously through Raise from inside the loop, the lanes and the monitors, so a
    /// slow handler delays them.
    /// </summary>
    public event EventHandler<ExecutionProgress>? ProgressChanged;

    public PrintExecutionService(
        IPrintStore store,
        ISourceArchive archive,
        IDocumentRenderer renderer,
        IPrinterCapabilityProvider capabilityProvider,
        IPrintGateway gateway,
        IPrintScheduler scheduler,
        TimeProvider? timeProvider = null,
        IPrintSubmissionPolicy? submissionPolicy = null)
    {
        this.store = store;
        this.archive = archive;
        this.renderer = renderer;
        this.capabilityProvider = capabilityProvider;
        this.gateway = gateway;
        this.scheduler = scheduler;
        this.submissionPolicy = submissionPolicy;
        // An injected TimeProvider controls event timestamps, metric durations and both polling
        // delays (1 s in the loop, 500 ms in the monitor).
        _timeProvider = timeProvider ?? TimeProvider.System;
        _pauseRequested = new();
        _cancelRequested = new();
        _submissionGates = new();
        _availability = new(minimumUnavailableObservations: 3);
    }

    /// <summary>
    /// Only a Frozen, Paused or NeedsAttention batch can start, and any other status throws. The
    /// returned ExecutionResult comes from FinalizeBatchAsync after every lane has ended.
    /// </summary>
    public async Task<ExecutionResult> StartAsync(StartBatchCommand command, CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try, so a cancelled wait propagates without releasing a permit
        // it never took.
        var gate = BatchLocks.GetOrAdd(command.BatchId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Clearing both flags keeps a pause or cancel from an earlier run from stopping this
            // run at once.
            _pauseRequested[command.BatchId] = false;
            _cancelRequested[command.BatchId] = false;
            var initial = await store.GetBatchAsync(command.BatchId, cancellationToken).ConfigureAwait(false)
                ?? throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("Infra.Common.BatchNotFound"));
            if (initial.Batch.Status is not (BatchStatus.Frozen or BatchStatus.Paused or BatchStatus.NeedsAttention))
                throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Format("AppSvc.Exec.InvalidBatchStatusToStart", initial.Batch.Status));
            if (initial.Batch.Status == BatchStatus.Frozen)
            {
                // Quote is point-in-time. Re-check the physical policy before the first
                // start, not when resuming a paused or interrupted batch.
                if (initial.ChildJobs.Any(j => j.Status is ChildJobStatus.Pending or ChildJobStatus.Ready))
                    await EnsurePhysicalPolicyAsync(command, initial, cancellationToken).ConfigureAwait(false);
            }
            // Running must be stored before dispatch, because the loop stops as soon as it reads
            // any other status.
            await store.UpdateBatchStatusAsync(command.BatchId, BatchStatus.Running, cancellationToken).ConfigureAwait(false);
            await RunContinuousLanesAsync(command, initial, cancellationToken).ConfigureAwait(false);
            return await FinalizeBatchAsync(command.BatchId, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None lets the rollback still reach the store when the failure was
            // the caller's own cancellation.
            var current = await store.GetBatchAsync(command.BatchId, CancellationToken.None).ConfigureAwait(false);
            // Only Running is replaced, so a Paused or Cancelled status written meanwhile by
            // PauseAsync or CancelPendingAsync stays. A missing batch gives null here and nothing
            // is written.
            if (current?.Batch.Status == BatchStatus.Running)
            {
                await store.UpdateBatchStatusAsync(command.BatchId, BatchStatus.NeedsAttention, CancellationToken.None).ConfigureAwait(false);
            }
            throw;
        }
        finally
        {
            // Released after the catch has finished its store writes, so the next StartAsync for
            // this batch reads the NeedsAttention status.
            gate.Release();
        }
    }

    /// <summary>
    /// Continuous dispatcher: per-printer workers run in parallel; freed lanes immediately claim ready
    /// jobs from the global queue (respecting part-dependency order and group affinity). Unlike the
    /// earlier round-based loop, no lane ever waits for the slowest lane in the batch.
    /// </summary>
    private async Task RunContinuousLanesAsync(StartBatchCommand command, BatchSnapshot initial, CancellationToken ct)
    {
        // Maps each running lane or monitor task to its printer and copy groups. These become the
        // busy sets that keep assignment away from printers and groups already being worked.
        var active = new Dictionary<Task, LaneWork>();
        try
        {
            // Used only for the recovery lanes. The function is rebuilt from each fresh snapshot
            // below because new replacement links can appear between passes.
            var copyGroup = CopyGroups(initial);
            // Recovery: start a monitor for each received/processing attempt. Do not reprint an
            // accepted Windows job after an application restart.
            foreach (var recovered in initial.ChildJobs.Where(j => j.Status is ChildJobStatus.Submitted or ChildJobStatus.Processing).GroupBy(j => j.AssignedPrinterId, StringComparer.OrdinalIgnoreCase))
            {
                // Ordered by Sequence, so each printer's accepted jobs are followed in the order
                // they were sequenced. GroupBy permits a null printer key, and
                // MonitorRecoveredLaneAsync throws for it.
                var jobs = recovered.OrderBy(j => j.Sequence).ToArray();
                active.Add(MonitorRecoveredLaneAsync(initial, jobs, ct),
                    new LaneWork(recovered.Key, jobs.Select(copyGroup).ToHashSet()));
            }

            // Each pass reaps finished tasks, reloads the batch, stops on pause or a non-Running
            // status, assigns and launches new lanes, then waits until any task finishes or one
            // second passes.
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var done in active.Keys.Where(t => t.IsCompleted).ToArray())
                {
                    active.Remove(done);
                    // Awaiting a finished task rethrows its exception here, so one failed lane
                    // ends the loop and StartAsync marks the batch NeedsAttention.
                    await done.ConfigureAwait(false);
                }

                var snapshot = await store.GetBatchAsync(command.BatchId, ct).ConfigureAwait(false)
                    ?? throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("Infra.Common.BatchNotFound"));
                copyGroup = CopyGroups(snapshot);
                if (_pauseRequested.GetValueOrDefault(command.BatchId) || snapshot.Batch.Status != BatchStatus.Running)
                {
                    // Pause/interrupted: let already-submitted (accepted by the spooler) attempts finish
                    // naturally, but never queue new ones. Resume recovers them later.
                    break;
                }
                // Pending and Ready are the only statuses the assignment step picks up.
                var hasAssignable = snapshot.ChildJobs.Any(j =>
                    j.Status is ChildJobStatus.Pending or ChildJobStatus.Ready);
                // The loop stops when nothing is assignable and no task runs. A job left in any
                // other non-final status makes FinalizeBatchAsync choose NeedsAttention.
                if (!hasAssignable && active.Count == 0)
                {
                    break;
                }
                if (hasAssignable)
                {
                    // The policy is checked on every pass that has work, so a refusal thrown in
                    // the middle of a run also ends in NeedsAttention through StartAsync's catch.
                    await EnsurePhysicalPolicyAsync(command, snapshot, ct).ConfigureAwait(false);
                    // Assign what we can right now; busy lanes are taken into account.
                    var busyPrinters = active.Values.Select(v => v.PrinterId).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Groups already in a lane are excluded from assignment, so one copy group
                    // never runs on two lanes at once.
                    var busyGroups = active.Values.SelectMany(v => v.Groups).ToHashSet();
                    var assigned = await AssignPendingJobsAsync(snapshot, copyGroup, ct, busyPrinters, busyGroups).ConfigureAwait(false);
                    // Assignment removes a printer after giving it one group, so each lane started
                    // here carries a single copy group's jobs.
                    foreach (var lane in assigned.GroupBy(j => j.AssignedPrinterId, StringComparer.OrdinalIgnoreCase))
                    {
                        var jobs = lane.OrderBy(j => j.Sequence).ToArray();
                        active.Add(ProcessLaneAsync(command.BatchId, jobs, command.PhysicalSubmissionAuthorized, ct), new LaneWork(lane.Key, jobs.Select(copyGroup).ToHashSet()));
                    }
                }
                // The delay uses the injected clock and the token. A cancelled token completes the
                // wait, and the next pass then throws. With no active tasks the pass simply waits
                // one second.
                await Task.WhenAny(active.Keys.Append(Task.Delay(TimeSpan.FromSeconds(1), _timeProvider, ct))).ConfigureAwait(false);
            }
        }
        finally
        {
            // Waits for every lane and monitor even after a break or an exception, so the method
            // does not return while a lane still holds a printer lock or a reservation.
            await Task.WhenAll(active.Keys).ConfigureAwait(false);
        }
    }

    /// <summary>Restart-only recovery monitor for jobs already accepted by Windows.</summary>
    private async Task MonitorRecoveredLaneAsync(BatchSnapshot snapshot, IReadOnlyList<PrintChildJob> jobs, CancellationToken ct)
    {
        // All jobs here share one printer through the GroupBy key, so the first job's printer
        // stands for all of them.
        var printerId = jobs[0].AssignedPrinterId
            ?? throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("AppSvc.Exec.RecoveryMissingPrinter"));
        // Uses the same lock as ProcessLaneAsync, so no new lane submits to this printer until the
        // recovered jobs reach a final state.
        var gate = PrinterLocks.GetOrAdd(printerId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            foreach (var job in jobs)
            {
                // The highest AttemptNumber is taken as the current attempt. First throws if the
                // job has no attempt at all.
                var attempt = snapshot.Attempts.Where(a => a.ChildJobId == job.Id)
                    .OrderByDescending(a => a.AttemptNumber).First();
                if (attempt.WindowsJobId == null)
                    throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("AppSvc.Exec.SubmittedMissingJobId"));
                // Sequential on purpose: each monitor call returns only at a final mapping, so the
                // next job is watched only after the previous one ends, even if that ended in
                // NeedsAttention.
                await MonitorAcceptedJobAsync(snapshot.Batch.Id, job, attempt, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Physical-submission policy and beta quote/feasibility gate.</summary>
    private async Task EnsurePhysicalPolicyAsync(StartBatchCommand command, BatchSnapshot snapshot, CancellationToken ct)
    {
        // A simulation gateway skips every check, including the authorization flag.
        if (gateway.IsSimulation)
            return;
        // The order is authorization flag, then presence of a policy, then the policy's own check
        // against this snapshot.
        if (!command.PhysicalSubmissionAuthorized)
            throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("AppSvc.Exec.PhysicalNotAuthorized"));
        if (submissionPolicy == null)
            throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("AppSvc.Exec.BetaNotActivated"));
        await submissionPolicy.EnsureAllowedAsync(snapshot, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets the flag first so the loop and lanes stop taking new jobs. It then waits on the
    /// submission gate and writes Paused only if the batch is still Running. It does not wait for
    /// lanes, and the final Paused also comes from FinalizeBatchAsync when StartAsync ends.
    /// </summary>
    public async Task PauseAsync(Guid batchId, CancellationToken cancellationToken = default)
    {
        _pauseRequested[batchId] = true;
        // GetOrAdd creates a free gate when none exists, so pausing an idle batch does not block.
        var submissionGate = _submissionGates.GetOrAdd(batchId, _ => new SemaphoreSlim(1, 1));
        await submissionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        submissionGate.Release();
        var snapshot = await store.GetBatchAsync(batchId, cancellationToken).ConfigureAwait(false)
            ?? throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("Infra.Common.BatchNotFound"));
        // A Frozen, NeedsAttention or Cancelled batch keeps its status. The flag stays set until the
        // next StartAsync clears it.
        if (snapshot.Batch.Status == BatchStatus.Running)
        {
            await store.UpdateBatchStatusAsync(batchId, BatchStatus.Paused, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Explicitly cancels jobs that have not been submitted to a printer. This deliberately does not
    /// promise to stop a job that the Windows spooler accepted; those remain under observation
    /// until the native observation confirms the terminal state.
    /// </summary>
    public async Task CancelPendingAsync(Guid batchId, CancellationToken cancellationToken = default)
    {
        // The cancel flag lets FinalizeBatchAsync report Cancelled when every child ended
        // CancelledConfirmed.
        _pauseRequested[batchId] = true;
        _cancelRequested[batchId] = true;
        await PauseAsync(batchId, cancellationToken).ConfigureAwait(false);
        var snapshot = await store.GetBatchAsync(batchId, cancellationToken).ConfigureAwait(false)
            ?? throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("Infra.Common.BatchNotFound"));
        // The snapshot is read after the pause, and only Pending or Ready children are cancelled.
        // Children in Preparing, Submitting, Submitted or Processing keep their status.
        foreach (var child in snapshot.ChildJobs.Where(item => item.Status is ChildJobStatus.Pending or ChildJobStatus.Ready))
        {
            // The record copy changes only Status, with one store write and one event per child.
            var cancelled = child with { Status = ChildJobStatus.CancelledConfirmed };
            await store.UpdateChildJobAsync(cancelled, NewEvent(batchId, child.Id, null, "PendingCancelled", PrintSplitter.Domain.Localization.SR.Get("AppSvc.Exec.PendingCancelled")), cancellationToken).ConfigureAwait(false);
        }

        // Re-read so the decision below sees these cancellations plus anything lanes or monitors
        // wrote in the meantime.
        var afterUpdate = await store.GetBatchAsync(batchId, cancellationToken).ConfigureAwait(false);
        // Any FailedConfirmed or Unknown child wins over cancellation, and the batch turns
        // NeedsAttention only from Running or Paused.
        if (afterUpdate?.ChildJobs.Any(item => item.Status is ChildJobStatus.FailedConfirmed or ChildJobStatus.Unknown) == true)
        {
            if (afterUpdate.Batch.Status is BatchStatus.Running or BatchStatus.Paused)
            {
                await store.UpdateBatchStatusAsync(batchId, BatchStatus.NeedsAttention, cancellationToken).ConfigureAwait(false);
            }
        }
        else if (afterUpdate?.ChildJobs.All(item => item.Status is not (ChildJobStatus.Preparing or ChildJobStatus.Submitting or ChildJobStatus.Submitted or ChildJobStatus.Processing)) == true
            && afterUpdate.Batch.Status is BatchStatus.Frozen or BatchStatus.Running or BatchStatus.Paused or BatchStatus.NeedsAttention)
        {
            // Reached only when no child is still in flight. Example: children CompletedReported,
            // CancelledConfirmed, CancelledConfirmed in a Paused batch end Cancelled, while one child still Processing
            // leaves the status for the monitor and FinalizeBatchAsync to settle.
            await store.UpdateBatchStatusAsync(batchId, BatchStatus.Cancelled, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds the list of printers that can take work right now. It then walks pending copy groups
    /// in Sequence order, asks the scheduler for one printer per group, stores that printer on
    /// every job of the group and drops the printer for the rest of the pass. It returns the
    /// assigned jobs, or an empty list after interrupting the batch.
    /// </summary>
    private async Task<IReadOnlyList<PrintChildJob>> AssignPendingJobsAsync(
        BatchSnapshot snapshot,
        Func<PrintChildJob, CopyGroupKey> copyGroup,
        CancellationToken cancellationToken,
        IReadOnlySet<string>? busyPrinters = null,
        IReadOnlySet<CopyGroupKey>? busyGroups = null)
    {
        // A Preparing or Submitting job outside every running lane's groups is owned by no lane in
        // this process, so assignment throws instead of proceeding.
        if (snapshot.ChildJobs.Any(j => (j.Status == ChildJobStatus.Preparing || j.Status == ChildJobStatus.Submitting) && !(busyGroups?.Contains(copyGroup(j)) ?? false)))
            throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("AppSvc.Exec.UnrecoveredJobsExist"));

        var profiles = await capabilityProvider.GetPrintersAsync(cancellationToken).ConfigureAwait(false);
        var profileMap = profiles.ToDictionary(item => item.PrinterId, StringComparer.OrdinalIgnoreCase);
        var existingMetrics = await store.GetPrinterMetricsAsync(cancellationToken).ConfigureAwait(false);
        var metrics = existingMetrics.ToDictionary(item => item.PrinterId, StringComparer.OrdinalIgnoreCase);
        var scheduling = new List<PrinterSchedulingSnapshot>();
        foreach (var printerId in snapshot.Batch.PrinterPool)
        {
            profileMap.TryGetValue(printerId, out var profile);
            // Every pool printer is observed on every pass, with "online and not virtual" as the
            // signal, whether or not it ends up eligible.
            var availability = _availability.Observe(printerId, profile is { IsOnline: true, IsVirtual: false }, _timeProvider.GetUtcNow());
            // A printer is offered only if it is physical, online, eligible in the tracker, has a
            // frozen capability hash that ordinally matches the current one, is not in a lane and
            // its lock is free. A pool printer without a frozen hash is never offered.
            if (profile is
                {
                    IsVirtual: false,
                    IsOnline: true
                } &&
                availability.IsEligible &&
                snapshot.Batch.FrozenCapabilityHashes.TryGetValue(printerId, out var frozenHash) &&
                string.Equals(frozenHash, profile.CapabilityHash, StringComparison.Ordinal) &&
                !(busyPrinters?.Contains(printerId) ?? false) &&
                (!PrinterLocks.TryGetValue(printerId, out var gate) || gate.CurrentCount != 0))
            {
                var queued = await gateway.GetQueuedImpressionsAsync(printerId, cancellationToken).ConfigureAwait(false);
                // A printer with no stored metric is offered with PrinterMetric(id, 0, DefaultRate, null).
                scheduling.Add(new PrinterSchedulingSnapshot(
                    printerId,
                    true,
                    Reserved.GetValueOrDefault(printerId),
                    queued,
                    metrics.GetValueOrDefault(printerId) ?? new PrinterMetric(printerId, 0, PrinterMetric.DefaultRate, null),
                    0,
                    null));
            }
        }

        var result = new List<PrintChildJob>();
        // GroupBy keeps the order of first appearance, so groups are taken by their lowest
        // Sequence and group.First() is that lowest-sequence job.
        foreach (var group in snapshot.ChildJobs
            .Where(j => j.Status is ChildJobStatus.Pending or ChildJobStatus.Ready && !(busyGroups?.Contains(copyGroup(j)) ?? false))
            .OrderBy(job => job.Sequence).GroupBy(copyGroup))
        {
            var child = group.First();
            // Pins are the printers of jobs in this copy group that have an attempt with a spooler
            // job id or a status other than Submitting or FailedBeforeAcceptance. A pinned group may only go
            // back to that printer.
            var pins = snapshot.ChildJobs
                .Where(j => copyGroup(j) == group.Key && snapshot.Attempts.Any(a => a.ChildJobId == j.Id &&
                    (a.WindowsJobId != null || a.Status is not (AttemptStatus.Submitting or AttemptStatus.FailedBeforeAcceptance))))
                .Select(j => j.AssignedPrinterId).Where(p => p != null).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // More than one pin means the group already reached two printers, so assignment
            // throws.
            if (pins.Length > 1)
                throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("AppSvc.Exec.SplitAcrossPrintersBlocked"));
            // The scheduler sees only the first job, so the rest of the group's impressions are
            // added to every candidate's reservation. Example: jobs of 100, 200 and 50 give extra
            // 250, and a printer with 400 reserved is offered as 650. checked throws on overflow.
            var extra = group.Sum(j => j.EstimatedImpressions) - child.EstimatedImpressions;
            // The with-copies leave the scheduling list unchanged for later groups. A pin narrows
            // the candidates to that printer.
            var available = scheduling
                .Where(p => pins.Length == 0 || string.Equals(p.PrinterId, pins[0], StringComparison.OrdinalIgnoreCase))
                .Select(p => p with { ReservedImpressions = checked(p.ReservedImpressions + extra) })
                .ToArray();
            PrinterAssignment assignment;
            try
            {
                // A DomainValidationException from the scheduler is treated as "no printer for
                // this group right now".
                assignment = scheduler.SelectPrinter(child, available);
            }
            catch (DomainValidationException)
            {
                // A compatible candidate (same pin rule, online, matching hash) that is busy in a
                // lane or locked means the group can wait for it.
                var hasBusyCompatible = child.CandidatePrinterIds.Where(id => pins.Length == 0 || string.Equals(id, pins[0], StringComparison.OrdinalIgnoreCase))
                    .Any(id => profileMap.TryGetValue(id, out var profile) && profile.IsOnline &&
                        snapshot.Batch.FrozenCapabilityHashes.GetValueOrDefault(id) == profile.CapabilityHash &&
                        ((busyPrinters?.Contains(id) ?? false) || (PrinterLocks.TryGetValue(id, out var busyGate) && busyGate.CurrentCount == 0)));
                // A candidate that is offline or absent from the capability list but still
                // eligible in the tracker also lets the group wait, unless a pause was requested.
                var hasEligibleOffline = child.CandidatePrinterIds.Where(id => pins.Length == 0 || string.Equals(id, pins[0], StringComparison.OrdinalIgnoreCase))
                    .Any(id => (!profileMap.TryGetValue(id, out var profile) || !profile.IsOnline) && _availability.Get(id).IsEligible);
                // Either case skips only this group and leaves it pending for a later pass, while
                // the remaining groups are still tried.
                if (hasBusyCompatible ||
                    (hasEligibleOffline && !_pauseRequested.GetValueOrDefault(snapshot.Batch.Id)))
                    continue;
                // Otherwise the pass ends. Groups assigned earlier in this pass keep their stored
                // printer but get no lane, and the loop stops on the next pass because the batch
                // is no longer Running.
                await store.UpdateBatchStatusAsync(snapshot.Batch.Id, BatchStatus.NeedsAttention, cancellationToken).ConfigureAwait(false);
                Raise(snapshot.Batch.Id, child.Id, child.Status, 0, snapshot.CountScheduledImpressions(), PrintSplitter.Domain.Localization.SR.Get("AppSvc.Exec.NoCompatibleOnlinePaused"));
                return [];
            }

            // Every job in the group gets the same printer, with one store write and a JobAssigned
            // event each. Statuses are not changed here.
            foreach (var job in group)
            {
                var assigned = job with { AssignedPrinterId = assignment.PrinterId };
                await store.UpdateChildJobAsync(assigned, NewEvent(snapshot.Batch.Id, job.Id, null, "JobAssigned", PrintSplitter.Domain.Localization.SR.Format("AppSvc.Exec.JobAssigned", assignment.PrinterId)), cancellationToken).ConfigureAwait(false);
                result.Add(assigned);
            }
            // Removing the printer allows only one group per printer per pass.
            scheduling.RemoveAll(p => string.Equals(p.PrinterId, assignment.PrinterId, StringComparison.OrdinalIgnoreCase));
            // Once every offered printer is taken, the remaining groups wait for a later pass.
            if (scheduling.Count == 0)
                break;
        }
        return result;
    }

    /// <summary>
    /// Reserves the lane's total impressions, waits for the printer lock and hands the jobs in
    /// order to ProcessJobAsync. It re-reads the batch after each job so that a pause or a
    /// NeedsAttention status stops the lane.
    /// </summary>
    private async Task ProcessLaneAsync(Guid batchId, IReadOnlyList<PrintChildJob> jobs, bool physicalSubmissionAuthorized, CancellationToken cancellationToken)
    {
        var printerId = jobs[0].AssignedPrinterId!;
        var volume = jobs.Sum(j => j.EstimatedImpressions);
        // The reservation is added before the lock wait so concurrent assignment passes already
        // see the load. Example: jobs of 120 and 80 reserve 200, and the finally removes 200.
        Reserved.AddOrUpdate(printerId, volume, (_, old) => old + volume);
        var gate = PrinterLocks.GetOrAdd(printerId, _ => new SemaphoreSlim(1, 1));
        // Tracks whether the wait succeeded, so a cancelled wait never releases a permit.
        var acquired = false;
        try
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            acquired = true;
            foreach (var job in jobs)
            {
                // Checked before each job, so a pause never starts a new job. The jobs left over
                // are not touched here.
                if (_pauseRequested.GetValueOrDefault(batchId)) return;
                await ProcessJobAsync(batchId, job, physicalSubmissionAuthorized, cancellationToken).ConfigureAwait(false);
                var snapshot = await store.GetBatchAsync(batchId, cancellationToken).ConfigureAwait(false);
                // A null snapshot leaves only the pause flag able to stop the lane.
                if (_pauseRequested.GetValueOrDefault(batchId) || snapshot?.Batch.Status == BatchStatus.NeedsAttention) return;
            }
        }
        finally
        {
            if (acquired) gate.Release();
            // Clamped at zero, and a missing key is set to 0.
            Reserved.AddOrUpdate(printerId, 0, (_, old) => Math.Max(0, old - volume));
        }
    }

    /// <summary>
    /// Polls the gateway every 500 ms, maps each observation to an attempt and child status pair,
    /// stores only changes and raises progress on every poll. It returns on reported completion, or
    /// after marking the batch NeedsAttention on a failure, cancellation or lost observation.
    /// </summary>
    private async Task MonitorAcceptedJobAsync(Guid batchId, PrintChildJob job, PrintAttempt attempt, CancellationToken cancellationToken)
    {
        while (true)
        {
            GatewayJobObservation observation;
            try
            {
                // The job id is dereferenced without a check. The recovery path checks it before
                // calling.
                observation = await gateway.QueryAsync(attempt.PrinterId, attempt.WindowsJobId!.Value, attempt.DocumentName, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Queue access severing after acceptance remains Unknown; it is not proof of
                // physical completion, loss or repetition.
                observation = new GatewayJobObservation(attempt.PrinterId, attempt.WindowsJobId, attempt.DocumentName, GatewayJobStatus.Unknown, null, null, _timeProvider.GetUtcNow(), ex.GetType().Name);
            }
            var now = _timeProvider.GetUtcNow();
            // Queued after paper was already produced stays Processing, so a
            // job never reverts to Submitted. Any status not listed, Unknown included,
            // maps to Unknown.
            var mapping = observation.Status switch
            {
                GatewayJobStatus.Queued => attempt.Status == AttemptStatus.Processing ? (AttemptStatus.Processing, ChildJobStatus.Processing) : (AttemptStatus.Submitted, ChildJobStatus.Submitted),
                GatewayJobStatus.Processing => (AttemptStatus.Processing, ChildJobStatus.Processing),
                GatewayJobStatus.CompletedReported => (AttemptStatus.CompletedReported, ChildJobStatus.CompletedReported),
                GatewayJobStatus.FailedAfterAcceptance => (AttemptStatus.FailedAfterAcceptance, ChildJobStatus.FailedConfirmed),
                GatewayJobStatus.CancelledConfirmed => (AttemptStatus.CancelledConfirmed, ChildJobStatus.CancelledConfirmed),
                _ => (AttemptStatus.Unknown, ChildJobStatus.Unknown)
            };
            // Writing only on change keeps repeated identical polls from adding events.
            if (attempt.Status != mapping.Item1 || job.Status != mapping.Item2)
            {
                // A reason is computed only for Unknown, where an exception's type name or
                // the raw status is filtered by QueueObservationReason. Otherwise the earlier
                // ErrorCode is kept.
                var queueReason = mapping.Item1 == AttemptStatus.Unknown ? QueueObservationReason(observation.RawStatus) : null;
                attempt = attempt with { Status = mapping.Item1, UpdatedAtUtc = now, ErrorCode = queueReason ?? attempt.ErrorCode };
                job = job with { Status = mapping.Item2 };
                await store.UpdateAttemptAndChildAsync(attempt, job, NewEvent(batchId, job.Id, attempt.Id, "SpoolerObserved", queueReason == null ? PrintSplitter.Domain.Localization.SR.Format("AppSvc.Exec.WindowsReported", observation.Status) : PrintSplitter.Domain.Localization.SR.Format("AppSvc.Exec.WindowsReportedWithReason", observation.Status, queueReason)), cancellationToken).ConfigureAwait(false);
            }
            // Raised on every poll, even with no change. Missing page counts fall back to 0 and to
            // the estimated impressions.
            Raise(batchId, job.Id, job.Status, observation.PagesPrinted ?? 0, observation.TotalPages ?? job.EstimatedImpressions, observation.Status == GatewayJobStatus.CompletedReported ? PrintSplitter.Domain.Localization.SR.Get("AppSvc.Exec.QueueCompletedReported") : PrintSplitter.Domain.Localization.SR.Format("AppSvc.Exec.QueueStatus", observation.Status));
            if (mapping.Item1 == AttemptStatus.CompletedReported)
            {
                // The metric is updated only when a submission time exists. Example: completion
                // 150 s after submission passes the estimated impressions and a 150 s duration to
                // Observe.
                if (attempt.SubmittedAtUtc is { } submittedAt)
                {
                    var existingMetrics = await store.GetPrinterMetricsAsync(cancellationToken).ConfigureAwait(false);
                    // SingleOrDefault throws if the store holds two metrics whose ids match
                    // without regard to case. A printer with no metric starts from (0, 0.0, null)
                    // here.
                    var metric = existingMetrics.SingleOrDefault(item => string.Equals(item.PrinterId, attempt.PrinterId, StringComparison.OrdinalIgnoreCase))
                        ?? new PrinterMetric(attempt.PrinterId, 0, 0.0, null);
                    await store.UpsertPrinterMetricAsync(metric.Observe(job.EstimatedImpressions, now - submittedAt, now), cancellationToken).ConfigureAwait(false);
                }
                return;
            }
            // These three states end monitoring and interrupt the batch, and the child keeps its
            // mapped status.
            if (mapping.Item1 is AttemptStatus.FailedAfterAcceptance or AttemptStatus.CancelledConfirmed or AttemptStatus.Unknown)
            {
                await store.UpdateBatchStatusAsync(batchId, BatchStatus.NeedsAttention, cancellationToken).ConfigureAwait(false);
                return;
            }
            // Submitted and Processing states poll again after 500 ms on the injected clock.
            await Task.Delay(TimeSpan.FromMilliseconds(500), _timeProvider, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Raw queue values are trusted only when they exactly describe one coarse lifecycle
    /// status or a comma-separated sequence of such statuses. Unknown text is redacted.
    /// </summary>
    private static string QueueObservationReason(string? raw)
    {
        // Known error codes and exception type names pass through unchanged. A null value falls
        // through to PRINT_STATUS_UNCLASSIFIED.
        if (raw is "JOB_NOT_FOUND" or "JOB_IDENTITY_MISMATCH" or "ArgumentNullException" or "NotSupportedException" or "PRINT_STATUS_HANDLER_UNAVAILABLE"
            or "PRINT_STATUS_ACCESS_DENIED" or "PrintJobException" or "ArgumentException" or "PrintQueueException"
            or "PrintServerException" or "PrintSystemException" or "IOException" or "UnauthorizedAccessException"
            or "InvalidOperationException" or "ObjectDisposedException")
            return raw;
        // Only 1 to 128 characters are split, and at most 16 trimmed parts may each be one listed
        // flag. Example: "Printing,Paused" becomes "Printing, Paused", while "Printing, Foo" or a
        // trailing comma gives PRINT_STATUS_UNCLASSIFIED.
        if (raw is { Length: > 0 and <= 128 })
        {
            var parts = raw.Split(',').Select(s => s.Trim()).ToArray();
            if (parts.Length <= 16 && parts.All(s => s is "None" or "Paused" or "Error" or "Deleting" or "Spooling" or "Printing" or "PaperOut" or "Retained" or "Offline" or "Printed" or "Deleted" or "Blocked" or "UserIntervention" or "RenderingLocally" or "Restarted" or "Completed"))
                return string.Join(", ", parts);
        }
        return "PRINT_STATUS_UNCLASSIFIED";
    }

    /// <summary>
    /// Marks the child FailedConfirmed, using errorCode as the event type, then interrupts the batch and
    /// raises progress of 0 out of the child's estimate.
    /// </summary>
    private async Task FailBeforeSubmissionAsync(Guid batchId, PrintChildJob child, string errorCode, string message, CancellationToken cancellationToken)
    {
        var failed = child with { Status = ChildJobStatus.FailedConfirmed };
        await store.UpdateChildJobAsync(failed, NewEvent(batchId, child.Id, null, errorCode, message), cancellationToken).ConfigureAwait(false);
        await store.UpdateBatchStatusAsync(batchId, BatchStatus.NeedsAttention, cancellationToken).ConfigureAwait(false);
        Raise(batchId, child.Id, failed.Status, 0, child.EstimatedImpressions, message);
    }

    private async Task<ExecutionResult> FinalizeBatchAsync(Guid batchId, CancellationToken cancellationToken)
    {
        var snapshot = await store.GetBatchAsync(batchId, cancellationToken).ConfigureAwait(false)
            ?? throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("Infra.Common.BatchNotFound"));
        if (await RetireReplacedAsync(snapshot, cancellationToken).ConfigureAwait(false))
            snapshot = await store.GetBatchAsync(batchId, cancellationToken).ConfigureAwait(false);
        var attention = snapshot.ChildJobs.Count(item => item.Status is ChildJobStatus.FailedConfirmed or ChildJobStatus.Unknown);
        var cancelled = snapshot.ChildJobs.Count(item => item.Status == ChildJobStatus.CancelledConfirmed);
        var completed = snapshot.ChildJobs.Count(item => item.Status is ChildJobStatus.CompletedReported or ChildJobStatus.Retired);
        // Checked in order: any FailedConfirmed or Unknown child gives NeedsAttention. A stored
        // Cancelled, or a cancel request with every child CancelledConfirmed, gives Cancelled. A
        // pause request gives Paused. Any child outside CompletedReported, CancelledConfirmed,
        // Retired and SkippedByUser gives NeedsAttention. All children CancelledConfirmed gives
        // Cancelled, and anything else is CompletedReported.
        // Example: 3 CompletedReported and 2 CancelledConfirmed with no flags give CompletedReported.
        var target = attention > 0
            ? BatchStatus.NeedsAttention
            : snapshot.Batch.Status == BatchStatus.Cancelled || (_cancelRequested.GetValueOrDefault(batchId) && cancelled == snapshot.ChildJobs.Count)
                ? BatchStatus.Cancelled
                : _pauseRequested.GetValueOrDefault(batchId)
                    ? BatchStatus.Paused
                    : snapshot.ChildJobs.Any(item => item.Status is not ChildJobStatus.CompletedReported and not ChildJobStatus.CancelledConfirmed and not ChildJobStatus.Retired and not ChildJobStatus.SkippedByUser)
                        ? BatchStatus.NeedsAttention
                        : cancelled == snapshot.ChildJobs.Count ? BatchStatus.Cancelled : BatchStatus.CompletedReported;
        // The status is written only when it differs from the stored one.
        if (snapshot.Batch.Status != target)
        {
            await store.UpdateBatchStatusAsync(batchId, target, cancellationToken).ConfigureAwait(false);
        }
        // Progress counts impressions of CompletedReported children only, while the completed count in the
        // result also includes Retired.
        Raise(batchId, null, null, snapshot.ChildJobs.Where(item => item.Status == ChildJobStatus.CompletedReported).Sum(item => item.EstimatedImpressions), snapshot.CountScheduledImpressions(), PrintSplitter.Domain.Localization.SR.Format("AppSvc.Exec.BatchFinalStatus", target));
        return new ExecutionResult(batchId, target, completed, attention, cancelled);
    }

    /// <summary>
    /// Retires each FailedConfirmed, CancelledConfirmed or Unknown member of a replacement chain
    /// whose replacement is CompletedReported or Retired. Links are taken newest replacement first,
    /// so a whole chain behind a completed tip retires in one pass. Returns whether any job retired.
    /// </summary>
    private async Task<bool> RetireReplacedAsync(BatchSnapshot snapshot, CancellationToken cancellationToken)
    {
        var jobs = snapshot.ChildJobs.ToDictionary(j => j.Id);
        var retired = false;
        foreach (var link in snapshot.Events.Where(e => e.EventType == "ReplacementLinked")
            .Select(e => System.Text.Json.JsonSerializer.Deserialize<ReplacementLink>(e.Message)!)
            .OrderByDescending(l => jobs[l.ReplacementChildJobId].Sequence))
        {
            var original = jobs[link.OriginalChildJobId];
            if (jobs[link.ReplacementChildJobId].Status is not (ChildJobStatus.CompletedReported or ChildJobStatus.Retired) ||
                original.Status is not (ChildJobStatus.FailedConfirmed or ChildJobStatus.CancelledConfirmed or ChildJobStatus.Unknown))
                continue;
            StateTransitionGuard.Ensure(original.Status, ChildJobStatus.Retired);
            jobs[original.Id] = original with { Status = ChildJobStatus.Retired };
            await store.UpdateChildJobAsync(jobs[original.Id], NewEvent(snapshot.Batch.Id, original.Id, null, "ChildRetired",
                PrintSplitter.Domain.Localization.SR.Format("AppSvc.Exec.ChildRetired", link.ReplacementChildJobId)), cancellationToken).ConfigureAwait(false);
            retired = true;
        }
        return retired;
    }

    /// <summary>
    /// Each event gets a fresh id and a timestamp from the injected clock, and its last field is
    /// null.
    /// </summary>
    private PrintEvent NewEvent(Guid batchId, Guid? childId, Guid? attemptId, string type, string message) =>
        new(Guid.NewGuid(), batchId, childId, attemptId, _timeProvider.GetUtcNow(), type, message, null);
    /// <summary>
    /// Does nothing when there are no subscribers.
    /// </summary>
    private void Raise(Guid batchId, Guid? childId, ChildJobStatus? status, long completed, long total, string message) =>
        ProgressChanged?.Invoke(this, new ExecutionProgress(batchId, childId, status, completed, total, message));
    /// <summary>
    /// Each slice keeps the prefix plus the first 8 hex digits of its id: 12 + 10 + 10 gives a
    /// 32-character name.
    /// </summary>
    private static string BuildDocumentName(Guid batchId, Guid childId, Guid attemptId) =>
        ($"PS-B{batchId:N}")[..12] + $"-C{childId:N}"[..10] + $"-A{attemptId:N}"[..10];

    /// <summary>
    /// Re-print lineage: maximal transitive chains per source+unit, in
    /// insertion order. Only the tip of a chain may submit; every member outside it retires.
    /// </summary>
    private static Func<PrintChildJob, CopyGroupKey> CopyGroups(BatchSnapshot snapshot)
    {
        // ToDictionary throws on duplicate ids.
        var jobs = snapshot.ChildJobs.ToDictionary(j => j.Id);
        var sources = snapshot.Sources.ToDictionary(s => s.Id);
        var parents = new Dictionary<Guid, Guid>();
        // Each ReplacementLinked event carries a JSON ReplacementLink in its message. Malformed
        // JSON throws from the serializer, and a null result throws the corruption error.
        foreach (var e in snapshot.Events.Where(e => e.EventType == "ReplacementLinked"))
        {
            var link = System.Text.Json.JsonSerializer.Deserialize<ReplacementLink>(e.Message)
                ?? throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("AppSvc.Beta.ReprintLinkCorrupted"));
            // A link needs both jobs, an operator reason that is not blank, and identical source,
            // settings, unit, pages and copies. TryAdd runs only after both lookups succeed and
            // rejects a replacement that already has a parent.
            if (!jobs.TryGetValue(link.OriginalChildJobId, out var original) ||
                !jobs.TryGetValue(link.ReplacementChildJobId, out var replacement) ||
                !parents.TryAdd(replacement.Id, original.Id) || string.IsNullOrWhiteSpace(e.OperatorReason) || original.SourceId != replacement.SourceId ||
                original.Settings != replacement.Settings || original.Unit != replacement.Unit ||
                original.PageStart != replacement.PageStart || original.PageEnd != replacement.PageEnd ||
                original.CopyStart != replacement.CopyStart || original.CopyCount != replacement.CopyCount)
                throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("AppSvc.Exec.ReprintLinkInvalid"));
        }
        // generations maps each job id to its generation root. visiting holds the jobs on the
        // current recursion path.
        var generations = new Dictionary<Guid, Guid>();
        var visiting = new HashSet<Guid>();
        // Memoized recursion: a job without a parent has root Guid.Empty, and a replacement
        // inherits its parent's root unless the check below lets it start a generation under its
        // own id.
        Guid Root(PrintChildJob job)
        {
            if (generations.TryGetValue(job.Id, out var known)) return known;
            // Meeting a job that is already on the recursion path means the links form a cycle.
            if (!visiting.Add(job.Id)) throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("AppSvc.Beta.ReprintLinkCycle"));
            var root = Guid.Empty;
            if (parents.TryGetValue(job.Id, out var parentId))
            {
                root = Root(jobs[parentId]);
                // Lineage cannot carry revised geometry or unit: undamaged checkpoints/fragments must
                // remain unambiguously proven over the same exact source interval.
                var source = sources[job.SourceId];
                // sources throws if the job's source is missing. Example: with a 10-page source
                // and no unit, a replacement covering pages 1–10 roots itself. A non-custom unit
                // 1–4 inherits its parent's root, because a unit starting at 1 must end at 10,
                // while unit 5–10 with pages 5–10 roots itself.
                var unitStart = job.Unit?.Start ?? 1;
                var unitEnd = job.Unit?.End ?? source.PageCount;
                if (unitStart >= 1 && unitEnd >= unitStart && unitEnd <= source.PageCount &&
                    job.PageStart == unitStart && job.PageEnd == unitEnd &&
                    job.Unit is null or { Mode: not PrintGroupingMode.CustomPageSets } &&
                    (unitStart != 1 || unitEnd == source.PageCount))
                    root = job.Id;
            }
            visiting.Remove(job.Id);
            generations.Add(job.Id, root);
            return root;
        }
        // All roots are computed up front, so the returned function only looks them up and throws
        // for a job absent from this snapshot.
        foreach (var job in snapshot.ChildJobs) Root(job);
        // Jobs sharing source, copy range, unit key (or "document") and generation share a key,
        // even when their page ranges differ.
        return job => new(job.SourceId, job.CopyStart, job.CopyCount, job.Unit?.Key ?? "document", generations[job.Id]);
    }
    private sealed record LaneWork(string PrinterId, IReadOnlySet<CopyGroupKey> Groups);
    /// <summary>
    /// As a record struct it compares field by field, which GroupBy, the equality checks and the
    /// busy sets rely on.
    /// </summary>
    private readonly record struct CopyGroupKey(Guid Source, int CopyStart, int CopyCount, string Unit, Guid Generation);

    private sealed class GatePermit(SemaphoreSlim gate) : IDisposable
    {
        private int _released;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) gate.Release();
        }
    }
}
