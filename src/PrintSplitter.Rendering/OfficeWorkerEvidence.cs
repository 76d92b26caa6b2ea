/*
 * The worker's evidence journal and the parent's check of it. Each Record writes a write-once
 * native-stage-NNNN.json whose ParentSha256 is the hash of the stage before it; the cleanup trace
 * is anchored as a stage of its own, and Finish writes cleanup-result.json naming the final stage.
 * CleanupMatches re-reads that chain from the parent side and, when Office was activated, requires
 * a confirmed exit and a cleanup trace that Matches. ConfirmNativeExitAsync waits for a process to
 * end and then lets the kernel generation evidence decide.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using PrintSplitter.Application;

namespace PrintSplitter.Rendering;

internal sealed class OfficeWorkerEvidence
{
    private readonly string _root;
    private readonly OfficeWorkerRequest _request;
    private readonly string _requestSha;
    private readonly OfficeWorkerIdentity _worker;
    private int _sequence;
    private string? _previous;

    /// <summary>The Office process this run proved it started; null until ownership is verified.</summary>
    internal OwnedOfficeProcess? Native { get; set; }

    internal OfficeWorkerEvidence(string requestPath, OfficeWorkerRequest request, byte[] requestBytes)
    {
        _root = Path.GetDirectoryName(Path.GetFullPath(requestPath))!;
        _request = request;
        _requestSha = OfficeWorkerRuntimeAdmission.Hash(requestBytes);
        _worker = CurrentWorker();
    }

    internal void Record(string phase, string observation)
    {
        if (Hash(Path.Combine(_root, "request.json")) != _requestSha) throw new InvalidDataException("OFFICE_EVIDENCE_REQUEST_CHANGED");
        int next = checked(_sequence + 1);
        var stage = new OfficeConversionStage(1, _request.RequestId, _requestSha, _request.SnapshotPath, _request.SnapshotSha256,
            _request.Engine, _request.Options, _worker, Native!, _worker.UserSid, Native is null ? null : _worker.SessionId,
            next, phase, observation, _previous!, DateTimeOffset.UtcNow);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(stage);
        WriteNew(_root, StageName(next), bytes);
        _sequence = next; _previous = OfficeWorkerRuntimeAdmission.Hash(bytes);
    }

    internal void RecordWorkbookExports(IReadOnlyList<NormalizedPart> parts, NormalizedPart combined)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new OfficeWorkbookExports(1, _request.RequestId, _requestSha, _worker, Native!, parts, combined));
        WriteNew(_root, "workbook-exports.json", bytes);
        Record("WORKBOOK_EXPORTS", OfficeWorkerRuntimeAdmission.Hash(bytes));
    }

    /// <summary>A trace needs the owned process, so there is none before ownership was verified.</summary>
    internal OfficeCleanupTrace? BeginCleanupTrace() => Native is null ? null : new OfficeCleanupTrace(_root, _request, _requestSha, _worker, Native);

    internal void AnchorCleanupTrace(OfficeCleanupTrace trace) =>
        Record("CLEANUP_TRACE", trace.TerminalSha256 ?? throw new InvalidOperationException("OFFICE_CLEANUP_TRACE_INCOMPLETE"));

    internal void Finish(bool activationAttempted, bool exitConfirmed)
    {
        if (_sequence == 0 || _previous is null) throw new InvalidOperationException("OFFICE_EVIDENCE_EMPTY");
        string disposition = exitConfirmed ? "OFFICE_EXIT_CONFIRMED" : activationAttempted ? "RETAINED_FOR_REVIEW" : "NOT_ACTIVATED";
        WriteNew(_root, "cleanup-result.json", JsonSerializer.SerializeToUtf8Bytes(new OfficeFinalCleanup(1, _request.RequestId, _requestSha, _worker,
            Native!, _worker.UserSid, Native is null ? null : _worker.SessionId, activationAttempted, exitConfirmed, disposition, _sequence, _previous, DateTimeOffset.UtcNow)));
    }

    private static string StageName(int sequence) => $"native-stage-{sequence:D4}.json";

    internal static string Hash(string path, CancellationToken ct = default)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        ct.ThrowIfCancellationRequested();
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    internal static OfficeWorkerIdentity CurrentWorker()
    {
        using var self = Process.GetCurrentProcess();
        return OfficeWorkerRuntimeAdmission.ReadIdentity(self);
    }

    /// <summary>Creates the file, never overwrites it, and flushes it to disk before returning.</summary>
    internal static void WriteNew(string root, string name, byte[] bytes)
    {
        if (Path.GetFileName(name) != name) throw new InvalidDataException("OFFICE_EVIDENCE_NAME");
        var path = Path.Combine(root, name);
        OfficeDocumentNormalizer.EnsureInside(root, path);
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
        stream.Write(bytes);
        stream.Flush(true);
    }

    /// <summary>
    /// Returns false unless the stage chain is whole and bound to this request and worker, and, when
    /// Office was activated, its exit was confirmed and the anchored cleanup trace matches.
    /// </summary>
    internal static bool CleanupMatches(string root, OfficeWorkerRequest request, string requestSha, OfficeWorkerIdentity worker, bool conversionSucceeded)
    {
        try
        {
            var final = OfficeNativeActivityLease.ReadStrict<OfficeFinalCleanup>(OfficeNativeActivityLease.ReadStable(Path.Combine(root, "cleanup-result.json")));
            if (final.Schema != 1 || final.RequestId != request.RequestId || final.RequestSha256 != requestSha || !SameWorker(final.Worker, worker)
                || final.FinalSequence is < 1 or > 10_000 || final.RecordedUtc.Offset != TimeSpan.Zero
                || Directory.GetFiles(root, "native-stage-*.json").Length != final.FinalSequence) return false;
            string? parent = null; OfficeConversionStage? anchor = null;
            for (int n = 1; n <= final.FinalSequence; n++)
            {
                var bytes = OfficeNativeActivityLease.ReadStable(Path.Combine(root, StageName(n)));
                var stage = OfficeNativeActivityLease.ReadStrict<OfficeConversionStage>(bytes);
                if (stage.Schema != 1 || stage.Sequence != n || stage.ParentSha256 != parent || stage.RequestId != request.RequestId
                    || stage.RequestSha256 != requestSha || stage.Worker != final.Worker || stage.RecordedUtc > final.RecordedUtc) return false;
                if (stage.Phase == "CLEANUP_TRACE") anchor = stage;
                parent = OfficeWorkerRuntimeAdmission.Hash(bytes);
            }
            if (parent != final.FinalStageSha256 || Hash(Path.Combine(root, "request.json")) != requestSha) return false;
            if (!final.ActivationAttempted) return !conversionSucceeded;
            return final.OfficeExitConfirmed && final.Native is not null && anchor is not null
                && OfficeCleanupTrace.Matches(root, request, requestSha, final.Worker, final.Native, anchor.Observation, true, anchor.RecordedUtc);
        }
        catch { return false; }
    }

    private static bool SameWorker(OfficeWorkerIdentity actual, OfficeWorkerIdentity expected) =>
        actual.ProcessId == expected.ProcessId && actual.StartTimeUtcTicks == expected.StartTimeUtcTicks && actual.UserSid == expected.UserSid
        && actual.SessionId == expected.SessionId && string.Equals(actual.ExecutablePath, expected.ExecutablePath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Waits up to <paramref name="wait"/> for the process to be gone, then asks the kernel
    /// generation evidence; a process still running, or any refusal, gives false.
    /// </summary>
    internal static async Task<bool> ConfirmNativeExitAsync(OwnedOfficeProcess process, TimeSpan wait)
    {
        var clock = Stopwatch.StartNew();
        while (Running(process))
        {
            if (clock.Elapsed >= wait) return false;
            await Task.Delay(50).ConfigureAwait(false);
        }
        return OfficeProcessGenerationEvidence.Confirm(process, TimeSpan.FromSeconds(2));
    }

    /// <summary>A process that cannot be read counts as running, because its end is not proven.</summary>
    private static bool Running(OwnedOfficeProcess process)
    {
        try
        {
            using var current = Process.GetProcessById(process.ProcessId);
            return !current.HasExited && current.StartTime.ToUniversalTime().Ticks == process.StartTimeUtcTicks;
        }
        catch (ArgumentException) { return false; }
        catch { return true; }
    }
}

/// <summary>Confirms the owned Office process's exit within a budget and traces it as one EXIT step.</summary>
internal static class OfficeWorkerFinalizerDrain
{
    internal static async Task<bool> ConfirmExitAsync(OwnedOfficeProcess native, TimeSpan budget, Action<OfficeCleanupObservation> observer)
    {
        observer(new("EXIT", -1, "INTENT", null, null, null, 0));
        var started = Stopwatch.GetTimestamp();
        bool exited = false; Exception? error = null;
        try { exited = await OfficeWorkerEvidence.ConfirmNativeExitAsync(native, budget).ConfigureAwait(false); }
        catch (Exception failure) { error = failure; }
        observer(new("EXIT", -1, error is null ? "RETURNED" : "THREW", exited, error?.GetType().FullName, error?.HResult, Stopwatch.GetElapsedTime(started).TotalMilliseconds));
        return exited;
    }
}
