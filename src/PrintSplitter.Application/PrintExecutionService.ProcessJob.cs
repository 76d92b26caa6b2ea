/*
 * The per-job step of a lane. ProcessJobAsync re-reads the job, verifies its archived source and
 * the printer's frozen capability hash, renders the job and builds its validated ticket, then
 * submits under the batch's submission gate, which PauseAsync waits on. An accepted job is
 * followed by MonitorAcceptedJobAsync; a refusal before acceptance is retried on the
 * AutomaticRetryPolicy delays and then fails the job; an uncertain outcome leaves the job Unknown.
 */
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Application;

public sealed partial class PrintExecutionService
{
    private async Task ProcessJobAsync(Guid batchId, PrintChildJob job, bool physicalSubmissionAuthorized, CancellationToken cancellationToken)
    {
        while (true)
        {
            var snapshot = await store.GetBatchAsync(batchId, cancellationToken).ConfigureAwait(false)
                ?? throw new DomainValidationException(SR.Get("Infra.Common.BatchNotFound"));
            var child = snapshot.ChildJobs.Single(item => item.Id == job.Id);
            // A job cancelled or handled since the lane was formed is left as it is.
            if (child.Status is not (ChildJobStatus.Pending or ChildJobStatus.Ready)) return;
            var printerId = child.AssignedPrinterId ?? job.AssignedPrinterId!;
            var source = snapshot.Sources.Single(item => item.Id == child.SourceId);
            var attemptNumber = snapshot.Attempts.Where(a => a.ChildJobId == child.Id).Select(a => a.AttemptNumber).DefaultIfEmpty(0).Max() + 1;
            child = child with { Status = ChildJobStatus.Preparing, AssignedPrinterId = printerId };
            await store.UpdateChildJobAsync(child, NewEvent(batchId, child.Id, null, "JobPreparing", SR.Format("AppSvc.Exec.QueueStatus", child.Status)), cancellationToken).ConfigureAwait(false);

            PrintAttempt attempt;
            RenderedDocument rendered;
            string capabilityHash;
            try
            {
                if (!await archive.VerifyAsync(source.ArchivePath, source.Sha256, cancellationToken).ConfigureAwait(false))
                {
                    await FailBeforeSubmissionAsync(batchId, child, "SOURCE_VERIFICATION_FAILED", SR.Get("Infra.SourceArchive.HashMismatch"), cancellationToken).ConfigureAwait(false);
                    return;
                }
                // The printer must still report the capability hash frozen with the batch.
                var profile = (await capabilityProvider.GetPrintersAsync(cancellationToken).ConfigureAwait(false))
                    .FirstOrDefault(p => string.Equals(p.PrinterId, printerId, StringComparison.OrdinalIgnoreCase));
                if (profile is null || !snapshot.Batch.FrozenCapabilityHashes.TryGetValue(printerId, out var frozenHash)
                    || !string.Equals(frozenHash, profile.CapabilityHash, StringComparison.Ordinal))
                {
                    await FailBeforeSubmissionAsync(batchId, child, "PRINTER_CAPABILITY_CHANGED", SR.Get("AppSvc.Freeze.CapabilitiesChanged"), cancellationToken).ConfigureAwait(false);
                    return;
                }
                capabilityHash = profile.CapabilityHash;
                var attemptId = Guid.NewGuid();
                // Renders go under the batch folder, beside its archived sources.
                var outputDirectory = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(source.ArchivePath))!, "renders", attemptId.ToString("N"));
                rendered = await renderer.RenderAsync(new RenderRequest(source, child, outputDirectory), cancellationToken).ConfigureAwait(false);
                var ticket = await capabilityProvider.CreateValidatedPrintTicketXmlAsync(printerId, child.Settings, child.CopyCount, cancellationToken).ConfigureAwait(false);
                var now = _timeProvider.GetUtcNow();
                attempt = new PrintAttempt(attemptId, child.Id, attemptNumber, AttemptStatus.Prepared, BuildDocumentName(batchId, child.Id, attemptId),
                    printerId, null, ticket, rendered.Sha256, now, null, now, null, null);
                child = child with { Status = ChildJobStatus.Ready };
                await store.AddAttemptAsync(attempt, NewEvent(batchId, child.Id, attempt.Id, "AttemptPrepared", SR.Format("AppSvc.Exec.QueueStatus", attempt.Status)), cancellationToken).ConfigureAwait(false);
                await store.UpdateChildJobAsync(child, null, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (child.Status == ChildJobStatus.Preparing)
            {
                // Preparation steps back to Pending, so the job is assigned again on the next run.
                await store.UpdateChildJobAsync(child with { Status = ChildJobStatus.Pending }, NewEvent(batchId, child.Id, null, "RecoveryPreparing", SR.Get("AppSvc.Recovery.PreparingReset")), CancellationToken.None).ConfigureAwait(false);
                throw;
            }
            catch (Exception ex) when (child.Status == ChildJobStatus.Preparing)
            {
                await FailBeforeSubmissionAsync(batchId, child, ex is DomainValidationException ? "PREPARATION_FAILED" : ex.GetType().Name, ex.Message, cancellationToken).ConfigureAwait(false);
                return;
            }

            PrintSubmissionResult result;
            var gate = _submissionGates.GetOrAdd(batchId, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            using (new GatePermit(gate))
            {
                // A pause asked for while the job was prepared stops it here: the attempt is closed
                // unsent and the job stays Ready for the next run.
                if (_pauseRequested.GetValueOrDefault(batchId))
                {
                    attempt = attempt with { Status = AttemptStatus.FailedBeforeAcceptance, UpdatedAtUtc = _timeProvider.GetUtcNow(), ErrorCode = "PAUSED_BEFORE_SUBMISSION" };
                    await store.UpdateAttemptAndChildAsync(attempt, child, NewEvent(batchId, child.Id, attempt.Id, "RecoveryPreparing", SR.Get("AppSvc.Recovery.PreparingReset")), cancellationToken).ConfigureAwait(false);
                    return;
                }
                attempt = attempt with { Status = AttemptStatus.Submitting, UpdatedAtUtc = _timeProvider.GetUtcNow() };
                child = child with { Status = ChildJobStatus.Submitting };
                await store.UpdateAttemptAndChildAsync(attempt, child, NewEvent(batchId, child.Id, attempt.Id, "Submitting", SR.Format("AppSvc.Exec.QueueStatus", child.Status)), cancellationToken).ConfigureAwait(false);
                try
                {
                    result = await gateway.SubmitAsync(new PrintSubmissionRequest(attempt.Id, printerId, attempt.DocumentName, rendered, child.Settings,
                        child.CopyCount, physicalSubmissionAuthorized, attempt.PrintTicketXml, capabilityHash), cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A call that failed after it may have reached the spooler proves nothing either way.
                    result = new PrintSubmissionResult(false, null, SubmissionFailureKind.Uncertain, ex.GetType().Name, SR.Get("WinPrint.Gateway.UncertainNoRetry"));
                }
                var now = _timeProvider.GetUtcNow();
                if (result.Accepted && result.WindowsJobId is not null)
                {
                    attempt = attempt with { Status = AttemptStatus.Submitted, WindowsJobId = result.WindowsJobId, SubmittedAtUtc = now, UpdatedAtUtc = now };
                    child = child with { Status = ChildJobStatus.Submitted };
                    await store.UpdateAttemptAndChildAsync(attempt, child, NewEvent(batchId, child.Id, attempt.Id, "SubmissionAccepted", SR.Format("AppSvc.Exec.WindowsReported", GatewayJobStatus.Queued)), cancellationToken).ConfigureAwait(false);
                    Raise(batchId, child.Id, child.Status, 0, child.EstimatedImpressions, SR.Format("AppSvc.Exec.QueueStatus", GatewayJobStatus.Queued));
                }
                else if (result.FailureKind is SubmissionFailureKind.RetryableNotAccepted or SubmissionFailureKind.PermanentNotAccepted)
                {
                    attempt = attempt with { Status = AttemptStatus.FailedBeforeAcceptance, UpdatedAtUtc = now, ErrorCode = result.ErrorCode, ErrorMessage = result.ErrorMessage };
                    child = child with { Status = ChildJobStatus.Ready };
                    await store.UpdateAttemptAndChildAsync(attempt, child, NewEvent(batchId, child.Id, attempt.Id, result.ErrorCode ?? "SubmissionRefused", result.ErrorMessage ?? SR.Format("AppSvc.Exec.QueueStatus", attempt.Status)), cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // Uncertain, or accepted without a job id: the outcome is unknown and the job is
                    // never sent again automatically.
                    attempt = attempt with { Status = AttemptStatus.Unknown, WindowsJobId = result.WindowsJobId, UpdatedAtUtc = now, ErrorCode = result.ErrorCode, ErrorMessage = result.ErrorMessage };
                    child = child with { Status = ChildJobStatus.Unknown };
                    await store.UpdateAttemptAndChildAsync(attempt, child, NewEvent(batchId, child.Id, attempt.Id, result.ErrorCode ?? "SubmissionUncertain", result.ErrorMessage ?? SR.Get("WinPrint.Gateway.UncertainNoRetry")), cancellationToken).ConfigureAwait(false);
                    await store.UpdateBatchStatusAsync(batchId, BatchStatus.NeedsAttention, cancellationToken).ConfigureAwait(false);
                    Raise(batchId, child.Id, child.Status, 0, child.EstimatedImpressions, attempt.ErrorMessage ?? SR.Get("WinPrint.Gateway.UncertainNoRetry"));
                    return;
                }
            }

            if (attempt.Status == AttemptStatus.Submitted)
            {
                await MonitorAcceptedJobAsync(batchId, child, attempt, cancellationToken).ConfigureAwait(false);
                return;
            }
            // Only a retryable refusal is tried again, after the policy's delay and unless a pause
            // came in; otherwise the job fails and the batch needs attention.
            if (result.FailureKind == SubmissionFailureKind.RetryableNotAccepted && AutomaticRetryPolicy.GetDelay(attempt) is { } delay
                && !_pauseRequested.GetValueOrDefault(batchId))
            {
                await Task.Delay(delay, _timeProvider, cancellationToken).ConfigureAwait(false);
                continue;
            }
            await FailBeforeSubmissionAsync(batchId, child, attempt.ErrorCode ?? "SUBMISSION_REFUSED", attempt.ErrorMessage ?? SR.Format("AppSvc.Exec.QueueStatus", attempt.Status), cancellationToken).ConfigureAwait(false);
            return;
        }
    }
}
