/*
 * Runs native print submissions so that each printer has one job at a time, and keeps a receipt
 * for each attempt until its outcome is settled. SubmitOperationAsync registers an entry under
 * both the attempt id and the printer id. It then starts the native work in the background through
 * ExecuteNativeAsync and waits for the result, bounded by a timeout. If that wait gives up, the
 * caller gets an Unknown result and the entry is kept for retries and for FindUncertainReceipt. At
 * shutdown, SuspendNewSubmissions must be called before WaitForAllOwnershipAsync.
 */
using PrintSplitter.Application;

namespace PrintSplitter.WindowsPrinting;

internal sealed class SubmissionObservationBoundary
{
    /// <summary>
    /// Upper bound on retained receipts. Once it is reached, new attempts are rejected until
    /// settled entries are removed.
    /// </summary>
    private readonly int _capacity;
    private readonly object _sync = new();
    /// <summary>
    /// Receipts keyed by attempt id. An entry leaves only through RemoveSettled, so entries that
    /// returned an uncertain result stay here.
    /// </summary>
    private readonly Dictionary<Guid, Entry> _entries = [];
    /// <summary>
    /// Holds at most one entry per printer id, compared case-insensitively, while its native
    /// lifetime runs. This map enforces one job per printer.
    /// </summary>
    private readonly Dictionary<string, Entry> _activePrinters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Number of open Suspension handles. Any value above zero blocks new submissions.
    /// </summary>
    private int _suspensions;
    /// <summary>
    /// Native lifetimes that ended in an exception. WaitForAllOwnershipAsync reports this count.
    /// </summary>
    private int _nativeLifetimeFailures;

    public SubmissionObservationBoundary(int capacity = 256)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
    }

    /// <summary>
    /// Receipt and lifetime are the same task here, so the printer is released as soon as the
    /// result arrives.
    /// </summary>
    public Task<PrintSubmissionResult> SubmitAsync(
        PrintSubmissionRequest request,
        Func<Task<PrintSubmissionResult>> startNative,
        TimeSpan timeout,
        TimeProvider clock,
        CancellationToken ct)
        => SubmitOperationAsync(request, () =>
        {
            var task = startNative();
            return new NativeSubmissionOperation(task, task);
        }, timeout, clock, ct);

    public async Task<PrintSubmissionResult> SubmitOperationAsync(
        PrintSubmissionRequest request,
        Func<NativeSubmissionOperation> startNative,
        TimeSpan timeout,
        TimeProvider clock,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (timeout < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));
        Entry entry;
        lock (_sync)
        {
            // A repeated attempt id never starts a second native submission. An equal request gets
            // the stored outcome, and an unequal request under that id is rejected.
            if (_entries.TryGetValue(request.AttemptId, out var existing))
            {
                if (existing.Request != request)
                    return Rejected("PRINT_ATTEMPT_ID_CONFLICT",
                        Domain.Localization.SR.Get("WinPrint.Boundary.AttemptConflict"));
                // Completion is only ever set with a result, so this branch means the native work
                // is still pending.
                if (!existing.Completion.Task.IsCompletedSuccessfully)
                {
                    existing.UncertainReturned = true;
                    return Unknown("PRINT_SUBMISSION_IN_FLIGHT");
                }
                var result = existing.Completion.Task.Result;
                if (result.FailureKind == SubmissionFailureKind.Uncertain)
                    existing.UncertainReturned = true;
                return result;
            }
            // Checked after the duplicate lookup, so retries of known attempts still get their
            // stored outcome during shutdown.
            if (_suspensions > 0)
                return Rejected("PRINT_SHUTDOWN_IN_PROGRESS",
                    Domain.Localization.SR.Get("WinPrint.Boundary.ShutdownInProgress"));
            if (_activePrinters.ContainsKey(request.PrinterId))
                return Rejected("PRINTER_SUBMISSION_IN_FLIGHT",
                    Domain.Localization.SR.Get("WinPrint.Boundary.InFlight"));
            // Uncertain entries count too. For example, with capacity 256 and 256 retained
            // entries, the next new attempt is rejected.
            if (_entries.Count >= _capacity)
                return Rejected("PRINT_SUBMISSION_RECEIPT_CAPACITY",
                    Domain.Localization.SR.Get("WinPrint.Boundary.ReceiptCapacity"));
            entry = new Entry(request);
            _entries.Add(request.AttemptId, entry);
            _activePrinters.Add(request.PrinterId, entry);
        }
        // Not awaited: the native work keeps running and holds the printer even after this wait
        // ends. ExecuteNativeAsync catches its own exceptions.
        _ = ExecuteNativeAsync(entry, startNative);
        try
        {
            // Timeout and ct bound only this wait, not the native operation.
            var result = await entry.Completion.Task.WaitAsync(timeout, clock, ct)
                .ConfigureAwait(false);
            lock (_sync)
            {
                if (result.FailureKind == SubmissionFailureKind.Uncertain)
                    entry.UncertainReturned = true;
                entry.CallerObserved = true;
                // Removes the receipt only if the lifetime has also ended. Otherwise EndOwnership
                // tries again later.
                RemoveSettled(entry);
            }
            return result;
        }
        catch (TimeoutException)
        {
            // The result may still arrive later, so marking the entry uncertain keeps it
            // retrievable.
            lock (_sync) entry.UncertainReturned = true;
            return Unknown("PRINT_SUBMISSION_OBSERVATION_TIMEOUT");
        }
        catch (OperationCanceledException)
        {
            lock (_sync) entry.UncertainReturned = true;
            return Unknown("PRINT_SUBMISSION_OBSERVATION_CANCELLED");
        }
    }

    /// <summary>
    /// Publishes the result first, then keeps the printer owned until the operation's lifetime
    /// finishes. When the lifetime is already over, publishing and release happen under one lock.
    /// </summary>
    private async Task ExecuteNativeAsync(Entry entry, Func<NativeSubmissionOperation> startNative)
    {
        NativeSubmissionOperation? operation = null;
        PrintSubmissionResult result;
        try
        {
            operation = startNative();
            result = await operation.Receipt.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Any throw while starting or awaiting the receipt becomes Unknown, because the job
            // may or may not have reached the spooler.
            result = Unknown("PRINT_SUBMISSION_NATIVE_EXCEPTION");
        }

        if (operation is null || operation.Lifetime.IsCompleted)
        {
            if (operation is not null)
            {
                try { await operation.Lifetime.ConfigureAwait(false); }
                catch (Exception)
                {
                    lock (_sync)
                    {
                        entry.UncertainReturned = true;
                        _nativeLifetimeFailures++;
                    }
                }
            }
            lock (_sync)
            {
                entry.Completion.TrySetResult(result);
                EndOwnership(entry);
            }
            return;
        }

        lock (_sync) entry.Completion.TrySetResult(result);
        if (operation is not null)
        {
            try { await operation.Lifetime.ConfigureAwait(false); }
            catch (Exception)
            {
                lock (_sync)
                {
                    entry.UncertainReturned = true;
                    _nativeLifetimeFailures++;
                }
            }
        }
        lock (_sync) EndOwnership(entry);
    }

    /// <summary>
    /// Caller must hold _sync. Frees the printer slot only if it still belongs to this entry, then
    /// wakes the waiters on Released.
    /// </summary>
    private void EndOwnership(Entry entry)
    {
        entry.LifetimeEnded = true;
        if (_activePrinters.TryGetValue(entry.Request.PrinterId, out var active) &&
            ReferenceEquals(active, entry))
            _activePrinters.Remove(entry.Request.PrinterId);
        RemoveSettled(entry);
        entry.Released.TrySetResult();
    }

    /// <summary>
    /// Completes at once when the printer has no active entry. Otherwise it completes when that
    /// entry's lifetime ends.
    /// </summary>
    public Task WaitForOwnershipAsync(string printerId, CancellationToken ct)
    {
        Task release;
        lock (_sync)
            release = _activePrinters.TryGetValue(printerId, out var entry)
                ? entry.Released.Task : Task.CompletedTask;
        return release.WaitAsync(ct);
    }

    /// <summary>
    /// Suspensions stack, and submissions resume only after every returned handle is disposed.
    /// </summary>
    public IDisposable SuspendNewSubmissions()
    {
        lock (_sync) _suspensions++;
        return new Suspension(this);
    }

    /// <summary>
    /// Needs an open suspension so no new owners appear while waiting. Owners are snapshotted under
    /// the lock.
    /// </summary>
    public async Task<int> WaitForAllOwnershipAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Task[] releases;
        lock (_sync)
        {
            if (_suspensions == 0)
                throw new InvalidOperationException("PRINT_SHUTDOWN_SUSPENSION_REQUIRED");
            releases = _activePrinters.Values.Select(entry => entry.Released.Task).ToArray();
        }
        await Task.WhenAll(releases).WaitAsync(ct).ConfigureAwait(false);
        lock (_sync) return _nativeLifetimeFailures;
    }

    private sealed class Suspension : IDisposable
    {
        private SubmissionObservationBoundary? _owner;
        public Suspension(SubmissionObservationBoundary owner) => _owner = owner;
        public void Dispose()
        {
            // Exchange makes a second Dispose do nothing, so the counter drops once per handle.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null) return;
            lock (owner._sync) owner._suspensions--;
        }
    }

    private void RemoveSettled(Entry entry)
    {
        // Once an uncertain result was returned, the entry is never removed and keeps using
        // capacity.
        if (entry.CallerObserved && entry.LifetimeEnded && !entry.UncertainReturned)
            _entries.Remove(entry.Request.AttemptId);
    }

    public GatewayJobObservation? FindUncertainReceipt(
        string printerId, string? documentName, DateTimeOffset now)
    {
        lock (_sync)
        {
            // Zero or several matches give null, because the job could not be tied to a single
            // attempt.
            var candidates = _entries.Values.Where(e =>
                e.UncertainReturned &&
                string.Equals(e.Request.PrinterId, printerId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(e.Request.DocumentName, documentName, StringComparison.Ordinal)).ToArray();
            if (candidates.Length != 1) return null;
            var entry = candidates[0];
            // A job id is present only when the native result arrived after the caller's wait had
            // ended.
            var jobId = entry.Completion.Task.IsCompletedSuccessfully
                ? entry.Completion.Task.Result.WindowsJobId : null;
            return new GatewayJobObservation(
                printerId, jobId, documentName, GatewayJobStatus.Unknown,
                PagesPrinted: null, TotalPages: null, now,
                jobId is null ? "PRINT_SUBMISSION_UNRESOLVED" : "LATE_SUBMISSION_RECEIPT");
        }
    }

    private sealed class Entry
    {
        public Entry(PrintSubmissionRequest request) => Request = request;
        public PrintSubmissionRequest Request { get; }
        /// <summary>
        /// Asynchronous continuations keep awaiting code from running inline inside the _sync lock
        /// where TrySetResult is called.
        /// </summary>
        public TaskCompletionSource<PrintSubmissionResult> Completion { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Released { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        public bool UncertainReturned { get; set; }
        public bool CallerObserved { get; set; }
        public bool LifetimeEnded { get; set; }
    }

    private static PrintSubmissionResult Unknown(string code) =>
        new(false, null, SubmissionFailureKind.Uncertain, code,
            Domain.Localization.SR.Get("WinPrint.Boundary.Uncertain"));

    private static PrintSubmissionResult Rejected(string code, string message) =>
        new(false, null, SubmissionFailureKind.PermanentNotAccepted, code, message);

}
