/*
 * Holds an exclusive lock on a root folder for a converter cache and audits a journal in which
 * each worker run leaves a started record and, later, a closed record. AcquireAsync takes the lock
 * and runs CheckExisting. CheckExisting first loads any operator acknowledgement, then pairs every
 * started record with its closed record, re-hashes the run folder and re-proves cleanup,
 * collecting the successful runs that RequireClosedCache consults. Begin and TryComplete write one
 * such pair for the lease's own run. When the journal cannot be proven, the recovery methods pin
 * the whole tree, require that no blocking processes remain and store a user-protected
 * acknowledgement that moves the cache to a new epoch folder.
 */
using PrintSplitter.Application;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrintSplitter.Domain.Localization;
namespace PrintSplitter.Rendering;

// The root lock file is held exclusively for the lease's lifetime. Startup
// validates the journal of started and closed worker runs before any cache
// admission. Startup never silently removes a run in which evidence says a
// worker started.
internal sealed class OfficeAdmissionLease : IDisposable
{
    /// <summary>
    /// Required constructor parameters must be present and unknown JSON members throw, so a record
    /// with a missing or extra field fails to deserialize instead of binding defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Strict = new() { RespectRequiredConstructorParameters = true, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    private readonly string _root;
    private readonly string _journal;
    private readonly FileStream _lock;
    /// <summary>
    /// Keyed by absolute run folder path, compared case-insensitively. CheckExisting fills it only
    /// for runs whose closed record reports success and whose proof held again at startup.
    /// </summary>
    private readonly Dictionary<string, Started> _successfulRuns = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// State of the single run started through Begin on this lease. _startedSha is the hash of the
    /// started record as written; TryComplete checks it again, so a record changed after Begin
    /// makes completion fail.
    /// </summary>
    private Started? _started;
    private string? _startedPath, _startedSha;
    /// <summary>
    /// Set only by LoadRecovery, from the review id of the one valid acknowledgement.
    /// CacheDirectory then becomes "cache-" plus that id, a different folder from the plain "cache"
    /// used before any recovery.
    /// </summary>
    private string? _cacheEpoch;
    /// <summary>
    /// Allows only one RecordManualRecovery per lease.
    /// </summary>
    private bool _recoveryCommitted;
    internal string CacheDirectory => Path.Combine(_root, _cacheEpoch is null ? "cache" : "cache-" + _cacheEpoch);
    private OfficeAdmissionLease(string root, FileStream lease) { _root = root; _journal = Path.Combine(root, "office-admission"); _lock = lease; }
    /// <summary>
    /// Blocks the calling thread until both the lock and the journal check have finished.
    /// </summary>
    internal static OfficeAdmissionLease Acquire(string root) => AcquireAsync(root, CancellationToken.None).GetAwaiter().GetResult();
    internal static async Task<OfficeAdmissionLease> AcquireAsync(string root, CancellationToken ct)
    {
        // The root is normalized to a full path without a trailing separator.
        // Path.GetDirectoryName results compare equal to it only in that form, and CheckExisting
        // and Begin rely on that comparison.
        ct.ThrowIfCancellationRequested(); root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)); Directory.CreateDirectory(root);
        var path = Path.Combine(root, "office-admission.lock"); OfficeDocumentNormalizer.EnsureInside(root, path);
        FileStream held;
        // FileShare.None makes a second open of the lock file fail with IOException while this
        // stream is open, which is reported as OFFICE_ADMISSION_BUSY. Only Dispose releases it.
        try { held = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException ex) { throw new OfficeCleanupException(SR.Get("Render.Office.AdmissionBusy"), "OFFICE_ADMISSION_BUSY", ex); }
        var admission = new OfficeAdmissionLease(root, held);
        // The token goes to CheckExisting but not to Task.Run, so the check always starts and
        // observes cancellation itself. Failures other than cancellation or an
        // IOfficeCleanupUnconfirmed exception are wrapped as OFFICE_ADMISSION_UNCONFIRMED. On
        // every failing path the lock is released before the exception leaves.
        try { await Task.Run(() => admission.CheckExisting(ct), CancellationToken.None).ConfigureAwait(false); return admission; }
        catch (Exception ex) when (ex is not OperationCanceledException and not IOfficeCleanupUnconfirmed) { admission.Dispose(); throw new OfficeCleanupException(SR.Get("Render.Office.CleanupUnconfirmed"), "OFFICE_ADMISSION_UNCONFIRMED", ex); }
        catch { admission.Dispose(); throw; }
    }
    private void CheckExisting(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested(); OfficeDocumentNormalizer.EnsureInside(_root, _journal); Directory.CreateDirectory(_journal);
        // Must run before the scan, because it returns the runs, journal entries and generations a
        // valid acknowledgement already covers and may set the cache epoch. With no
        // acknowledgement files it returns three empty lists.
        var quarantine = LoadRecovery(ct);
        // Preserve conservative bytes without frontend involvement. A partial,
        // changed, or stale recovery acknowledgement fails cache admission
        // until a new operator challenge is completed.
        var entries = Directory.GetFileSystemEntries(_journal);
        // Starts with the quarantined run folders. Each paired started record adds its run, so a
        // second started record for the same run makes Add return false and fails as REBOUND.
        var covered = new HashSet<string>(quarantine.Runs.Select(p => Path.Combine(_root, p)), StringComparer.OrdinalIgnoreCase);
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            var relative = Path.GetRelativePath(_root, entry);
            // Acknowledged entries are accepted as they stand. An unlisted entry whose name before
            // the first dot is an acknowledged generation means a record for a quarantined run
            // appeared after sign-off, for example a closed record written after the review saw
            // only its started record.
            if (quarantine.JournalEntries.Contains(relative, StringComparer.OrdinalIgnoreCase)) allowed.Add(entry);
            else
            {
                var name = Path.GetFileName(entry);
                var dot = name.IndexOf('.');
                if (dot > 0 && quarantine.JournalGenerations.Contains(name[..dot], StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("OFFICE_RECOVERY_LATE_JOURNAL_EVIDENCE");
            }
        }
        // Only started records drive the pairing. Closed records become allowed only through their
        // started record, so an orphan closed record is left for the SetEquals check below.
        foreach (var started in entries.Where(p => p.EndsWith(".started.json", StringComparison.Ordinal)))
        {
            if (allowed.Contains(started)) continue;
            ct.ThrowIfCancellationRequested(); OfficeDocumentNormalizer.EnsureInside(_root, started);
            var record = Read<Started>(started);
            // The file name must be the generation in N format plus ".started.json", so a record
            // copied under another name is rejected. The timestamp must carry a zero UTC offset.
            if (record.Schema != 1 || record.Generation == Guid.Empty || record.RequestId == Guid.Empty || Path.GetFileName(started) != $"{record.Generation:N}.started.json" || record.RecordedUtc == default || record.RecordedUtc.Offset != TimeSpan.Zero) throw new InvalidDataException("OFFICE_ADMISSION_START_INVALID");
            var requestPath = Path.GetFullPath(record.RequestPath); OfficeDocumentNormalizer.EnsureInside(_root, requestPath);
            var bound = Path.GetDirectoryName(requestPath)!;
            // The request must sit at root/<RequestId in N format>/request.json, exactly one level
            // below the root, and no earlier record may have claimed that run.
            if (Path.GetFileName(requestPath) != "request.json" || Path.GetFileName(bound) != record.RequestId.ToString("N") || !string.Equals(Path.GetDirectoryName(bound), _root, StringComparison.OrdinalIgnoreCase) || !covered.Add(bound)) throw new InvalidDataException("OFFICE_ADMISSION_REQUEST_REBOUND");
            allowed.Add(started);
            var closedPath = Path.Combine(_journal, $"{record.Generation:N}.closed.json"); allowed.Add(closedPath);
            // A started record without its closed record is evidence that a worker ran with no
            // proven end. Startup stops here instead of removing it.
            if (!File.Exists(closedPath)) throw new InvalidDataException("OFFICE_ADMISSION_PENDING");
            OfficeDocumentNormalizer.EnsureInside(_root, closedPath);
            var closed = Read<Closed>(closedPath);
            // StartedSha256 binds the closed record to the exact bytes of its started record. The
            // close time may not precede the start, and at least one pin is required.
            if (closed.Schema != 1 || closed.Generation != record.Generation || closed.StartedSha256 != OfficeWorkerEvidence.Hash(started) || closed.RecordedUtc < record.RecordedUtc || closed.RecordedUtc.Offset != TimeSpan.Zero || closed.Originals.Count == 0) throw new InvalidDataException("OFFICE_ADMISSION_CLOSE_INVALID");
            var pins = Capture(bound, ct);
            // Re-hashing the run folder must reproduce the pins stored at close, element by
            // element in the same ordinal order. Proof must also pass again with the recorded
            // outcome.
            if (!pins.SequenceEqual(closed.Originals) || !Proof(record, closed.ConversionSucceeded, ct)) throw new InvalidDataException("OFFICE_ADMISSION_ORIGINALS_CHANGED");
            if (closed.ConversionSucceeded) _successfulRuns.Add(bound, record);
        }
        // Every journal entry must have been allowed, either by the acknowledgement or by a proven
        // pair. Any other file fails, whether an orphan closed record or an unknown file.
        if (!allowed.SetEquals(entries)) throw new InvalidDataException("OFFICE_ADMISSION_PARTIAL_OR_FOREIGN");
        // A non-empty folder named as an N-format guid that neither a pair nor the acknowledgement
        // covers needs review. Empty folders of that form are tolerated.
        foreach (var run in Directory.GetDirectories(_root).Where(p => Guid.TryParseExact(Path.GetFileName(p), "N", out _))) { ct.ThrowIfCancellationRequested(); OfficeDocumentNormalizer.EnsureInside(_root, run); if (!covered.Contains(run) && Directory.GetFileSystemEntries(run).Length > 0) throw new InvalidDataException("OFFICE_ADMISSION_LEGACY_REVIEW_REQUIRED"); }
    }
    /// <summary>
    /// Admits a cached document only against a proven successful run with the same RequestId. Its
    /// snapshot and part paths must lie inside that run, and the request's expected installation
    /// must equal the caller's value under !=. Provenance must match request.json and the started
    /// record, and parts must match result.json. Options and parts are compared through their
    /// default JSON serialization, so any difference in order or value is a mismatch.
    /// </summary>
    internal void RequireClosedCache(NormalizedDocument cached, OfficeInstallationBinding? expectedInstallation = null)
    {
        var run = Path.Combine(_root, cached.RequestId.ToString("N"));
        if (cached.RequestId == Guid.Empty || !_successfulRuns.TryGetValue(run, out var start))
            throw new OfficeCleanupException(SR.Get("Render.Office.CacheCleanupUnconfirmed"), "OFFICE_CACHE_CLEANUP_UNCONFIRMED");
        OfficeDocumentNormalizer.EnsureInside(run, cached.Provenance.OriginalSnapshotPath);
        foreach (var part in cached.Parts) OfficeDocumentNormalizer.EnsureInside(run, part.FixedDocumentPath);
        var request = Read<OfficeWorkerRequest>(start.RequestPath);
        if (request.ExpectedInstallation != expectedInstallation) throw new OfficeCleanupException(SR.Get("Render.Office.CacheInstallRebound"), "OFFICE_CACHE_INSTALLATION_REBOUND");
        var result = ReadResult(Path.Combine(run, "result.json"));
        var provenance = cached.Provenance;
        if (!string.Equals(provenance.OriginalPath, start.OriginalPath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(provenance.OriginalSnapshotPath, request.SnapshotPath, StringComparison.OrdinalIgnoreCase) ||
            provenance.OriginalSha256 != request.SnapshotSha256 ||
            provenance.EngineFamily != request.Engine.Family || provenance.EngineVersion != request.Engine.Version ||
            !string.Equals(provenance.EngineExecutable, request.Engine.ExecutablePath, StringComparison.OrdinalIgnoreCase) ||
            JsonSerializer.Serialize(provenance.Options) != JsonSerializer.Serialize(request.Options) ||
            JsonSerializer.Serialize(cached.Parts) != JsonSerializer.Serialize(result.Parts))
            throw new OfficeCleanupException(SR.Get("Render.Office.CacheEvidenceRebound"), "OFFICE_CACHE_EVIDENCE_REBOUND");
    }
    /// <summary>
    /// Only one run per lease. The request path must follow the same root/&lt;id&gt;/request.json
    /// layout that CheckExisting enforces later.
    /// </summary>
    internal void Begin(string requestPath, OfficeWorkerRequest request, string? originalPath = null)
    {
        if (_started is not null) throw new InvalidOperationException("OFFICE_ADMISSION_ALREADY_STARTED");
        requestPath = Path.GetFullPath(requestPath); OfficeDocumentNormalizer.EnsureInside(_root, requestPath);
        var run = Path.GetDirectoryName(requestPath)!;
        if (Path.GetFileName(requestPath) != "request.json" || Path.GetFileName(run) != request.RequestId.ToString("N") || !string.Equals(Path.GetDirectoryName(run), _root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("OFFICE_ADMISSION_REQUEST_PATH");
        // A fresh generation guid names the record. The request file's hash is taken now so that
        // Proof detects later edits. OriginalPath defaults to the request's snapshot path.
        var started = new Started(1, Guid.NewGuid(), request.RequestId, requestPath, OfficeWorkerEvidence.Hash(requestPath), Path.GetFullPath(originalPath ?? request.SnapshotPath), OfficeWorkerEvidence.CurrentWorker(), DateTimeOffset.UtcNow);
        var file = $"{started.Generation:N}.started.json"; OfficeWorkerEvidence.WriteNew(_journal, file, JsonSerializer.SerializeToUtf8Bytes(started));
        // The hash comes from the file as written, the same way TryComplete recomputes it, so the
        // two compare like with like.
        _started = started; _startedPath = Path.Combine(_journal, file); _startedSha = OfficeWorkerEvidence.Hash(_startedPath);
    }
    /// <summary>
    /// Returns false instead of throwing, including when the started record changed since Begin or
    /// proof fails. On those early returns no closed record exists, so the next startup reports
    /// OFFICE_ADMISSION_PENDING for this generation.
    /// </summary>
    internal bool TryComplete(bool conversionSucceeded)
    {
        try
        {
            if (_started is null || _startedPath is null || OfficeWorkerEvidence.Hash(_startedPath) != _startedSha || !Proof(_started, conversionSucceeded)) return false;
            var run = Path.GetDirectoryName(_started.RequestPath)!;
            // Capture after reading proof.
            var originals = Capture(run);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new Closed(1, _started.Generation, _startedSha!, conversionSucceeded, originals, DateTimeOffset.UtcNow));
            // This is the same 1 MiB limit that Read enforces, so a closed record too large to
            // read back is never written.
            if (bytes.Length > 1024 * 1024) return false;
            OfficeWorkerEvidence.WriteNew(_journal, $"{_started.Generation:N}.closed.json", bytes);
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Re-proves a run from its folder. Neither flag file may exist, request.json must still hash
    /// as at start and carry the same id, and the snapshot must lie inside the run and match its
    /// hash. cleanup-result.json must be readable. For a success, result.json must show success
    /// with no error codes and at least one part. A missing file throws from Read, not false.
    /// </summary>
    private bool Proof(Started start, bool conversionSucceeded, CancellationToken ct = default)
    {
        var run = Path.GetDirectoryName(start.RequestPath)!;
        if (File.Exists(Path.Combine(run, "cleanup-warning.flag")) || File.Exists(Path.Combine(run, "retain-office.flag")) || OfficeWorkerEvidence.Hash(start.RequestPath, ct) != start.RequestSha256) return false;
        var request = Read<OfficeWorkerRequest>(start.RequestPath);
        if (request.RequestId != start.RequestId) return false;
        OfficeDocumentNormalizer.EnsureInside(run, request.SnapshotPath);
        if (OfficeWorkerEvidence.Hash(request.SnapshotPath, ct) != request.SnapshotSha256) return false;
        var cleanup = Read<OfficeFinalCleanup>(Path.Combine(run, "cleanup-result.json"));
        if (conversionSucceeded)
        {
            var result = ReadResult(Path.Combine(run, "result.json"));
            if (!result.Succeeded || result.ErrorCode is not null || result.CleanupErrorCode is not null || result.Parts is not { Count: > 0 }) return false;
        }
        // The cleanup worker must share the starter's user and session and must not have started
        // earlier. It must also be confirmed exited with a zero wait, so a live worker fails at
        // once.
        if (cleanup.Worker.UserSid != start.Producer.UserSid || cleanup.Worker.SessionId != start.Producer.SessionId || cleanup.Worker.StartTimeUtcTicks < start.Producer.StartTimeUtcTicks || !OfficeWorkerEvidence.ConfirmNativeExitAsync(new OwnedOfficeProcess(cleanup.Worker.ProcessId, cleanup.Worker.StartTimeUtcTicks, cleanup.Worker.ExecutablePath), TimeSpan.Zero).GetAwaiter().GetResult()) return false;
        return OfficeWorkerEvidence.CleanupMatches(run, request, start.RequestSha256, cleanup.Worker, conversionSucceeded);
    }
    /// <summary>
    /// Size is checked before reading, so an oversized record is never loaded. A JSON null literal
    /// throws instead of returning null.
    /// </summary>
    private static T Read<T>(string path) { if (new FileInfo(path).Length > 1024 * 1024) throw new InvalidDataException("OFFICE_ADMISSION_RECORD_OVERSIZE"); return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Strict) ?? throw new InvalidDataException("OFFICE_ADMISSION_RECORD_NULL"); }
    /// <summary>
    /// Results may be up to 8 MiB, larger than the 1 MiB allowed for other records.
    /// </summary>
    private static OfficeWorkerResult ReadResult(string path) { if (new FileInfo(path).Length > 8 * 1024 * 1024) throw new InvalidDataException("OFFICE_ADMISSION_RESULT_OVERSIZE"); return JsonSerializer.Deserialize<OfficeWorkerResult>(File.ReadAllBytes(path), Strict) ?? throw new InvalidDataException("OFFICE_ADMISSION_RESULT_NULL"); }
    /// <summary>
    /// Pins every file under the run recursively as a root-relative path, length and hash. The pins
    /// are sorted ordinally so they compare element by element with stored Originals. Folders are
    /// not pinned, so adding an empty folder leaves the result unchanged.
    /// </summary>
    private IReadOnlyList<Pin> Capture(string run, CancellationToken ct = default)
    {
        var pins = new List<Pin>();
        CaptureDirectory(run, pins, ct);
        return pins.OrderBy(p => p.Path, StringComparer.Ordinal).ToArray();
    }
    private void CaptureDirectory(string directory, List<Pin> pins, CancellationToken ct)
    {
        OfficeDocumentNormalizer.EnsureInside(_root, directory);
        foreach (var entry in Directory.GetFileSystemEntries(directory))
        {
            ct.ThrowIfCancellationRequested(); OfficeDocumentNormalizer.EnsureInside(_root, entry);
            if (Directory.Exists(entry)) CaptureDirectory(entry, pins, ct);
            else pins.Add(new Pin(Path.GetRelativePath(_root, entry), new FileInfo(entry).Length, OfficeWorkerEvidence.Hash(entry, ct)));
        }
    }
    /// <summary>
    /// Releasing the stream frees the lock; no other state is cleared.
    /// </summary>
    public void Dispose() => _lock.Dispose();

    private string RecoveryDirectory => Path.Combine(_root, "office-recovery");
    /// <summary>
    /// Takes the same lock as AcquireAsync but skips CheckExisting, so recovery can work on a root
    /// whose journal fails admission. The root must already exist, and CacheDirectory stays the
    /// plain cache folder on this lease.
    /// </summary>
    internal static async Task<OfficeAdmissionLease> OpenRecoveryLeaseAsync(string root, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested(); root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (!Directory.Exists(root)) throw new InvalidDataException(SR.Get("Render.Office.RecoveryNoDir"));
        var lockPath = Path.Combine(root, "office-admission.lock"); OfficeDocumentNormalizer.EnsureInside(root, lockPath);
        FileStream held;
        try { held = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException ex) { throw new OfficeCleanupException(SR.Get("Render.Office.RecoveryBusy"), "OFFICE_ADMISSION_BUSY", ex); }
        await Task.CompletedTask;
        return new OfficeAdmissionLease(root, held);
    }
    internal RecoveryChallenge CreateRecoveryChallenge(CancellationToken ct)
    {
        // State pins the whole root except the recovery folder and the lock file. Scopes name each
        // other top-level entry plus each journal entry on its own, so ScopePins cover the same
        // files in units LoadRecovery can re-capture. Existing acknowledgement files are pinned so
        // that a later competing acknowledgement is detected.
        var state = CaptureRecoveryState(ct);
        var journal = Directory.Exists(_journal) ? Directory.GetFileSystemEntries(_journal) : [];
        var runs = Directory.GetDirectories(_root).Where(p => Guid.TryParseExact(Path.GetFileName(p), "N", out _)).Select(p => Path.GetRelativePath(_root, p)).Order(StringComparer.Ordinal).ToArray();
        var scopes = Directory.GetFileSystemEntries(_root).Where(p => !ExcludedRecoveryEntry(p) && !string.Equals(p, _journal, StringComparison.OrdinalIgnoreCase)).Concat(journal).Select(p => Path.GetRelativePath(_root, p)).Order(StringComparer.Ordinal).ToArray();
        var journalEntries = journal.Select(p => Path.GetRelativePath(_root, p)).Order(StringComparer.Ordinal).ToArray();
        // The part of each name before the first dot is kept when it parses as an N-format guid. A
        // started and a closed record of one run both yield that generation once.
        var journalGenerations = journal.Select(p => Path.GetFileName(p).Split('.')[0]).Where(p => Guid.TryParseExact(p, "N", out _)).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal).ToArray();
        return new RecoveryChallenge(1, Guid.NewGuid(), _root, OfficeWorkerEvidence.CurrentWorker(), state, RecoveryDigest(state), scopes, CaptureRecoveryScopes(scopes, ct), runs, journalEntries, journalGenerations, CaptureAckRecords(ct), DateTimeOffset.UtcNow);
    }
    /// <summary>
    /// Caller and root must match the challenge creator. Processes are checked, then the state and
    /// acknowledgement folder are compared with the challenge. Processes and state are then checked
    /// once more just before writing, so a process started or a file changed during the first
    /// comparison is still caught.
    /// </summary>
    internal string RecordManualRecovery(RecoveryChallenge challenge, Func<IReadOnlyList<string>> checkProcesses, CancellationToken ct)
    {
        if (_recoveryCommitted) throw new InvalidOperationException(SR.Get("Render.Office.RecoveryAlreadyCommitted"));
        if (challenge.Root != _root || challenge.Actor != OfficeWorkerEvidence.CurrentWorker()) throw new InvalidDataException(SR.Get("Render.Office.RecoveryIdentityChanged"));
        ct.ThrowIfCancellationRequested();
        var blockers = checkProcesses();
        if (blockers.Count > 0) throw new OfficeCleanupException(SR.Format("Render.Office.RecoveryBlockers", string.Join("；", blockers)), "OFFICE_RECOVERY_PROCESSES_UNCONFIRMED");
        if (!CaptureRecoveryState(ct).SequenceEqual(challenge.State) || !CaptureAckRecords(ct).SequenceEqual(challenge.PreviousAckRecords))
            throw new OfficeCleanupException(SR.Get("Render.Office.RecoveryEvidenceStale"), "OFFICE_RECOVERY_REVIEW_STALE");
        blockers = checkProcesses();
        if (blockers.Count > 0) throw new OfficeCleanupException(SR.Get("Render.Office.RecoveryStillRunning"), "OFFICE_RECOVERY_PROCESSES_UNCONFIRMED");
        if (!CaptureRecoveryState(ct).SequenceEqual(challenge.State)) throw new OfficeCleanupException(SR.Get("Render.Office.RecoveryPreCommitStale"), "OFFICE_RECOVERY_REVIEW_STALE");
        ct.ThrowIfCancellationRequested();
        var payload = JsonSerializer.SerializeToUtf8Bytes(new RecoveryAck(1, challenge, true, true, "MANUALLY_QUARANTINED_NOT_CLEAN", Array.Empty<string>(), DateTimeOffset.UtcNow));
        if (payload.Length > 10 * 1024 * 1024) throw new InvalidDataException(SR.Get("Render.Office.RecoveryManifestTooLarge"));
        // The entropy binds the ciphertext to this root and review id, and CurrentUser scope
        // limits unprotecting to the same user. An envelope moved to another root or renamed id
        // fails to unprotect in LoadRecovery.
        var protectedPayload = ProtectedData.Protect(payload, RecoveryEntropy(challenge.ReviewId), DataProtectionScope.CurrentUser);
        var envelope = JsonSerializer.SerializeToUtf8Bytes(new ProtectedRecoveryAck(1, challenge.ReviewId, _root, "DPAPI_CURRENT_USER_V1", Convert.ToBase64String(protectedPayload)));
        if (envelope.Length > 16 * 1024 * 1024) throw new InvalidDataException(SR.Get("Render.Office.RecoveryManifestTooLarge"));
        OfficeDocumentNormalizer.EnsureInside(_root, RecoveryDirectory); Directory.CreateDirectory(RecoveryDirectory);
        // The name is the review id in N format, which LoadRecovery requires to match both the
        // envelope and the inner review.
        var file = $"{challenge.ReviewId:N}.ack.json";
        OfficeWorkerEvidence.WriteNew(RecoveryDirectory, file, envelope);
        // Set only after the write succeeds, so a failure before this point leaves another attempt
        // possible.
        _recoveryCommitted = true;
        return Path.Combine(RecoveryDirectory, file);
    }
    /// <summary>
    /// Each acknowledgement file is tried on its own, and any failure other than cancellation just
    /// skips it. Exactly one must survive; if files exist and none is valid, admission fails.
    /// Example: review A starts with no prior acknowledgements, and a later review B sees A. For A
    /// the other records [B] differ from its stored [], so A is skipped; for B, [A] matches. If two
    /// reviews both began from [], each sees the other and both are skipped.
    /// </summary>
    private Quarantine LoadRecovery(CancellationToken ct)
    {
        var records = CaptureAckRecords(ct);
        if (records.Count == 0) return new([], [], []);
        var valid = new List<RecoveryAck>();
        foreach (var record in records)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                var path = Path.Combine(_root, record.Path);
                // Folders and envelopes over 16 MiB are skipped without being read.
                if (record.Directory || record.Length > 16 * 1024 * 1024) continue;
                var protectedAck = JsonSerializer.Deserialize<ProtectedRecoveryAck>(File.ReadAllBytes(path), Strict);
                if (protectedAck is null || protectedAck.Schema != 1 || protectedAck.Root != _root || protectedAck.Protection != "DPAPI_CURRENT_USER_V1" || Path.GetFileName(path) != $"{protectedAck.ReviewId:N}.ack.json") continue;
                var ackBytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedAck.Ciphertext), RecoveryEntropy(protectedAck.ReviewId), DataProtectionScope.CurrentUser);
                var ack = JsonSerializer.Deserialize<RecoveryAck>(ackBytes, Strict);
                if (ack is null || ack.Schema != 1 || ack.Review.Schema != 1 || ack.Review.Root != _root || ack.Review.ReviewId == Guid.Empty ||
                    Path.GetFileName(path) != $"{ack.Review.ReviewId:N}.ack.json" ||
                    !ack.DocumentsSaved || !ack.OfficeAndClientClosed || ack.Disposition != "MANUALLY_QUARANTINED_NOT_CLEAN" || ack.ProcessBlockers.Count > 0 ||
                    ack.RecordedUtc < ack.Review.RecordedUtc || ack.RecordedUtc.Offset != TimeSpan.Zero || ack.Review.Actor.UserSid != OfficeWorkerEvidence.CurrentWorker().UserSid || ack.Review.StateSha256 != RecoveryDigest(ack.Review.State))
                    continue;
                var currentAcks = records.Where(p => p.Path != record.Path).ToArray();
                if (!currentAcks.SequenceEqual(ack.Review.PreviousAckRecords)) continue;
                // The scopes are pinned again now and must equal the pins taken at review time, so
                // a change to any reviewed file after sign-off invalidates the acknowledgement.
                if (!CaptureRecoveryScopes(ack.Review.Scopes, ct).SequenceEqual(ack.Review.ScopePins)) continue;
                valid.Add(ack);
            }
            catch (OperationCanceledException) { throw; }
            catch { continue; }
        }
        if (valid.Count != 1) throw new InvalidDataException("OFFICE_RECOVERY_ACK_PARTIAL_FORKED_OR_CHANGED");
        var review = valid[0].Review;
        _cacheEpoch = review.ReviewId.ToString("N");
        return new(review.Runs, review.JournalEntries, review.JournalGenerations);
    }
    /// <summary>
    /// The recovery folder and lock file are excluded because writing an acknowledgement or holding
    /// the lock would change them.
    /// </summary>
    private bool ExcludedRecoveryEntry(string path) => string.Equals(path, RecoveryDirectory, StringComparison.OrdinalIgnoreCase) || string.Equals(path, Path.Combine(_root, "office-admission.lock"), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Walks the whole root recursively. Folders are pinned with length 0 and an empty hash, so an
    /// added empty folder changes the state. The result is sorted ordinally.
    /// </summary>
    private IReadOnlyList<RecoveryPin> CaptureRecoveryState(CancellationToken ct)
    {
        var result = new List<RecoveryPin>();
        foreach (var top in Directory.GetFileSystemEntries(_root).Where(p => !ExcludedRecoveryEntry(p))) CaptureRecoveryEntry(top, result, ct);
        return result.OrderBy(p => p.Path, StringComparer.Ordinal).ToArray();
    }
    private IReadOnlyList<RecoveryPin> CaptureRecoveryScopes(IReadOnlyList<string> scopes, CancellationToken ct)
    {
        // Duplicate, absolute and excluded scopes are rejected. After capture, a path appearing
        // twice means one scope contained another, for example "x" and "x/y".
        if (scopes.Distinct(StringComparer.OrdinalIgnoreCase).Count() != scopes.Count) throw new InvalidDataException("OFFICE_RECOVERY_DUPLICATE_SCOPE");
        var result = new List<RecoveryPin>();
        foreach (var relative in scopes)
        {
            if (Path.IsPathFullyQualified(relative)) throw new InvalidDataException("OFFICE_RECOVERY_SCOPE_ABSOLUTE");
            var path = Path.Combine(_root, relative); OfficeDocumentNormalizer.EnsureInside(_root, path);
            if (ExcludedRecoveryEntry(path)) throw new InvalidDataException("OFFICE_RECOVERY_SCOPE_EXCLUDED");
            CaptureRecoveryEntry(path, result, ct);
        }
        var pins = result.OrderBy(p => p.Path, StringComparer.Ordinal).ToArray();
        if (pins.Select(p => p.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != pins.Length) throw new InvalidDataException("OFFICE_RECOVERY_OVERLAPPING_SCOPE");
        return pins;
    }
    private IReadOnlyList<RecoveryPin> CaptureAckRecords(CancellationToken ct)
    {
        // Evidence-record boundary: scan the fixed immediate child, never an
        // origin or working-directory tree.
        OfficeDocumentNormalizer.EnsureInside(_root, RecoveryDirectory);
        // Pins everything in the recovery folder recursively; a missing folder yields an empty
        // list.
        var result = new List<RecoveryPin>();
        if (Directory.Exists(RecoveryDirectory))
            foreach (var entry in Directory.GetFileSystemEntries(RecoveryDirectory)) CaptureRecoveryEntry(entry, result, ct);
        return result.OrderBy(p => p.Path, StringComparer.Ordinal).ToArray();
    }
    private void CaptureRecoveryEntry(string path, List<RecoveryPin> result, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested(); OfficeDocumentNormalizer.EnsureInside(_root, path);
        var relative = Path.GetRelativePath(_root, path);
        if (Directory.Exists(path))
        {
            result.Add(new(relative, true, 0, ""));
            foreach (var child in Directory.GetFileSystemEntries(path)) CaptureRecoveryEntry(child, result, ct);
        }
        else result.Add(new(relative, false, new FileInfo(path).Length, OfficeWorkerEvidence.Hash(path, ct)));
    }
    /// <summary>
    /// Hashes the JSON form of the pin list, so order and every field affect the digest.
    /// </summary>
    private static string RecoveryDigest(IReadOnlyList<RecoveryPin> pins) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(pins)));
    private byte[] RecoveryEntropy(Guid id) => Encoding.UTF8.GetBytes($"PrintSplitter.OfficeRecoveryAck.v1|{_root}|{id:N}");
    /// <summary>
    /// Gathers process identities from the started, cleanup-result, native-stage and owned-office
    /// records in the challenge state, and engine executable base names from request.json.
    /// Oversized or unreadable records are skipped. Every recorded process not confirmed exited is
    /// a blocker. So is every running process whose name is in the set or starts with
    /// PrintSplitter, except the challenge actor matched by id and start time.
    /// </summary>
    internal IReadOnlyList<string> CheckRecoveryProcesses(RecoveryChallenge challenge)
    {
        var blockers = new List<string>();
        var owned = new HashSet<OwnedOfficeProcess>();
        var officeNames = new HashSet<string>(["WINWORD", "EXCEL", "POWERPNT", "wps", "et", "wpp", "PrintSplitter.App", "PrintSplitter.OfficeProbe"], StringComparer.OrdinalIgnoreCase);
        foreach (var pin in challenge.State.Where(p => !p.Directory && p.Path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
        {
            var path = Path.Combine(_root, pin.Path);
            try
            {
                if (pin.Length > 1024 * 1024) continue;
                var name = Path.GetFileName(path);
                if (name.EndsWith(".started.json", StringComparison.Ordinal))
                {
                    var start = Read<Started>(path);
                    owned.Add(new(start.Producer.ProcessId, start.Producer.StartTimeUtcTicks, start.Producer.ExecutablePath));
                }
                else if (name == "cleanup-result.json")
                {
                    var final = Read<OfficeFinalCleanup>(path);
                    owned.Add(new(final.Worker.ProcessId, final.Worker.StartTimeUtcTicks, final.Worker.ExecutablePath));
                    if (final.Native is not null) owned.Add(final.Native);
                }
                else if (name.StartsWith("native-stage-", StringComparison.Ordinal))
                {
                    var stage = Read<OfficeConversionStage>(path);
                    owned.Add(new(stage.Worker.ProcessId, stage.Worker.StartTimeUtcTicks, stage.Worker.ExecutablePath));
                    if (stage.Native is not null) owned.Add(stage.Native);
                }
                else if (name == "owned-office.json") owned.Add(Read<OwnedOfficeProcess>(path));
                else if (name == "request.json") officeNames.Add(Path.GetFileNameWithoutExtension(Read<OfficeWorkerRequest>(path).Engine.ExecutablePath));
            }
            catch { continue; }
        }
        foreach (var process in owned)
        {
            if (!OfficeWorkerEvidence.ConfirmNativeExitAsync(process, TimeSpan.Zero).GetAwaiter().GetResult())
                blockers.Add(SR.Format("Render.Office.RecoveryRecordedPidRunning", process.ProcessId));
        }
        Process[] processes;
        try { processes = Process.GetProcesses(); }
        catch (Exception ex) { return [SR.Format("Render.Office.RecoveryProcessListFailed", ex.GetType().Name)]; }
        foreach (var process in processes)
        {
            // Each Process object is disposed after use. One whose name or start time cannot be
            // read becomes a blocker instead of being ignored.
            using (process)
            {
                try
                {
                    if (process.Id == challenge.Actor.ProcessId && process.StartTime.ToUniversalTime().Ticks == challenge.Actor.StartTimeUtcTicks) continue;
                    if (officeNames.Contains(process.ProcessName) || process.ProcessName.StartsWith("PrintSplitter", StringComparison.OrdinalIgnoreCase))
                        blockers.Add(SR.Format("Render.Office.RecoverySaveAndClose", process.ProcessName, process.Id));
                }
                catch (Exception ex) { blockers.Add(SR.Format("Render.Office.RecoveryProcessUnverified", process.Id, ex.GetType().Name)); }
            }
        }
        // Removes repeated messages, for example one process recorded in several journal files.
        return blockers.Distinct(StringComparer.Ordinal).ToArray();
    }
    internal sealed record RecoveryPin(string Path, bool Directory, long Length, string Sha256);
    /// <summary>
    /// Serialized inside RecoveryAck and read back with Strict options, so every field must
    /// round-trip exactly.
    /// </summary>
    internal sealed record RecoveryChallenge(int Schema, Guid ReviewId, string Root, OfficeWorkerIdentity Actor, IReadOnlyList<RecoveryPin> State, string StateSha256, IReadOnlyList<string> Scopes, IReadOnlyList<RecoveryPin> ScopePins, IReadOnlyList<string> Runs, IReadOnlyList<string> JournalEntries, IReadOnlyList<string> JournalGenerations, IReadOnlyList<RecoveryPin> PreviousAckRecords, DateTimeOffset RecordedUtc);
    private sealed record Started(int Schema, Guid Generation, Guid RequestId, string RequestPath, string RequestSha256, string OriginalPath, OfficeWorkerIdentity Producer, DateTimeOffset RecordedUtc);
    private sealed record Pin(string Path, long Length, string Sha256);
    /// <summary>
    /// Originals holds the run's file pins taken at close; CheckExisting requires the folder to
    /// still match them.
    /// </summary>
    private sealed record Closed(int Schema, Guid Generation, string StartedSha256, bool ConversionSucceeded, IReadOnlyList<Pin> Originals, DateTimeOffset RecordedUtc);
    private sealed record RecoveryAck(int Schema, RecoveryChallenge Review, bool DocumentsSaved, bool OfficeAndClientClosed, string Disposition, IReadOnlyList<string> ProcessBlockers, DateTimeOffset RecordedUtc);
    private sealed record ProtectedRecoveryAck(int Schema, Guid ReviewId, string Root, string Protection, string Ciphertext);
    /// <summary>
    /// Lists what a valid acknowledgement lets CheckExisting accept without pairing, all as paths
    /// or names relative to the root.
    /// </summary>
    private sealed record Quarantine(IReadOnlyList<string> Runs, IReadOnlyList<string> JournalEntries, IReadOnlyList<string> JournalGenerations);
}
