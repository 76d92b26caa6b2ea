/*
 * Starts a separate worker executable for one request file, waits for it under a total time
 * budget, and turns what it leaves in the request's folder into an OfficeWorkerResult or an
 * exception. RunCoreAsync reads and hashes the request, launches the process and builds its
 * identity, then hands it to WaitAndResolveAsync. That method waits through WaitForWorkerAsync and
 * reads result.json, cleanup flags and evidence through ReadCompletedOutcomeAsync. Optional modes
 * add a native-open budget, a caller cancellation that is fired only after a chain of intent,
 * decision and action files, or a post-launch observer. Every path reports whether cleanup was
 * confirmed, and an unconfirmed cleanup is never returned as success.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using PrintSplitter.Application;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Rendering;

/// <summary>
/// Holds no per-run state beyond the two constructor values, so one instance can serve several
/// runs; each run works only in the folder that holds its request file.
/// </summary>
public sealed class OfficeWorkerProcessRunner : IOfficeWorkerRunner
{
    /// <summary>
    /// Used as given, resolved to a full path at launch, so a relative path depends on the current
    /// directory at that moment.
    /// </summary>
    private readonly string _executable;
    /// <summary>
    /// When set, must lie in (0, timeout] for every run, and it excludes the caller-cancellation
    /// mode; it selects the native-open deadline polling in WaitForWorkerAsync.
    /// </summary>
    private readonly TimeSpan? _nativeOpenTimeout;

    public OfficeWorkerProcessRunner(string executablePath, TimeSpan? nativeOpenTimeout)
    {
        _executable = executablePath;
        _nativeOpenTimeout = nativeOpenTimeout;
    }

    /// <summary>
    /// Plain worker: no native-open budget, so WaitForWorkerAsync just waits for exit or the
    /// deadline.
    /// </summary>
    public OfficeWorkerProcessRunner(string executablePath) : this(executablePath, null) { }

    /// <summary>
    /// No native trigger and no launch notification; a timeout returns a failed result instead of
    /// throwing unless cleanup failed.
    /// </summary>
    public Task<OfficeWorkerResult> RunAsync(string requestPath, TimeSpan timeout, CancellationToken ct = default)
        => RunCoreAsync(requestPath, timeout, ct, null, null);

    /// <summary>
    /// The caller source may be canceled by this runner once the native-open chain is verified, so
    /// it must not already be canceled, and a configured native-open budget is rejected because the
    /// two triggers are exclusive.
    /// </summary>
    internal Task<OfficeWorkerResult> RunWithNativeOpenCancellationAsync(string requestPath, TimeSpan timeout,
        CancellationTokenSource caller, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(caller);
        if (_nativeOpenTimeout is not null)
            throw new InvalidOperationException("OFFICE_NATIVE_FAULT_TRIGGER_CONFLICT");
        caller.Token.ThrowIfCancellationRequested();
        return RunCoreAsync(requestPath, timeout, ct, caller, null);
    }

    /// <summary>
    /// The launch source receives the worker identity right after start, so it must be fresh; a
    /// completed source would mean a second run publishing into the same slot.
    /// </summary>
    internal Task<OfficeWorkerResult> RunForNativeFaultAsync(string requestPath, TimeSpan timeout,
        CancellationToken ct, CancellationTokenSource? caller, TaskCompletionSource<OfficeWorkerIdentity> launch)
    {
        ArgumentNullException.ThrowIfNull(launch);
        if (launch.Task.IsCompleted) throw new InvalidOperationException("OFFICE_NATIVE_FAULT_LAUNCH_REPLAY");
        if (caller is not null && _nativeOpenTimeout is not null)
            throw new InvalidOperationException("OFFICE_NATIVE_FAULT_TRIGGER_CONFLICT");
        caller?.Token.ThrowIfCancellationRequested();
        return RunCoreAsync(requestPath, timeout, ct, caller, launch);
    }

    /// <summary>
    /// Runs the observer against the live worker under the same overall timeout; the launch source
    /// must be fresh, like the native-fault entry point.
    /// </summary>
    internal Task<OfficeWorkerResult> RunWithRuntimeObservationAsync(string requestPath, TimeSpan timeout,
        CancellationToken ct, TaskCompletionSource<OfficeWorkerIdentity> launch,
        OfficeRuntimeLaunch runtime, Func<OfficeWorkerIdentity, CancellationToken, Task> observe)
    {
        ArgumentNullException.ThrowIfNull(launch);
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(observe);
        if (launch.Task.IsCompleted) throw new InvalidOperationException("OFFICE_RUNTIME_LAUNCH_REPLAY");
        return RunCoreAsync(requestPath, timeout, ct, null, launch, runtime, observe);
    }

    /// <summary>
    /// Common path for every entry point; the last two arguments are both null except for a runtime
    /// launch, which needs both.
    /// </summary>
    private async Task<OfficeWorkerResult> RunCoreAsync(string requestPath, TimeSpan timeout,
        CancellationToken ct, CancellationTokenSource? nativeOpenCancellation,
        TaskCompletionSource<OfficeWorkerIdentity>? launch,
        OfficeRuntimeLaunch? runtime = null, Func<OfficeWorkerIdentity, CancellationToken, Task>? observe = null)
    {
        // Timeout must be in (0, 10 minutes]; for example, a 5-minute timeout with a 6-minute
        // native-open budget fails the next check.
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(10))
            throw new ArgumentOutOfRangeException(nameof(timeout));
        if (_nativeOpenTimeout is { } observingBudget &&
            (observingBudget <= TimeSpan.Zero || observingBudget > timeout))
            throw new ArgumentOutOfRangeException("nativeOpenTimeout");
        // Started before the request is read, so the observation budget computed after launch
        // already counts file reading and process start.
        var launchObserving = runtime is null ? null : Stopwatch.StartNew();
        nativeOpenCancellation?.Token.ThrowIfCancellationRequested();
        ct.ThrowIfCancellationRequested();
        // Linked only in native-cancellation mode, so reading the request stops on either the
        // worker token or the caller source; disposed in the outer finally.
        var linked = nativeOpenCancellation is null ? null
            : CancellationTokenSource.CreateLinkedTokenSource(ct, nativeOpenCancellation.Token);
        try
        {
            byte[]? requestBytes;
            try
            {
                // The whole request file is read once; the same bytes are deserialized and hashed,
                // so the hash describes exactly what was parsed.
                requestBytes = await File.ReadAllBytesAsync(requestPath, linked?.Token ?? ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException error) when (SelectCallerToken(ct, nativeOpenCancellation).IsCancellationRequested)
            {
                var callerToken = SelectCallerToken(ct, nativeOpenCancellation);
                if (error.CancellationToken == callerToken) throw;
                throw new OperationCanceledException(error.Message, error, callerToken);
            }
            // A JSON literal null yields no request and is rejected like a malformed file; other
            // JSON errors propagate from Deserialize.
            if (JsonSerializer.Deserialize<OfficeWorkerRequest>(requestBytes) is not { } request)
                throw new InvalidDataException(SR.Get("Render.Office.WorkerRequestInvalid"));
            // Upper-case hex SHA-256 of the request bytes; it binds later evidence and cleanup
            // checks to this exact request.
            var requestSha = Convert.ToHexString(SHA256.HashData(requestBytes));
            // The request's folder is the working root: result.json, cleanup flags and all
            // native-open evidence files are looked up here.
            var root = Path.GetDirectoryName(Path.GetFullPath(requestPath));
            var start = new ProcessStartInfo(Path.GetFullPath(_executable))
            {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
            };
            // The worker gets the full request path, matching the path whose bytes were hashed
            // above.
            start.ArgumentList.Add("--office-worker");
            start.ArgumentList.Add(Path.GetFullPath(requestPath));
            // Cleared from the inherited environment so that only a runtime launch, below, can
            // hand these variables to the worker.
            start.Environment.Remove("PRINTSPLITTER_VISIBLE_RUNTIME_TICKET");
            start.Environment.Remove("PRINTSPLITTER_VISIBLE_RUNTIME_SHA256");
            if (runtime is not null)
            {
                // The ticket must be runtime-admission.json directly in the request folder and its
                // digest must pass Digest; the observer is also required here because only this
                // path awaits it.
                if (runtime.TicketPath != Path.Combine(root, "runtime-admission.json") ||
                    !OfficeWorkerRuntimeAdmission.Digest(runtime.TicketSha256) || observe is null)
                    throw new InvalidDataException("OFFICE_RUNTIME_LAUNCH_BINDING");
                start.Environment["PRINTSPLITTER_VISIBLE_RUNTIME_TICKET"] = runtime.TicketPath;
                start.Environment["PRINTSPLITTER_VISIBLE_RUNTIME_SHA256"] = runtime.TicketSha256;
                // Runs before the runtime root is exported, so a root rejected by Plain never
                // reaches the worker's environment.
                OfficeWorkerRuntimeAdmission.Plain(runtime.RuntimeRoot);
                start.Environment["DOTNET_ROOT"] = runtime.RuntimeRoot;
                start.Environment["DOTNET_ROOT_X64"] = runtime.RuntimeRoot;
                // DOTNET_MULTILEVEL_LOOKUP=0 stops the .NET host from searching global install
                // locations, so the worker resolves the runtime only through the DOTNET_ROOT
                // values set just above.
                start.Environment["DOTNET_MULTILEVEL_LOOKUP"] = "0";
            }
            // Checked again before and after CurrentWorker so a cancellation during that call
            // still prevents the launch.
            nativeOpenCancellation?.Token.ThrowIfCancellationRequested();
            ct.ThrowIfCancellationRequested();
            var self = OfficeWorkerEvidence.CurrentWorker();
            nativeOpenCancellation?.Token.ThrowIfCancellationRequested();
            ct.ThrowIfCancellationRequested();
            // The using block releases only the Process handle when the method exits; it does not
            // stop the worker.
            using var process = Process.Start(start) ?? throw new IOException(SR.Get("Render.Office.WorkerStartFailed"));
            OfficeWorkerIdentity worker;
            try
            {
                // Identity pairs the PID with its UTC start ticks, so a reused PID cannot match;
                // reading StartTime can throw if the process is already gone, and that is reported
                // as an unconfirmed identity because a launched worker can then no longer be tied
                // to this run.
                worker = new OfficeWorkerIdentity(process.Id, process.StartTime.ToUniversalTime().Ticks,
                    start.FileName, self.UserSid, self.SessionId);
            }
            catch (Exception identityError)
            {
                throw new OfficeCleanupException(SR.Get("Render.Office.WorkerIdentityUnconfirmed"),
                    "OFFICE_WORKER_IDENTITY_UNCONFIRMED", identityError);
            }
            // Published only after the identity is built, so waiters never see a worker that
            // failed identification.
            launch?.TrySetResult(worker);
            if (runtime is not null)
            {
                // Keep the caller's original cancellation/deadline ownership through the post-launch window.
                using var observationCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Remaining budget after read and launch, e.g. timeout 30 s with 2.5 s elapsed
                // gives 27.5 s; an overrun is clamped to one tick so the observation token still
                // gets a positive delay and cancels almost at once.
                var remaining = timeout - launchObserving!.Elapsed;
                if (remaining <= TimeSpan.Zero) remaining = TimeSpan.FromTicks(1);
                observationCancellation.CancelAfter(remaining);
                // Started before the observer runs so the worker is supervised while the observer
                // runs; it shares the observation token with the observer.
                var supervised = WaitAndResolveAsync(process, root, request, requestSha, worker,
                    remaining, null, observationCancellation.Token);
                try
                {
                    await observe!(worker, observationCancellation.Token).ConfigureAwait(false);
                    var result = await supervised.ConfigureAwait(false);
                    // A successful drain still surfaces a caller cancellation that arrived while
                    // the result was being read.
                    ct.ThrowIfCancellationRequested();
                    return result;
                }
                catch (Exception primary)
                {
                    // Gives supervision two seconds to finish on its own before cancelling the
                    // shared token, then always drains it so the process wait and cleanup checks
                    // complete before the failure is reported.
                    if (await Task.WhenAny(supervised, Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false) != supervised)
                        observationCancellation.Cancel();
                    Exception? cleanup = null;
                    OfficeWorkerResult? drained = null;
                    try { drained = await supervised.ConfigureAwait(false); }
                    catch (Exception error) { cleanup = error; }
                    // A drained result carrying a cleanup error marks cleanup unconfirmed even
                    // when supervision itself did not throw.
                    throw ResolveRuntimeFailure(primary, cleanup, ct, drained?.CleanupErrorCode is not null);
                }
            }
            // Non-runtime path: the full timeout goes to supervision and the native-open mode
            // comes from the constructor or the caller source.
            return await WaitAndResolveAsync(process, root, request, requestSha, worker, timeout,
                _nativeOpenTimeout, ct, nativeOpenCancellation).ConfigureAwait(false);
        }
        finally { linked?.Dispose(); }
    }

    /// <summary>
    /// Rewrites a cancellation raised on some other token so that it carries the caller's token
    /// once the caller is canceled, keeping the OfficeCleanupCanceledException type when present;
    /// any other exception passes through unchanged.
    /// </summary>
    internal static Exception MapRuntimeCancellation(Exception error, CancellationToken caller)
        => caller.IsCancellationRequested && error is OperationCanceledException canceled && canceled.CancellationToken != caller
            ? (error is OfficeCleanupCanceledException ? new OfficeCleanupCanceledException(error.Message, caller, error)
                : new OperationCanceledException(error.Message, error, caller))
            : error;

    /// <summary>
    /// Prefers the native-open caller source only when it is the one that was canceled; otherwise
    /// the worker token stands.
    /// </summary>
    private static CancellationToken SelectCallerToken(CancellationToken workerToken,
        CancellationTokenSource? caller) => caller?.IsCancellationRequested == true
            ? caller.Token : workerToken;

    /// <summary>Resolves the runtime primary before ownership cleanup. Outer cancellation wins; cleanup cancellation never masks timeout/fault.</summary>
    internal static Exception ResolveRuntimeFailure(Exception primary,
        Exception? cleanup, CancellationToken caller, bool cleanupUnconfirmed)
    {
        // Recurses into aggregates, so a TimeoutException nested at any depth still marks cleanup
        // as uncertain.
        static bool Uncertain(Exception error) => error is IOfficeCleanupUnconfirmed or TimeoutException ||
            error is AggregateException aggregate && aggregate.InnerExceptions.Any(Uncertain);
        cleanupUnconfirmed |= Uncertain(primary) || cleanup is not null && Uncertain(cleanup);
        primary = MapRuntimeCancellation(primary, caller);
        // With both failures, the primary stays first in the aggregate and the cleanup failure is
        // also mapped to the caller's token.
        var extrinsic = cleanup is null ? primary : new AggregateException("OFFICE_RUNTIME_OBSERVATION_AND_CLEANUP",
            primary, MapRuntimeCancellation(cleanup, caller));
        if (caller.IsCancellationRequested)
            return cleanupUnconfirmed
                ? new OfficeCleanupCanceledException(primary.Message, caller, extrinsic)
                : new OperationCanceledException(primary.Message, extrinsic, caller);
        // Example: a TimeoutException primary with no cleanup failure and no caller cancellation
        // becomes OfficeCleanupException with code OFFICE_RUNTIME_CLEANUP_UNCONFIRMED wrapping the
        // timeout.
        return cleanupUnconfirmed ? new OfficeCleanupException(primary.Message,
            "OFFICE_RUNTIME_CLEANUP_UNCONFIRMED", extrinsic) : extrinsic;
    }

    /// <summary>
    /// Returns a result only when the worker exited or the deadline path confirmed or downgraded
    /// the outcome; any other failure is rethrown as an unconfirmed-ownership exception.
    /// </summary>
    internal static async Task<OfficeWorkerResult> WaitAndResolveAsync(Process process,
        string root, OfficeWorkerRequest request, string requestSha, OfficeWorkerIdentity worker,
        TimeSpan timeout, TimeSpan? nativeOpenTimeout, CancellationToken ct,
        CancellationTokenSource? nativeOpenCancellation = null,
        Func<TimeSpan, Task>? cleanupDelay = null)
    {
        // No deadline source for an infinite timeout or a worker that has already exited; the wait
        // then runs on the caller token alone.
        using var deadline = timeout == Timeout.InfiniteTimeSpan || process.WaitForExit(0)
            ? null : LinkedDeadline(ct, timeout);
        var deadlineToken = deadline?.Token ?? ct;
        try
        {
            await WaitForWorkerAsync(process, root, request, requestSha, worker,
                nativeOpenTimeout, deadlineToken, nativeOpenCancellation).ConfigureAwait(false);
            // The outcome read uses the caller token, not the deadline, so a caller cancellation
            // that arrives after exit is still reported as cancellation.
            return ResolveResult((await ReadCompletedOutcomeAsync(root, request, requestSha, worker,
                process.ExitCode, ct).ConfigureAwait(false)), process.ExitCode, false);
        }
        catch (OperationCanceledException) when (deadlineToken.IsCancellationRequested)
        {
            // Entered only when the deadline token (or the caller token standing in for it) is
            // canceled; a cancellation on any other token falls through to the general handler
            // below.
            Exception? cleanupFailure = null;
            bool cleanupUnconfirmed;
            try
            {
                // The delay hook lets callers control the stop waits; by default it is a plain
                // Task.Delay.
                cleanupDelay ??= budget => Task.Delay(budget);
                // The exit task is captured before the stop begins, so an exit that happens during
                // the stop is not missed.
                var exited = process.WaitForExitAsync(CancellationToken.None);
                await OfficeWorkerStopRequest.StopAsync(
                    () => StopWorkerWithCleanupWarningAsync(root,
                        () => { if (!process.HasExited) process.Kill(); },
                        () => exited),
                    cleanupDelay, CancellationToken.None).ConfigureAwait(false);
                // Checked with success = false because a deadline-stopped worker never counts as a
                // successful run.
                cleanupUnconfirmed = !OfficeWorkerEvidence.CleanupMatches(root, request, requestSha, worker, false);
            }
            catch (OperationCanceledException) { cleanupUnconfirmed = true; }
            catch (Exception error)
            {
                cleanupFailure = error;
                cleanupUnconfirmed = true;
            }
            return ResolveDeadlineOutcome(ct, cleanupUnconfirmed, cleanupFailure);
        }
        catch (Exception error)
        {
            try
            {
                // Waits only ForcedExitBudget for exit; an overrun throws TimeoutException into
                // the handler below.
                await process.WaitForExitAsync(CancellationToken.None)
                        .WaitAsync(OfficeWorkerStopRequest.ForcedExitBudget, CancellationToken.None)
                        .ConfigureAwait(false);
                // In native-cancellation mode, a caller cancellation here is routed into the
                // unconfirmed-cleanup exception instead of being read as an outcome.
                if (nativeOpenCancellation is not null) ct.ThrowIfCancellationRequested();
                var result = await ReadCompletedOutcomeAsync(root, request, requestSha, worker,
                    process.ExitCode, ct).ConfigureAwait(false);
                // Only a clean success excuses the earlier error; any other outcome, even a plain
                // failure, is reported as unowned.
                if (result is { Succeeded: true, CleanupErrorCode: null })
                    return result;
            }
            catch (Exception cleanupError)
            {
                throw new OfficeCleanupException(SR.Get("Render.Office.CleanupUnconfirmed"),
                    "OFFICE_WORKER_CLEANUP_UNCONFIRMED", new AggregateException(error, cleanupError));
            }
            throw new OfficeCleanupException(SR.Get("Render.Office.WorkerFaultUnowned"),
                "OFFICE_WORKER_FAULT_OWNERSHIP_UNCONFIRMED", error);
        }
    }

    /// <summary>
    /// Deadline source that also follows the caller token, so either one ends the wait.
    /// </summary>
    private static CancellationTokenSource LinkedDeadline(CancellationToken ct, TimeSpan timeout)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(ct);
        source.CancelAfter(timeout);
        return source;
    }

    internal static async Task WaitForWorkerAsync(Process process, string root,
        OfficeWorkerRequest request, string requestSha, OfficeWorkerIdentity worker,
        TimeSpan? nativeOpenTimeout, CancellationToken deadlineToken,
        CancellationTokenSource? nativeOpenCancellation = null)
    {
        // The native-open budget and the caller-cancellation source are exclusive, which the
        // public entry points also enforce.
        if (nativeOpenTimeout is not null && nativeOpenCancellation is not null)
            throw new InvalidOperationException("OFFICE_NATIVE_FAULT_TRIGGER_CONFLICT");
        if (nativeOpenTimeout is null && nativeOpenCancellation is null)
        {
            // Without either native trigger this is a plain wait; cancelling the deadline token
            // throws into the deadline path of the caller.
            await process.WaitForExitAsync(deadlineToken).ConfigureAwait(false);
            return;
        }
        // Uncancellable exit task, raced against 25 ms polls so that polling never loses the exit.
        var exited = process.WaitForExitAsync(CancellationToken.None);
        OfficeNativeActivityLease? activity = null;
        Stopwatch? uninformative = null;
        try
        {
            while (!exited.IsCompleted)
            {
                deadlineToken.ThrowIfCancellationRequested();
                // The lease is reused across polls once opened and is disposed when a confirmation
                // fails, so a fresh one is opened on the next pass.
                activity ??= OfficeNativeActivityLease.TryOpen(
                    root, request, requestSha, worker, deadlineToken);
                if (activity is not null)
                {
                    if (nativeOpenCancellation is not null)
                    {
                        // Fails at once if the caller source is already canceled, before any
                        // intent file is written.
                        nativeOpenCancellation.Token.ThrowIfCancellationRequested();
                        // Pre-intent predicate only. Once intent exists, the worker may converge.
                        if (!exited.IsCompleted &&
                            activity.ConfirmActive(deadlineToken) && !exited.IsCompleted)
                        {
                            // The intent file is written only after the worker and native call
                            // were both seen alive, with exit checked on both sides of the
                            // confirmation.
                            var intentSha = RecordNativeCancellationIntent(root, activity, deadlineToken);
                            if (CompleteNativeCancellationAttempt(exited, root, request, requestSha,
                                    activity, intentSha, nativeOpenCancellation, deadlineToken))
                            {
                                // The caller source has just been canceled, so this throws
                                // cancellation on the caller's token unless the worker has already
                                // exited.
                                await exited.WaitAsync(nativeOpenCancellation.Token).ConfigureAwait(false);
                                return;
                            }
                            // Decision not exercised: the worker is left to finish under the
                            // ordinary deadline.
                            await exited.WaitAsync(deadlineToken).ConfigureAwait(false);
                            return;
                        }
                        activity.Dispose();
                        activity = null;
                        await Task.Delay(25, deadlineToken).ConfigureAwait(false);
                        continue;
                    }
                    // The native-open budget counts from the first poll that found a lease, not
                    // from process start.
                    uninformative ??= Stopwatch.StartNew();
                    // Example: budget 3 s; a lease first seen at t=1 s may fire from t=4 s, but a
                    // failed confirmation then resets the lease and stopwatch, so the next lease
                    // restarts the count.
                    if (uninformative.Elapsed >= nativeOpenTimeout!.Value)
                    {
                        if (!exited.IsCompleted &&
                            activity.ConfirmActive(deadlineToken) && !exited.IsCompleted)
                        {
                            deadlineToken.ThrowIfCancellationRequested();
                            var intentSha = RecordNativeDeadlineIntent(
                                root, activity, nativeOpenTimeout.Value, uninformative.Elapsed);
                            await CompleteNativeDeadlineAttemptAsync(exited, root, request,
                                requestSha, activity, intentSha, deadlineToken).ConfigureAwait(false);
                            return;
                        }
                        activity.Dispose();
                        activity = null;
                        uninformative = null;
                    }
                }
                // When the deadline is canceled the delay task completes canceled and WhenAny
                // returns it without throwing; the check at the loop top then throws.
                if (await Task.WhenAny(exited, Task.Delay(25, deadlineToken)).ConfigureAwait(false) == exited)
                    break;
            }
            // Propagates the exit task's own completion after the loop leaves through an exit.
            await exited.ConfigureAwait(false);
        }
        finally { activity?.Dispose(); }
    }

    /// <summary>
    /// Returns the hex SHA-256 of the exact bytes passed to WriteNew, which later steps compare
    /// against the file's hash to detect any change.
    /// </summary>
    internal static string RecordNativeCancellationIntent(string root,
        OfficeNativeActivityLease activity, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Anonymous object serialized with default options; property order follows declaration, so
        // the hash is only reproducible from these same bytes.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Schema = 1, Activity = activity.Activity, WorkerAndNativeAlive = true,
            Completed = false, RecordedUtc = DateTimeOffset.UtcNow
        });
        OfficeWorkerEvidence.WriteNew(root, "native-open-cancel-intent.json", bytes);
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Returns true only when the caller source was actually canceled by
    /// ApplyNativeCancellationDecision; a false return means the decision was recorded as not
    /// exercised.
    /// </summary>
    internal static bool CompleteNativeCancellationAttempt(Task workerExit, string root,
        OfficeWorkerRequest request, string requestSha, OfficeNativeActivityLease activity,
        string expectedIntentSha, CancellationTokenSource caller, CancellationToken deadlineToken)
    {
        // One product call. Exactly once decomposed into intent -> confirm -> verified caller cancel.
        deadlineToken.ThrowIfCancellationRequested();
        caller.Token.ThrowIfCancellationRequested();
        var intent = Path.Combine(root, "native-open-cancel-intent.json");
        // The folder name must be the request id in "N" format, and every request field must match
        // the lease's activity; Options are compared through their JSON serialization.
        OfficeDocumentNormalizer.EnsureInside(root, intent);
        if (Path.GetFileName(Path.TrimEndingDirectorySeparator(root)) != request.RequestId.ToString("N") ||
            request.RequestId != activity.Activity.RequestId || requestSha != activity.Activity.RequestSha256 ||
            request.SnapshotPath != activity.Activity.SnapshotPath ||
            request.SnapshotSha256 != activity.Activity.SnapshotSha256 ||
            request.Engine != activity.Activity.Engine ||
            JsonSerializer.Serialize(request.Options) != JsonSerializer.Serialize(activity.Activity.Options) ||
            OfficeWorkerEvidence.Hash(intent, deadlineToken) != expectedIntentSha)
            throw new InvalidDataException("OFFICE_NATIVE_CANCEL_INTENT_CHANGED");
        // Exit is checked before and after the activity confirmation so a worker that exits
        // mid-check is not counted as verified.
        var verified = !workerExit.IsCompleted &&
            activity.ConfirmActive(deadlineToken) && !workerExit.IsCompleted;
        // Rehashed after the confirmation so an intent file changed during it stops the chain
        // before a decision is written.
        if (OfficeWorkerEvidence.Hash(intent, deadlineToken) != expectedIntentSha)
            throw new InvalidDataException("OFFICE_NATIVE_CANCEL_INTENT_CHANGED");
        deadlineToken.ThrowIfCancellationRequested();
        caller.Token.ThrowIfCancellationRequested();
        // The decision file is written whether or not it was verified; only an accepted one is
        // passed on for action.
        var decision = JsonSerializer.SerializeToUtf8Bytes(new OfficeNativeCancellationDecision(1,
            request.RequestId, requestSha, expectedIntentSha, verified,
            verified ? "VERIFIED_NATIVE_OPEN_CALLER_CANCEL" : "NOT_EXERCISED_STATE_CHANGED_AFTER_INTENT",
            DateTimeOffset.UtcNow));
        OfficeWorkerEvidence.WriteNew(root, "native-open-cancel-trigger.json", decision);
        return verified && ApplyNativeCancellationDecision(workerExit, root, activity, expectedIntentSha,
            Convert.ToHexString(SHA256.HashData(decision)), caller, deadlineToken);
    }

    /// <summary>
    /// Returns whether it canceled the caller; every mismatch between the on-disk intent and
    /// decision and the expected hashes throws before any action is taken.
    /// </summary>
    internal static bool ApplyNativeCancellationDecision(Task workerExit, string root,
        OfficeNativeActivityLease activity, string expectedIntentSha, string expectedDecisionSha,
        CancellationTokenSource caller, CancellationToken deadlineToken)
    {
        // The durable decision is authority. Repeat its last equivalence check at native input.
        deadlineToken.ThrowIfCancellationRequested();
        var callerToken = caller.Token;
        callerToken.ThrowIfCancellationRequested();
        var intent = Path.Combine(root, "native-open-cancel-intent.json");
        var trigger = Path.Combine(root, "native-open-cancel-trigger.json");
        OfficeDocumentNormalizer.EnsureInside(root, intent);
        OfficeDocumentNormalizer.EnsureInside(root, trigger);
        // The decision is read back from disk, and its hash must equal the one computed when it
        // was written, so the acted-on bytes are exactly the recorded bytes.
        var bytes = OfficeNativeActivityLease.ReadStable(trigger, deadlineToken);
        var decision = OfficeNativeActivityLease.ReadStrict<OfficeNativeCancellationDecision>(bytes);
        // Beyond the hash, the decision must be accepted, carry the verified outcome, and hold a
        // non-default UTC time whose offset is zero.
        if (Path.GetFileName(Path.TrimEndingDirectorySeparator(root)) != activity.Activity.RequestId.ToString("N") ||
            Convert.ToHexString(SHA256.HashData(bytes)) != expectedDecisionSha ||
            decision.Schema != 1 || decision.RequestId != activity.Activity.RequestId ||
            decision.RequestSha256 != activity.Activity.RequestSha256 ||
            decision.IntentSha256 != expectedIntentSha || !decision.Accepted ||
            decision.Outcome != "VERIFIED_NATIVE_OPEN_CALLER_CANCEL" || decision.RecordedUtc == default ||
            decision.RecordedUtc.Offset != TimeSpan.Zero ||
            OfficeWorkerEvidence.Hash(intent, deadlineToken) != expectedIntentSha)
            throw new InvalidDataException("OFFICE_NATIVE_CANCEL_DECISION_CHANGED");
        var actionIntent = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Schema = 1, RequestId = activity.Activity.RequestId, activity.Activity.RequestSha256,
            IntentSha256 = expectedIntentSha, DecisionSha256 = expectedDecisionSha, RecordedUtc = DateTimeOffset.UtcNow
        });
        // The action intent is recorded before the final liveness check, so evidence of the
        // planned cancel always comes before the cancel itself.
        OfficeWorkerEvidence.WriteNew(root, "native-open-cancel-action-intent.json", actionIntent);
        var actionIntentSha = Convert.ToHexString(SHA256.HashData(actionIntent));
        var shouldCancel = !workerExit.IsCompleted &&
            activity.ConfirmActive(deadlineToken) && !workerExit.IsCompleted;
        // All three evidence files are rehashed after the liveness check; any change aborts before
        // the caller is touched.
        if (OfficeWorkerEvidence.Hash(intent, deadlineToken) != expectedIntentSha ||
            OfficeWorkerEvidence.Hash(trigger, deadlineToken) != expectedDecisionSha ||
            OfficeWorkerEvidence.Hash(Path.Combine(root, "native-open-cancel-action-intent.json"), deadlineToken) != actionIntentSha)
            throw new InvalidDataException("OFFICE_NATIVE_CANCEL_DECISION_CHANGED");
        // The caller token was checked on entry and again here, which is why the record below
        // stores CallerCancelledBefore as false.
        deadlineToken.ThrowIfCancellationRequested();
        callerToken = caller.Token;
        callerToken.ThrowIfCancellationRequested();
        Exception? triggerFailure = null;
        var actionRecordedUtc = DateTimeOffset.UtcNow;
        // A throwing cancellation callback is captured so the action record is still written
        // before the failure is rethrown.
        if (shouldCancel)
            try { caller.Cancel(); }
            catch (Exception error) { triggerFailure = error; }
        try
        {
            OfficeWorkerEvidence.WriteNew(root, "native-open-cancel-action.json", JsonSerializer.SerializeToUtf8Bytes(new
            {
                Schema = 1, RequestId = activity.Activity.RequestId, activity.Activity.RequestSha256,
                IntentSha256 = expectedIntentSha, DecisionSha256 = expectedDecisionSha, ActionIntentSha256 = actionIntentSha,
                CancelInvoked = shouldCancel,
                CallerCancelledBefore = false, CallerCancelledAfter = caller.IsCancellationRequested,
                Outcome = shouldCancel ? "CALLER_CANCEL_INVOKED" : "NOT_EXERCISED_STATE_CHANGED_AFTER_DECISION",
                CallbackFailureType = triggerFailure?.GetType().FullName, BeforeInvocationUtc = actionRecordedUtc,
                RecordedUtc = DateTimeOffset.UtcNow
            }));
        }
        catch (Exception evidenceFailure) when (triggerFailure is not null)
        {
            // If writing the record also fails, both failures surface together, the callback
            // failure first.
            throw new AggregateException(triggerFailure, evidenceFailure);
        }
        // Rethrows the callback failure with its original stack trace once the record is on disk.
        if (triggerFailure is not null) ExceptionDispatchInfo.Capture(triggerFailure).Throw();
        return shouldCancel;
    }

    /// <summary>
    /// Records the budget and elapsed time in milliseconds alongside the activity; the returned
    /// hash ties the deadline trigger to these exact bytes.
    /// </summary>
    internal static string RecordNativeDeadlineIntent(string root,
        OfficeNativeActivityLease activity, TimeSpan budget, TimeSpan elapsed)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Schema = 1, Activity = activity.Activity, BudgetMilliseconds = budget.TotalMilliseconds,
            ElapsedMilliseconds = elapsed.TotalMilliseconds, WorkerAndNativeAlive = true,
            Completed = false, RecordedUtc = DateTimeOffset.UtcNow
        });
        OfficeWorkerEvidence.WriteNew(root, "native-open-deadline-intent.json", bytes);
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Throws cancellation when the budget was verified; otherwise records the decision as not
    /// exercised and waits for exit under the deadline token.
    /// </summary>
    internal static async Task CompleteNativeDeadlineAttemptAsync(Task workerExit, string root,
        OfficeWorkerRequest request, string requestSha, OfficeNativeActivityLease activity,
        string expectedIntentSha, CancellationToken deadlineToken)
    {
        deadlineToken.ThrowIfCancellationRequested();
        var intent = Path.Combine(root, "native-open-deadline-intent.json");
        OfficeDocumentNormalizer.EnsureInside(root, intent);
        // Same binding checks as the cancellation chain: folder name, request fields against the
        // lease's activity, and the intent file's hash.
        if (Path.GetFileName(Path.TrimEndingDirectorySeparator(root)) != request.RequestId.ToString("N") ||
            request.RequestId != activity.Activity.RequestId || requestSha != activity.Activity.RequestSha256 ||
            request.SnapshotPath != activity.Activity.SnapshotPath ||
            request.SnapshotSha256 != activity.Activity.SnapshotSha256 ||
            request.Engine != activity.Activity.Engine ||
            JsonSerializer.Serialize(request.Options) != JsonSerializer.Serialize(activity.Activity.Options) ||
            OfficeWorkerEvidence.Hash(intent, deadlineToken) != expectedIntentSha)
            throw new InvalidDataException("OFFICE_NATIVE_DEADLINE_INTENT_CHANGED");
        var verified = !workerExit.IsCompleted &&
            activity.ConfirmActive(deadlineToken) && !workerExit.IsCompleted;
        // Re-read the immutable intent immediately after validation.
        if (OfficeWorkerEvidence.Hash(intent, deadlineToken) != expectedIntentSha)
            throw new InvalidDataException("OFFICE_NATIVE_DEADLINE_INTENT_CHANGED");
        // The trigger file is written before the cancellation is thrown, so a verified deadline
        // always leaves its decision on disk.
        OfficeWorkerEvidence.WriteNew(root, "native-open-deadline-trigger.json", JsonSerializer.SerializeToUtf8Bytes(new
        {
            Schema = 1, RequestId = request.RequestId, RequestSha256 = requestSha,
            IntentSha256 = expectedIntentSha, Accepted = verified,
            Outcome = verified ? "VERIFIED_NATIVE_OPEN_DEADLINE" : "NOT_EXERCISED_STATE_CHANGED_AFTER_INTENT",
            RecordedUtc = DateTimeOffset.UtcNow
        }));
        if (verified) throw new OperationCanceledException(
            "Office verified native-open budget elapsed.", deadlineToken);
        await workerExit.WaitAsync(deadlineToken).ConfigureAwait(false);
    }

    internal static async Task<OfficeWorkerResult> ReadCompletedOutcomeAsync(
        string root, OfficeWorkerRequest request, string requestSha, OfficeWorkerIdentity worker,
        int exitCode, CancellationToken ct)
    {
        // result.json in the request folder is the worker's receipt; a missing file or one over 8
        // MiB (8,388,608 bytes) is treated as no result.
        var resultPath = Path.Combine(root, "result.json");
        OfficeWorkerResult? result = null;
        Exception? readFailure = null;
        try
        {
            if (File.Exists(resultPath) && new FileInfo(resultPath).Length <= 8 * 1024 * 1024)
            {
                var encoded = await File.ReadAllTextAsync(resultPath).ConfigureAwait(false);
                result = JsonSerializer.Deserialize<OfficeWorkerResult>(encoded);
            }
        }
        catch (Exception error) { readFailure = error; }
        // Any one of a cleanup error code, either flag file, or a failed CleanupMatches check
        // marks cleanup as unconfirmed; the match is told whether the receipt claims success.
        var cleanupUnconfirmed = result?.CleanupErrorCode is not null ||
            File.Exists(Path.Combine(root, "cleanup-warning.flag")) ||
            File.Exists(Path.Combine(root, "retain-office.flag")) ||
            !OfficeWorkerEvidence.CleanupMatches(root, request, requestSha, worker,
                result?.Succeeded == true);
        if (ct.IsCancellationRequested)
            return ResolveDeadlineOutcome(ct, cleanupUnconfirmed, cleanupUnconfirmed ? readFailure : null);
        // A malformed JSON receipt is treated as no result (OFFICE_WORKER_NO_VALID_RESULT); any
        // other read failure means the receipt itself is unconfirmed.
        if (readFailure is not null && readFailure is not JsonException)
            throw new OfficeCleanupException(SR.Get("Render.Office.WorkerReceiptUnconfirmed"),
                "OFFICE_WORKER_RECEIPT_UNCONFIRMED", readFailure);
        return ResolveResult(result, exitCode, cleanupUnconfirmed);
    }

    /// <summary>
    /// Cancellation always throws; a timeout returns a failed result unless a cleanup failure
    /// forces an exception.
    /// </summary>
    internal static OfficeWorkerResult ResolveDeadlineOutcome(CancellationToken ct,
        bool cleanupUnconfirmed, Exception? cleanupFailure)
    {
        cleanupUnconfirmed |= cleanupFailure is not null;
        if (ct.IsCancellationRequested)
        {
            if (cleanupUnconfirmed) throw new OfficeCleanupCanceledException(
                SR.Get("Render.Office.CanceledUnconfirmed"), ct, cleanupFailure);
            throw new OperationCanceledException(SR.Get("Render.Office.Canceled"), ct);
        }
        // Example: a timeout with a clean stop returns code OFFICE_WORKER_TIMEOUT with no cleanup
        // code; a stop that did not match its evidence returns
        // OFFICE_WORKER_TIMEOUT_CLEANUP_UNCONFIRMED with CleanupErrorCode
        // OFFICE_CLEANUP_UNCONFIRMED.
        var code = cleanupUnconfirmed ? "OFFICE_WORKER_TIMEOUT_CLEANUP_UNCONFIRMED" : "OFFICE_WORKER_TIMEOUT";
        if (cleanupFailure is not null)
            throw new OfficeCleanupException(SR.Get("Render.Office.TimeoutUnconfirmed"), code, cleanupFailure);
        return new OfficeWorkerResult(false, code, null)
        {
            CleanupErrorCode = cleanupUnconfirmed ? "OFFICE_CLEANUP_UNCONFIRMED" : null
        };
    }

    /// <summary>
    /// The flag file is flushed to disk before the stop action, so a crash after the stop still
    /// leaves the warning that ReadCompletedOutcomeAsync checks.
    /// </summary>
    internal static async Task StopWorkerWithCleanupWarningAsync(string root,
        Action stopWorker, Func<Task> waitForExit)
    {
        using (var warning = new FileStream(Path.Combine(root, "cleanup-warning.flag"),
            FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
        {
            // Written only into an empty file, so repeated stops keep the first text rather than
            // appending.
            if (warning.Length == 0)
            {
                var bytes = Encoding.UTF8.GetBytes("Worker stop requested; Office ownership/cleanup unconfirmed. No Office process was force-terminated.");
                warning.Write(bytes);
            }
            warning.Flush(true);
        }
        // The wait for exit is bounded by ForcedExitBudget and throws TimeoutException when
        // exceeded.
        stopWorker();
        await waitForExit().WaitAsync(OfficeWorkerStopRequest.ForcedExitBudget, CancellationToken.None)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Success passes through unchanged only with a success flag, exit code 0 and no cleanup issue;
    /// every other case becomes a failed result that keeps any cleanup code.
    /// </summary>
    internal static OfficeWorkerResult ResolveResult(OfficeWorkerResult? result, int exitCode,
        bool cleanupUnconfirmed)
    {
        var cleanup = cleanupUnconfirmed ? "OFFICE_CLEANUP_UNCONFIRMED" : result?.CleanupErrorCode;
        if (result is { Succeeded: true } && exitCode == 0 && cleanup is null) return result;
        // Examples: the worker reports failure with ErrorCode X, giving X; success with exit code
        // 1 and clean cleanup gives OFFICE_WORKER_FAILED; no receipt and clean cleanup gives
        // OFFICE_WORKER_NO_VALID_RESULT; a worker failure with no error code and unconfirmed
        // cleanup gives OFFICE_CLEANUP_UNCONFIRMED.
        var code = (result is { Succeeded: false } ? result.ErrorCode : null)
            ?? (cleanup is null ? (result is null ? "OFFICE_WORKER_NO_VALID_RESULT" : "OFFICE_WORKER_FAILED")
            : "OFFICE_CLEANUP_UNCONFIRMED");
        return new OfficeWorkerResult(false, code, null) { CleanupErrorCode = cleanup };
    }
}
