/*
 * Lets a parent process publish a cooperative stop record for an Office conversion worker, and
 * lets the worker detect that record. Both sides first re-verify the request directory: its folder
 * name must match the request id, and request.json must still hash to the recorded digest and
 * deserialize to the same request. Publish checks the live process identity against the expected
 * worker before it writes cooperative-stop.json. ThrowIfRequested compares the current process to
 * the worker, then validates every field of the record before it raises
 * OperationCanceledException. The timing constants bound how long cleanup, forced exit and
 * draining may take.
 */
using System.IO;
using PrintSplitter.Application;
using System.Diagnostics;
using System.Text.Json;

namespace PrintSplitter.Rendering;

/// <summary>
/// Schema 1 JSON record written by Publish and read strictly by ThrowIfRequested, which checks
/// every field against the expected request, digest and worker.
/// </summary>
internal sealed record OfficeCooperativeStop(
    int Schema,
    Guid RequestId,
    string RequestSha256,
    OfficeWorkerIdentity Worker,
    string Reason,
    DateTimeOffset RecordedUtc);

/// <summary>
/// 父行程在驗證 worker 身分後發布取消或 deadline；worker(子行程)的清理上限 120 秒，另有 10 秒強制結束預算；族群層級的 drain 仍有界。
/// </summary>
internal sealed class OfficeWorkerStopRequest
{
    private readonly string _root;
    private readonly OfficeWorkerRequest _request;
    private readonly string _sha;
    private readonly OfficeWorkerIdentity _worker;

    internal const string FileName = "cooperative-stop.json";

    /// <summary>
    /// Returns true when exited completes within CleanupGrace, and awaits it so that any fault or
    /// cancellation in exited is rethrown. Returns false if the task from the caller-supplied
    /// delay, given CleanupGrace, finishes first. If exited has already completed, the delay is
    /// never started.
    /// </summary>
    internal static async Task<bool> WaitForCleanupAsync(
        Task exited,
        Func<TimeSpan, Task> delay)
    {
        if (!exited.IsCompleted &&
            !ReferenceEquals(
                await Task.WhenAny(exited, delay(CleanupGrace)).ConfigureAwait(false),
                exited))
        {
            return false;
        }

        await exited.ConfigureAwait(false);
        return true;
    }
    /// <summary>
    /// Runs the stop and waits for it within DrainBudget on the given delay; a stop that outlasts
    /// the budget throws TimeoutException, and one that fails rethrows its own failure.
    /// </summary>
    internal static async Task StopAsync(
        Func<Task> stop,
        Func<TimeSpan, Task> delay,
        CancellationToken cancellationToken)
    {
        var stopping = stop();
        if (!stopping.IsCompleted &&
            !ReferenceEquals(
                await Task.WhenAny(stopping, delay(DrainBudget)).WaitAsync(cancellationToken).ConfigureAwait(false),
                stopping))
            throw new TimeoutException("OFFICE_STOP_DRAIN_TIMEOUT");
        await stopping.ConfigureAwait(false);
    }
    internal static readonly TimeSpan CleanupGrace = TimeSpan.FromSeconds(120);
    internal static readonly TimeSpan ForcedExitBudget = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Totals 135 seconds: 120 of cleanup grace, 10 of forced exit and 5 more.
    /// </summary>
    internal static readonly TimeSpan DrainBudget =
        CleanupGrace + ForcedExitBudget + TimeSpan.FromSeconds(5);

    public OfficeWorkerStopRequest(
        string root,
        OfficeWorkerRequest request,
        string requestSha,
        OfficeWorkerIdentity worker)
    {
        _root = root;
        _request = request;
        _sha = requestSha;
        _worker = worker;
    }

    internal static void Publish(
        Process process,
        string root,
        OfficeWorkerRequest request,
        string requestSha,
        OfficeWorkerIdentity worker,
        string reason)
    {
        // Rechecks that the request directory and the live process still match; it runs before the
        // write and is also passed to AtomicWrite.
        void VerifyOwner()
        {
            VerifyRequest(root, request, requestSha);
            if (!SameWorker(OfficeWorkerRuntimeAdmission.ReadIdentity(process), worker))
                throw new InvalidDataException("OFFICE_STOP_WORKER_CHANGED");
        }
        VerifyOwner();
        // Only the two reasons that ThrowIfRequested accepts can be published, so a record with
        // any other reason is never written.
        if (reason is not ("CALLER_CANCELLED" or "DEADLINE"))
            throw new InvalidDataException("OFFICE_STOP_REASON");
        OfficeWorkerRuntimeAdmission.AtomicWrite(
            root,
            FileName,
            JsonSerializer.SerializeToUtf8Bytes(
                new OfficeCooperativeStop(
                    1,
                    request.RequestId,
                    requestSha,
                    worker,
                    reason,
                    DateTimeOffset.UtcNow)),
            VerifyOwner);
    }

    internal void ThrowIfRequested()
    {
        VerifyRequest(_root, _request, _sha);
        var path = Path.Combine(_root, FileName);
        OfficeWorkerRuntimeAdmission.Plain(path);
        // No stop file means no stop was requested. A directory at that path counts as present and
        // goes on to the strict read.
        if (!File.Exists(path) && !Directory.Exists(path)) return;
        // The record applies only if this process is still the worker identified at construction.
        using var current = Process.GetCurrentProcess();
        if (!SameWorker(
            OfficeWorkerRuntimeAdmission.ReadIdentity(current),
            _worker))
            throw new InvalidDataException("OFFICE_STOP_WORKER_CHANGED");
        var stop = OfficeNativeActivityLease.ReadStrict<OfficeCooperativeStop>(
            OfficeNativeActivityLease.ReadStable(path,
                    System.Threading.CancellationToken.None));
        // The record must match this request, digest and worker, and carry one of the two reasons.
        // Its timestamp must be UTC, no earlier than the worker's start and not in the future;
        // anything else is a binding error rather than a stop.
        if (stop.Schema != 1 ||
            stop.RequestId != _request.RequestId ||
            stop.RequestSha256 != _sha ||
            !SameWorker(stop.Worker, _worker) ||
            stop.Reason is not ("CALLER_CANCELLED" or "DEADLINE") ||
            stop.RecordedUtc.Offset != TimeSpan.Zero ||
            stop.RecordedUtc.UtcTicks < _worker.StartTimeUtcTicks ||
            stop.RecordedUtc > DateTimeOffset.UtcNow)
            throw new InvalidDataException("OFFICE_STOP_BINDING");
        // A valid record always ends in cancellation and never in a normal return.
        throw new OperationCanceledException("OFFICE_COOPERATIVE_STOP");
    }

    /// <summary>
    /// Returns false if either identity is null; the executable path compares case-insensitively
    /// and all other fields compare exactly.
    /// </summary>
    private static bool SameWorker(
        OfficeWorkerIdentity? actual,
        OfficeWorkerIdentity expected) =>
        actual != null && expected != null &&
        actual.ProcessId == expected.ProcessId &&
        actual.StartTimeUtcTicks == expected.StartTimeUtcTicks &&
        actual.UserSid == expected.UserSid &&
        actual.SessionId == expected.SessionId &&
        string.Equals(
            actual.ExecutablePath,
            expected.ExecutablePath,
            StringComparison.OrdinalIgnoreCase);

    private static void VerifyRequest(
        string root,
        OfficeWorkerRequest request,
        string sha)
    {
        OfficeWorkerRuntimeAdmission.Plain(root);
        // The root folder must be named by the request id as 32 hex digits without hyphens (format
        // N), and sha must pass Digest.
        if (Path.GetFileName(root) != request.RequestId.ToString("N") ||
            !OfficeWorkerRuntimeAdmission.Digest(sha))
            throw new InvalidDataException("OFFICE_STOP_REQUEST_BINDING");
        var path = Path.Combine(root, "request.json");
        OfficeWorkerRuntimeAdmission.Plain(path);
        var bytes = OfficeNativeActivityLease.ReadStable(
            path,
            System.Threading.CancellationToken.None);
        // request.json must hash to sha, and its re-serialized form must equal the in-memory
        // request, so a changed file and a different request object are both rejected.
        if (OfficeWorkerRuntimeAdmission.Hash(bytes) != sha ||
            JsonSerializer.Serialize(
                OfficeNativeActivityLease.ReadStrict<OfficeWorkerRequest>(bytes)) !=
            JsonSerializer.Serialize(request))
            throw new InvalidDataException("OFFICE_STOP_REQUEST_CHANGED");
    }
}
