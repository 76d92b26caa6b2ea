/*
 * Submits XPS files to local Windows print queues only after a chain of gates passes, then
 * observes, finds and cancels the queue jobs that result. SubmitAsync rejects cheap failures at
 * once, then hands StartOwnedSubmission to the static SubmissionBoundary. That worker re-verifies
 * the file, reruns the printer and ticket preflight on the System.Printing STA helper, and only
 * then starts the native package submission. Completion evidence goes through RecordCompletion
 * into an in-memory store and, when a persistent store was given, into the static
 * EvidencePersistence queue. Query, find and cancel calls each open a fresh LocalPrintServer on
 * the same STA helper, and DrainAsync waits for submissions before flushing evidence.
 */
using System.IO;
using System.Printing;
using System.Xml;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.WindowsPrinting;

public sealed class WindowsPrintGateway : IPrintGateway, IPrintShutdownParticipant
{
    /// <summary>
    /// This field is static, so every gateway instance in the process shares one submission
    /// boundary for ownership waits, suspension and drain.
    /// </summary>
    private static readonly SubmissionObservationBoundary SubmissionBoundary = new(256);
    /// <summary>
    /// This queue is also static and shared. It only receives items from instances that were given
    /// an evidence store, but DrainAsync flushes everything queued, whichever instance enqueued it.
    /// </summary>
    private static readonly NativeEvidencePersistenceQueue EvidencePersistence = new(256);
    private static readonly TimeSpan SubmissionObservationTimeout = TimeSpan.FromSeconds(60);
    private bool _physicalModeEnabled;
    private readonly TimeProvider _timeProvider;
    private INativePrintEvidenceStore? _evidenceStore;
    private readonly QueueCompletionRegistry _queueCompletions;
    private readonly NativeCompletionEvidenceStore _nativeEvidence;
    /// <summary>
    /// This delegate is called on every SubmitAsync, not once at construction, so a session change
    /// after construction is still checked when a job is submitted.
    /// </summary>
    private readonly Func<(bool Interactive, int SessionId)> _sessionContext;

    public WindowsPrintGateway(bool physicalModeEnabled, TimeProvider? timeProvider = null, INativePrintEvidenceStore? evidenceStore = null)
    {
        _physicalModeEnabled = physicalModeEnabled;
        _evidenceStore = evidenceStore;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // The registry gets the same clock fallback as _timeProvider and is later used to
        // supplement query observations.
        _queueCompletions = new QueueCompletionRegistry(timeProvider ?? TimeProvider.System);
        _nativeEvidence = new NativeCompletionEvidenceStore(256);
        _sessionContext = PhysicalPrintSession.ReadCurrent;
    }

    public NativeCompletionEvidence? GetNativeCompletionEvidence(Guid attemptId) => _nativeEvidence.Get(attemptId);

    /// <summary>
    /// This constructor first chains to the public constructor, then replaces only the session
    /// reader, so all other wiring keeps its defaults.
    /// </summary>
    internal WindowsPrintGateway(bool physicalModeEnabled, Func<(bool Interactive, int SessionId)> sessionContext) : this(physicalModeEnabled) => _sessionContext = sessionContext;
    /// <summary>
    /// Physical mode is off here, so SubmitAsync on this instance always returns
    /// PHYSICAL_SUBMISSION_NOT_AUTHORIZED; only the completion registry used by queries is
    /// replaced.
    /// </summary>
    internal WindowsPrintGateway(QueueCompletionRegistry registry) : this(false) => _queueCompletions = registry;

    public bool IsSimulation => false;

    public Task WaitForPendingSubmissionAsync(string printerId, CancellationToken cancellationToken = default)
        => SubmissionBoundary.WaitForOwnershipAsync(printerId, cancellationToken);

    public IDisposable SuspendNewSubmissions() => SubmissionBoundary.SuspendNewSubmissions();

    public async Task<PrintShutdownDrainResult> DrainAsync(CancellationToken cancellationToken = default)
    {
        // Submissions are awaited before the flush so that completion evidence they record is
        // already queued. Flushing first would leave evidence from still-running submissions
        // outside this flush.
        var nativeFailures = await SubmissionBoundary
            .WaitForAllOwnershipAsync(cancellationToken)
            .ConfigureAwait(false);
        var persistenceFailures = await EvidencePersistence
            .FlushAsync(cancellationToken)
            .ConfigureAwait(false);
        return new PrintShutdownDrainResult(nativeFailures, persistenceFailures);
    }

    /// <summary>
    /// Completions are always recorded in memory, so GetNativeCompletionEvidence works without a
    /// persistent store. The persisted copy is stamped with the gateway clock at the moment of
    /// recording.
    /// </summary>
    private void RecordCompletion(NativeCompletionEvidence evidence)
    {
        _nativeEvidence.Record(evidence);
        if (_evidenceStore is not null)
            EvidencePersistence.Enqueue(new NativePrintCompletionEvidence(
                evidence.AttemptId,
                evidence.WindowsJobId,
                evidence.Completion,
                evidence.HResult,
                evidence.ProtocolFault,
                evidence.PayloadClosed,
                evidence.CancelRequested,
                evidence.ResourcesReleased,
                _timeProvider.GetUtcNow()), _evidenceStore);
    }

    public Task<PrintSubmissionResult> SubmitAsync(PrintSubmissionRequest request, CancellationToken cancellationToken = default)
    {
        // Each guard here fails with PermanentNotAccepted, so nothing has reached a queue yet.
        // Both the constructor flag and the per-request authorisation must be true.
        if (!_physicalModeEnabled || !request.PhysicalSubmissionAuthorized)
            return Task.FromResult(new PrintSubmissionResult(false, null, SubmissionFailureKind.PermanentNotAccepted, "PHYSICAL_SUBMISSION_NOT_AUTHORIZED", SR.Get("WinPrint.Gateway.AuthorizationRequired")));
        // The extension comparison ignores case, so report.XPS passes. A missing file is reported
        // the same way as a wrong extension.
        if (!File.Exists(request.Document.Path) || !string.Equals(Path.GetExtension(request.Document.Path), ".xps", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(new PrintSubmissionResult(false, null, SubmissionFailureKind.PermanentNotAccepted, "INVALID_XPS", SR.Get("WinPrint.Gateway.InvalidXps")));
        if (string.IsNullOrWhiteSpace(request.ValidatedPrintTicketXml))
            return Task.FromResult(new PrintSubmissionResult(false, null, SubmissionFailureKind.PermanentNotAccepted, "PRINT_TICKET_MISSING", SR.Get("WinPrint.Gateway.TicketMissing")));
        if (string.IsNullOrWhiteSpace(request.ExpectedCapabilityHash))
            return Task.FromResult(new PrintSubmissionResult(false, null, SubmissionFailureKind.PermanentNotAccepted, "PRINTER_SNAPSHOT_MISSING", SR.Get("WinPrint.Gateway.SnapshotMissing")));
        // A non-null result from PhysicalPrintSession.Check is returned as the submission result
        // as it stands.
        var session = _sessionContext();
        var sessionFailure = PhysicalPrintSession.Check(session.Interactive, session.SessionId);
        if (sessionFailure is not null) return Task.FromResult(sessionFailure);
        // The factory is passed in, not called, so the shared boundary decides when
        // StartOwnedSubmission runs and applies the sixty-second observation timeout.
        return SubmissionBoundary.SubmitOperationAsync(request,
            () => StartOwnedSubmission(request), SubmissionObservationTimeout, _timeProvider, cancellationToken);
    }

    /// <summary>
    /// One native submission is split into two tasks. The receipt completes as soon as the native
    /// call reports acceptance. The lifetime ends only after the native package settles. Callers
    /// can act on the receipt while the worker still waits on the lifetime.
    /// </summary>
    private NativeSubmissionOperation StartOwnedSubmission(PrintSubmissionRequest request)
    {
        // Continuations run asynchronously so that callers awaiting the receipt do not run inline
        // on the worker thread, which goes on to block on the lifetime.
        var receipt = new TaskCompletionSource<PrintSubmissionResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // An int is used so the worker thread can set it with Interlocked and ObserveAsync can
        // read it with Volatile.
        var lifetimeFailed = 0;
        Task<PrintSubmissionResult>? worker = null;
        // The callback only runs once SubmitCoreAsync's hash and preflight checks have passed.
        // When they fail, the worker returns a failure result and ObserveAsync publishes it.
        worker = Task.Run(() => SubmitCoreAsync(request, submitted =>
        {
            // The observer may be null, which is why every use below is null-conditional. It is
            // started before the native call begins.
            var observer = WindowsQueueNotificationObserver.Start(
                _queueCompletions,
                submitted.PrinterId,
                submitted.DocumentName,
                _timeProvider);
            try
            {
                var operation = NativePackageSubmission.Start(
                    submitted, null, RecordCompletion);
                // This blocks the pool thread until acceptance, then publishes the receipt at once
                // instead of after the lifetime.
                var result = operation.Receipt.GetAwaiter().GetResult();
                observer?.BindReceipt(result.Accepted, result.WindowsJobId);
                receipt.TrySetResult(result);
                try
                {
                    operation.Lifetime.GetAwaiter().GetResult();
                    observer?.NativeSettled(true);
                }
                catch
                {
                    // The flag is set before rethrowing, so the failure is visible to ObserveAsync
                    // as well as to the outer catch.
                    Interlocked.Exchange(ref lifetimeFailed, 1);
                    throw;
                }
                return result;
            }
            catch
            {
                // Any failure, whether before acceptance or during the lifetime, marks the native
                // side as unsettled and aborts the observer. Finish runs in every case.
                observer?.NativeSettled(false);
                observer?.Abort();
                throw;
            }
            finally { observer?.Finish(); }
        }));

        // worker is assigned before this call, so the local function never awaits null.
        var lifetime = ObserveAsync();
        return new NativeSubmissionOperation(receipt.Task, lifetime);

        async Task ObserveAsync()
        {
            try
            {
                var result = await worker.ConfigureAwait(false);
                // This call does nothing when the callback already published a receipt. It matters
                // when SubmitCoreAsync returned early with a failure and never invoked the
                // callback.
                receipt.TrySetResult(result);
                if (Volatile.Read(ref lifetimeFailed) != 0)
                    throw new InvalidOperationException("NATIVE_PACKAGE_RELEASE_FAILED");
            }
            catch (Exception)
            {
                // A faulted worker without a receipt is reported as Uncertain with
                // the no-retry message. The lifetime still faults, so the boundary sees the
                // failure.
                receipt.TrySetResult(new PrintSubmissionResult(false, null,
                    SubmissionFailureKind.Uncertain,
                    "NATIVE_PACKAGE_WORKER_FAILED",
                    SR.Get("WinPrint.Gateway.UncertainNoRetry")));
                throw new InvalidOperationException("NATIVE_PACKAGE_WORKER_FAILED");
            }
        }
    }

    private static async Task<PrintSubmissionResult> SubmitCoreAsync(PrintSubmissionRequest request,
        Func<PrintSubmissionRequest, PrintSubmissionResult> submit)
    {
        FileStream verifiedRendered;
        try
        {
            // The lease checks the file against its SHA-256 and length, and its stream stays open
            // until the submission returns.
            verifiedRendered = await VerifiedReadLease.OpenAsync(request.Document.Path, request.Document.Sha256,
                request.Document.Length).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or FormatException or UnauthorizedAccessException)
        { return new PrintSubmissionResult(false, null, SubmissionFailureKind.PermanentNotAccepted, "RENDER_HASH_MISMATCH", SR.Get("WinPrint.Gateway.RenderHashMismatch")); }
        await using var renderedLease = verifiedRendered;
        // CancellationToken.None is passed so that preflight, once the file is verified, is not
        // abandoned partway through.
        var preflight = await SystemPrintingSta.RunAsync(
            () => ValidatePreflight(request), CancellationToken.None).ConfigureAwait(false);
        if (preflight is not null)
            return preflight;
        // An exception from the callback means the native call may already have begun, so it is
        // reported as uncertain and carries only the exception type name.
        try { return submit(request); }
        catch (Exception exception) { return new PrintSubmissionResult(false, null, SubmissionFailureKind.Uncertain, exception.GetType().Name, SR.Get("WinPrint.Gateway.CallFailedUncertain")); }
    }

    /// <summary>
    /// Returns null when every check passes. Otherwise it returns the first failure, in order:
    /// ticket parse, printer snapshot, device ticket audit, then driver merge.
    /// </summary>
    private static PrintSubmissionResult? ValidatePreflight(PrintSubmissionRequest request)
    {
        PrintTicket requested;
        try
        {
            // The ticket is parsed before the spooler is contacted, so a malformed ticket fails
            // without opening the print server.
            requested = PrintTicketFactory.ParseAudited(request.ValidatedPrintTicketXml!);
        }
        catch (Exception exception) when (exception is ArgumentException or XmlException or DomainValidationException or InvalidDataException)
        {
            return new PrintSubmissionResult(false, null, SubmissionFailureKind.PermanentNotAccepted, "PRINT_TICKET_INVALID", SR.Get("WinPrint.Gateway.TicketInvalid"));
        }
        try
        {
            using var server = new LocalPrintServer();
            using var queue = WindowsPrinterCapabilityProvider.FindQueue(server, request.PrinterId);
            // The queue is refreshed before mapping so the capability hash reflects the printer's
            // current state, not cached properties.
            queue.Refresh();
            var capability = WindowsPrinterCapabilityProvider.Map(queue);
            // For example, an online physical printer whose current hash differs from the
            // request's ExpectedCapabilityHash is rejected, just as an offline or virtual printer
            // is.
            if (!capability.IsOnline || capability.IsVirtual || capability.CapabilityHash != request.ExpectedCapabilityHash)
                return new PrintSubmissionResult(false, null, SubmissionFailureKind.PermanentNotAccepted, "PRINTER_SNAPSHOT_CHANGED", SR.Get("WinPrint.Gateway.SnapshotChanged"));
            // omitStapling depends on the driver's stapling capability for its own default ticket
            // and on that ticket's stapling value.
            var omitStapling = PrintTicketFactory.CanOmitNoStapling(
                queue.GetPrintCapabilities(queue.DefaultPrintTicket).StaplingCapability, queue.DefaultPrintTicket.Stapling);
            // The return value is discarded. The call serves only as a check that the ticket fits
            // these settings, copies and stapling choice.
            try { PrintTicketFactory.ReadAudited(request.ValidatedPrintTicketXml!, request.Settings, request.Copies, omitStapling); }
            catch (Exception exception) when (exception is ArgumentException or XmlException or DomainValidationException or InvalidDataException)
            {
                return new PrintSubmissionResult(false, null, SubmissionFailureKind.PermanentNotAccepted, "PRINT_TICKET_INVALID", SR.Get("WinPrint.Gateway.TicketDeviceMismatch"));
            }
            // Merging onto the queue's default ticket lets the driver resolve unset features. The
            // merged ticket and its conflict status are then checked against the requested
            // settings.
            var validation = queue.MergeAndValidatePrintTicket(queue.DefaultPrintTicket, requested);
            try { PrintTicketFactory.ValidateDriverResult(validation.ValidatedPrintTicket, validation.ConflictStatus, request.Settings, request.Copies, omitStapling); }
            catch (Exception exception) when (exception is ArgumentException or XmlException or DomainValidationException or InvalidDataException) { return new PrintSubmissionResult(false, null, SubmissionFailureKind.PermanentNotAccepted, "PRINT_TICKET_CONFLICT", SR.Get("WinPrint.Gateway.DriverRejected")); }
            return null;
        }
        catch (Exception exception) when (exception is PrintQueueException or PrintServerException or UnauthorizedAccessException)
        {
            // Spooler errors are PermanentNotAccepted as well and pass on the raw exception
            // message.
            return new PrintSubmissionResult(false, null, SubmissionFailureKind.PermanentNotAccepted, exception.GetType().Name, exception.Message);
        }
    }

    public async Task<GatewayJobObservation> QueryAsync(string printerId, int windowsJobId, string documentName, CancellationToken cancellationToken = default)
    {
        var observation = await RunStaAsync(() => QueryCore(printerId, windowsJobId, documentName), cancellationToken)
            .ConfigureAwait(false);
        // The STA read comes first, and the completion registry then supplements its result.
        return await _queueCompletions.SupplementAsync(observation, cancellationToken).ConfigureAwait(false);
    }

    private GatewayJobObservation QueryCore(string printerId, int windowsJobId, string documentName) =>
        ObserveQuery(printerId, windowsJobId, documentName, () =>
        {
            using var server = new LocalPrintServer();
            using var queue = WindowsPrinterCapabilityProvider.FindQueue(server, printerId);
            queue.Refresh();
            using var collection = queue.GetPrintJobInfoCollection();
            // Jobs are matched by identifier only here. The document name is checked afterwards in
            // MatchRefreshedSnapshot.
            var job = collection.Cast<PrintSystemJobInfo>().FirstOrDefault(item => item.JobIdentifier == windowsJobId);
            if (job is null) return Missing(printerId, windowsJobId, documentName, "JOB_NOT_FOUND");
            return MatchRefreshedSnapshot(printerId, windowsJobId, documentName, ReadJobSnapshot(job));
        });

    internal GatewayJobObservation SupplementMissingObservation(
        GatewayJobObservation observation) => _queueCompletions.Supplement(observation);

    /// <summary>
    /// Only the exception types listed here become Missing or Uncertain observations; any other
    /// exception propagates to the caller.
    /// </summary>
    internal GatewayJobObservation ObserveQuery(
        string printerId,
        int windowsJobId,
        string documentName,
        Func<GatewayJobObservation> read)
    {
        try
        {
            return read();
        }
        catch (PrintJobException)
        {
            // Windows does not expose a distinct native result for a job that
            // has already left the queue. This is therefore a missing receipt,
            // never a successful physical completion.
            return Missing(printerId, windowsJobId, documentName, "JOB_NOT_FOUND");
        }
        catch (PrintSystemException exception)
        {
            // PrintJobException derives from PrintSystemException, so its catch must come first to
            // keep the Missing result.
            return new GatewayJobObservation(printerId, windowsJobId, documentName,
                GatewayJobStatus.Unknown, null, null, _timeProvider.GetUtcNow(),
                exception.GetType().Name);
        }
        catch (ArgumentNullException exception)
            when (exception.ParamName == "printingHandler")
        {
            return new GatewayJobObservation(printerId, windowsJobId, documentName,
                GatewayJobStatus.Unknown, null, null, _timeProvider.GetUtcNow(),
                "PRINT_STATUS_HANDLER_UNAVAILABLE");
        }
        catch (UnauthorizedAccessException)
        {
            return new GatewayJobObservation(printerId, windowsJobId, documentName,
                GatewayJobStatus.Unknown, null, null, _timeProvider.GetUtcNow(),
                "PRINT_STATUS_ACCESS_DENIED");
        }
    }

    public Task<IReadOnlyList<GatewayJobObservation>> FindByDocumentNameAsync(
        string printerId,
        string documentName,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A receipt held by the boundary that carries a job id answers the lookup without
        // enumerating the queue.
        var bounded = SubmissionBoundary.FindUncertainReceipt(
            printerId, documentName, _timeProvider.GetUtcNow());
        if (bounded?.WindowsJobId is { } reconciledJobId)
            return Task.FromResult<IReadOnlyList<GatewayJobObservation>>([bounded]);
        return RunStaAsync(() =>
        {
            using var server = new LocalPrintServer();
            using var queue = WindowsPrinterCapabilityProvider.FindQueue(server, printerId);
            queue.Refresh();
            using var collection = queue.GetPrintJobInfoCollection();
            // Names must match exactly under ordinal comparison, including case.
            IEnumerable<PrintSystemJobInfo> matching = collection.Cast<PrintSystemJobInfo>().Where(item =>
                string.Equals(item.Name, documentName, StringComparison.Ordinal));
            // Each snapshot read is deferred, so only a lone match is refreshed. The reads still
            // run inside the using scope because FindVerifiedCandidates is called here.
            var values = matching.Select(item => (item.JobIdentifier,
                (Func<PrintQueueJobSnapshot>)(() => ReadJobSnapshot(item)))).ToArray();
            return FindVerifiedCandidates(printerId, documentName, values);
        }, cancellationToken);
    }

    public Task<long> GetQueuedImpressionsAsync(string printerId, CancellationToken cancellationToken = default)
        => RunStaAsync(() =>
        {
            using var server = new LocalPrintServer();
            using var queue = WindowsPrinterCapabilityProvider.FindQueue(server, printerId);
            queue.Refresh();
            // For example, a job of 10 pages with 4 printed adds 6. A job that reports 5 printed
            // of 3 is clamped to 0 instead of subtracting. The sum is kept as a long.
            return queue.GetPrintJobInfoCollection().Cast<PrintSystemJobInfo>().Sum(item =>
                (long)Math.Max(0, item.NumberOfPages - item.NumberOfPagesPrinted));
        }, cancellationToken);

    public Task<bool> CancelAsync(string printerId, int windowsJobId, CancellationToken cancellationToken = default)
        => RunStaAsync(() =>
        {
            try
            {
                using var server = new LocalPrintServer();
                using var queue = WindowsPrinterCapabilityProvider.FindQueue(server, printerId);
                // Nothing refreshes the queue here; the job is fetched directly by its identifier.
                var job = queue.GetJob(windowsJobId);
                job.Cancel();
                job.Refresh();
                // The job is refreshed after Cancel so the deletion flags are current. Only
                // PrintJobException yields false; other exceptions propagate.
                return job.IsDeleting || job.IsDeleted;
            }
            catch (PrintJobException) { return false; }
        }, cancellationToken);

    internal GatewayJobObservation MatchRefreshedSnapshot(
        string printerId,
        int expectedId,
        string expectedName,
        PrintQueueJobSnapshot? snapshot)
    {
        if (snapshot is null)
            return Missing(printerId, expectedId, expectedName, "JOB_NOT_FOUND");
        // A non-positive expected id is always a mismatch. For example, expectedId 0 gives
        // Uncertain even when the snapshot's id and name agree.
        if (expectedId <= 0 || snapshot.JobId != expectedId
            || !string.Equals(snapshot.DocumentName, expectedName, StringComparison.Ordinal))
            return new GatewayJobObservation(printerId, expectedId, expectedName,
                GatewayJobStatus.Unknown, null, null, _timeProvider.GetUtcNow(),
                "JOB_IDENTITY_MISMATCH");
        return new GatewayJobObservation(printerId, expectedId, expectedName,
            snapshot.Status, snapshot.PagesPrinted, snapshot.TotalPages,
            _timeProvider.GetUtcNow(), snapshot.RawStatus);
    }

    internal IReadOnlyList<GatewayJobObservation> FindVerifiedCandidates(
        string printerId,
        string expectedName,
        IReadOnlyList<(int Id, Func<PrintQueueJobSnapshot> Read)> candidates)
    {
        // With zero or several same-named jobs the match is ambiguous, so nothing is returned
        // instead of guessing.
        if (candidates.Count != 1 || candidates[0].Id <= 0)
            return [];
        var candidate = candidates[0];
        var identityVerified = false;
        var observation = ObserveQuery(printerId, candidate.Id, expectedName, () =>
        {
            var snapshot = candidate.Read();
            // If the read throws, ObserveQuery still returns an observation but this flag stays
            // false, so the result is an empty list.
            identityVerified = snapshot is not null && snapshot.JobId == candidate.Id
                && string.Equals(snapshot.DocumentName, expectedName, StringComparison.Ordinal);
            return MatchRefreshedSnapshot(printerId, candidate.Id, expectedName, snapshot);
        });
        return identityVerified ? [observation] : [];
    }


    internal sealed record PrintQueueJobSnapshot(int JobId, string DocumentName,
        GatewayJobStatus Status, int PagesPrinted, int TotalPages, string RawStatus);

    private static PrintQueueJobSnapshot ReadJobSnapshot(PrintSystemJobInfo job)
    {
        // These flags are cached by the queue enumeration until refreshed. A
        // stale JobStatus can report Completed and Deleting for the same job;
        // refresh synchronously immediately before classification.
        job.Refresh();
        var id = job.JobIdentifier;
        var name = job.Name;
        // The order of the tests decides ties. A job flagged both IsPrinted and IsDeleting counts
        // as Completed, and error flags outrank IsPrinting.
        var status = job.IsCompleted || job.IsPrinted ? GatewayJobStatus.CompletedReported
            : job.IsDeleted || job.IsDeleting ? GatewayJobStatus.CancelledConfirmed
            : job.IsInError || job.IsPaperOut || job.IsOffline || job.IsBlocked ? GatewayJobStatus.Unknown
            : job.IsPrinting ? GatewayJobStatus.Processing : GatewayJobStatus.Queued;
        return new PrintQueueJobSnapshot(id, name, status,
            job.NumberOfPagesPrinted, job.NumberOfPages, job.JobStatus.ToString());
    }

    /// <summary>
    /// Every System.Printing call in this class goes through this single STA helper.
    /// </summary>
    private static Task<T> RunStaAsync<T>(Func<T> action, CancellationToken cancellationToken) =>
        SystemPrintingSta.RunAsync(action, cancellationToken);

    /// <summary>
    /// A missing job carries no page counts, only the reason code and the time it was observed.
    /// </summary>
    private GatewayJobObservation Missing(string printerId, int jobId, string documentName, string raw) =>
        new(printerId, jobId, documentName, GatewayJobStatus.NotFound, null, null, _timeProvider.GetUtcNow(), raw);
}
