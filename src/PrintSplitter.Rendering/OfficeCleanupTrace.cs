/*
 * Records each cleanup step as a numbered JSON file whose parent field is the SHA-256 of the
 * previous step's bytes, then writes a terminal cleanup-trace.json naming the last sequence and
 * its hash. Record and Finish share the sequence counter, the previous hash and the finished flag,
 * and every write first rechecks that request.json still hashes to the expected value. Any
 * recording failure makes the trace unhealthy, so later records are dropped and Finish throws.
 * Matches later re-reads the files and requires exact names, an unbroken hash chain,
 * non-decreasing UTC times and agreement with the request, worker and process.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using PrintSplitter.Application;

namespace PrintSplitter.Rendering;

/// <summary>
/// FinalStepSha256 holds the hash of the last step file, so altering any step breaks the chain that
/// Matches rebuilds.
/// </summary>
internal sealed record OfficeCleanupTraceResult(int Schema, string Scope, Guid RequestId, string RequestSha256, OfficeEngineDescriptor Engine, OfficeWorkerIdentity Worker, OwnedOfficeProcess Native, int FinalSequence, string FinalStepSha256, bool Cleaned, bool Released, bool Exited, DateTimeOffset RecordedUtc);

internal sealed partial class OfficeCleanupTrace
{
    internal const string Scope = "CLEANUP_DIAGNOSTIC_ONLY";
    private readonly string _root;
    private readonly OfficeWorkerRequest _request;
    private readonly string _requestSha;
    private readonly OfficeWorkerIdentity _worker;
    private readonly OwnedOfficeProcess _native;
    private readonly Action<string, string, byte[]> _write;
    /// <summary>
    /// _sequence is the number of the last step written, with 0 meaning none. _previous is the hex
    /// hash of that step's bytes and is null before the first step.
    /// </summary>
    private int _sequence;
    private string? _previous;
    private bool _finished;
    /// <summary>
    /// Turns false on the first failure and is never reset.
    /// </summary>
    internal bool Healthy { get; private set; } = true;
    internal string? TerminalSha256 { get; private set; }
    internal OfficeCleanupTrace(string root, OfficeWorkerRequest request, string requestSha, OfficeWorkerIdentity worker, OwnedOfficeProcess native, Action<string, string, byte[]>? write = null) { _root = root; _request = request; _requestSha = requestSha; _worker = worker; _native = native; _write = write ?? OfficeWorkerEvidence.WriteNew; }
    internal void Record(OfficeCleanupObservation observation, string role, bool? collectionAvailable = null, bool? userControlled = null, int? expectedCount = null, int? observedCount = null)
    {
        // Record never throws. After a failure it returns quietly, and the fault surfaces only
        // through Healthy or through Finish.
        if (!Healthy) return;
        try
        {
            // Caps the trace at 256 steps, which is the same upper bound Matches accepts for
            // FinalSequence.
            if (_finished || _sequence >= 256) throw new InvalidOperationException("OFFICE_CLEANUP_TRACE_FINALIZED");
            CheckRequest();
            int next = checked(_sequence + 1);
            // Only steps whose operation is EXIT carry 5000 in the field after observedCount. All
            // other steps carry null there.
            var step = new OfficeCleanupStep(1, Scope, _request.RequestId, _requestSha, _request.Engine, _worker, _native, next, _previous, observation.Operation, role, observation.State, observation.Result, observation.ExceptionType, observation.HResult, observation.ElapsedMilliseconds, Environment.CurrentManagedThreadId, Thread.CurrentThread.GetApartmentState().ToString(), collectionAvailable, userControlled, expectedCount, observedCount, observation.Operation == "EXIT" ? 5000 : null, DateTimeOffset.UtcNow);
            ValidateStep(step);
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(step);
            _write(_root, $"cleanup-step-{next:D4}.json", bytes);
            // The counter and parent hash advance only after a successful write, and the hash
            // covers exactly the bytes Matches will recompute from disk.
            _sequence = next; _previous = Convert.ToHexString(SHA256.HashData(bytes));
        }
        catch { Healthy = false; }
    }
    internal void Finish(bool cleaned, bool released, bool exited)
    {
        // Finish needs a healthy trace with at least one step, and it runs at most once.
        if (_finished || !Healthy || _sequence == 0) throw new InvalidOperationException("OFFICE_CLEANUP_TRACE_INCOMPLETE");
        // The flag is set before writing, so a failed Finish cannot be retried, and Record also
        // stops accepting steps.
        _finished = true;
        try
        {
            CheckRequest();
            var result = new OfficeCleanupTraceResult(1, Scope, _request.RequestId, _requestSha, _request.Engine, _worker, _native, _sequence, _previous!, cleaned, released, exited, DateTimeOffset.UtcNow);
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(result);
            _write(_root, "cleanup-trace.json", bytes);
            TerminalSha256 = Convert.ToHexString(SHA256.HashData(bytes));
        }
        catch { Healthy = false; throw; }
    }
    private void CheckRequest()
    {
        string p = Path.Combine(_root, "request.json"); OfficeDocumentNormalizer.EnsureInside(_root, p);
        if (OfficeWorkerEvidence.Hash(p) != _requestSha) throw new InvalidDataException("OFFICE_EVIDENCE_REQUEST_CHANGED");
    }
    internal static bool Matches(string root, OfficeWorkerRequest request, string requestSha, OfficeWorkerIdentity worker, OwnedOfficeProcess native, string terminalSha, bool exited, DateTimeOffset anchorUtc)
    {
        try
        {
            string main = Path.Combine(root, "cleanup-trace.json");
            // The wildcard must match only the main file. Any other entry starting with
            // cleanup-trace fails the check.
            string[] traceEntries = Directory.GetFileSystemEntries(root, "cleanup-trace*");
            if (traceEntries.Length != 1 || traceEntries[0] != main) return false;
            byte[] terminal = Read(main);
            if (Convert.ToHexString(SHA256.HashData(terminal)) != terminalSha) return false;
            var result = OfficeNativeActivityLease.ReadStrict<OfficeCleanupTraceResult>(terminal);
            // Both times must carry a zero offset, and the summary cannot postdate the anchor.
            // Exited also requires Cleaned, Released and a non-null native.
            if (result.Schema != 1 || result.Scope != Scope || result.RequestId != request.RequestId || result.RequestSha256 != requestSha || result.Engine != request.Engine || result.Worker != worker || result.Native != native || result.Exited != exited || result.FinalSequence is < 1 or > 256 || result.RecordedUtc == default || result.RecordedUtc.Offset != TimeSpan.Zero || anchorUtc == default || anchorUtc.Offset != TimeSpan.Zero || result.RecordedUtc > anchorUtc || (result.Exited && (!result.Cleaned || !result.Released || native is null))) return false;
            string[] stepEntries = Directory.GetFileSystemEntries(root, "cleanup-step-*");
            // For example, FinalSequence 3 expects exactly cleanup-step-0001 to 0003.json. A
            // missing file, or an extra cleanup-step-0004.json, fails the check.
            var expected = Enumerable.Range(1, result.FinalSequence).Select(n => Path.Combine(root, $"cleanup-step-{n:D4}.json")).ToHashSet(StringComparer.Ordinal);
            if (stepEntries.Length != expected.Count || stepEntries.Any(p => !expected.Contains(p))) return false;
            // The chain starts with a null parent, matching the first Record call.
            string? parent = null; DateTimeOffset? previousTime = null;
            for (int n = 1; n <= result.FinalSequence; n++)
            {
                byte[] bytes = Read(Path.Combine(root, $"cleanup-step-{n:D4}.json"));
                var step = OfficeNativeActivityLease.ReadStrict<OfficeCleanupStep>(bytes); ValidateStep(step);
                if (step.Sequence != n || step.ParentSha256 != parent || step.RequestId != request.RequestId || step.RequestSha256 != requestSha || step.Engine != request.Engine || step.Worker != worker || step.Native != native || (previousTime is { } previous && step.RecordedUtc < previous) || step.RecordedUtc > result.RecordedUtc) return false;
                parent = Convert.ToHexString(SHA256.HashData(bytes)); previousTime = step.RecordedUtc;
            }
            // The rebuilt chain must end at the recorded final hash, and request.json must still
            // be unchanged.
            return parent == result.FinalStepSha256 && OfficeWorkerEvidence.Hash(Path.Combine(root, "request.json")) == requestSha;
        }
        catch { return false; }
    }
    /// <summary>
    /// A step must carry this scope, a sequence within the 256-step cap, a parent hash exactly when
    /// it is not the first, one of the cleanup operations, and an exit budget only on EXIT.
    /// </summary>
    private static void ValidateStep(OfficeCleanupStep step)
    {
        if (step.Schema != 1 || step.Scope != Scope || step.Sequence is < 1 or > 256 || (step.Sequence == 1) != (step.ParentSha256 is null)
            || (step.ParentSha256 is not null && !OfficeWorkerRuntimeAdmission.Digest(step.ParentSha256))
            || step.Operation is not ("OWNERSHIP" or "CHECK" or "CLOSE" or "QUIT" or "RELEASE" or "EXIT") || string.IsNullOrEmpty(step.Role) || string.IsNullOrEmpty(step.State)
            || (step.Operation == "EXIT") != (step.ExitBudgetMilliseconds == 5000) || step.RecordedUtc.Offset != TimeSpan.Zero)
            throw new InvalidDataException("OFFICE_CLEANUP_STEP_INVALID");
    }
    /// <summary>
    /// A missing file, or one over 64 KiB, is rejected before it is read.
    /// </summary>
    private static byte[] Read(string path) { OfficeDocumentNormalizer.EnsureInside(Path.GetDirectoryName(path), path); if (!File.Exists(path) || new FileInfo(path).Length > 64 * 1024) throw new InvalidDataException("OFFICE_CLEANUP_TRACE_MISSING"); return OfficeNativeActivityLease.ReadStable(path); }
}
