/*
 * Decides whether a launched office process has ended, and refuses by returning false whenever any
 * check throws. Confirm validates its inputs and the budget, captures a reference context made of
 * this process and the session's explorer, and then takes two kernel snapshots. Each snapshot is
 * bracketed by platform, context-drift and budget checks, and its query attempts are cross-checked
 * against the calls the source reported. OfficeKernelSnapshot.OriginalGenerationEnded makes the
 * final decision from both snapshots. Every step writes write-once files into a fresh journal
 * directory, and the native helpers read process and token facts while closing every handle before
 * they rethrow.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
namespace PrintSplitter.Rendering;

/// <summary>
/// Every failed rule becomes an InvalidDataException whose message is a refusal code, and Confirm
/// turns that into false.
/// </summary>
internal static class OfficeProcessGenerationEvidence
{
    /// <summary>
    /// Production entry that builds the live source and a new journal. An exception from the
    /// LocalJournal constructor happens before any refusal file can be written, so it only yields
    /// false.
    /// </summary>
    internal static bool Confirm(PrintSplitter.Application.OwnedOfficeProcess identity, TimeSpan budget)
    {
        try
        {
            return Confirm(identity, budget, new LiveSource(), new LocalJournal());
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only when every check passes and OriginalGenerationEnded returns true. Any
    /// exception is recorded best-effort as refusal.json and becomes false.
    /// </summary>
    internal static bool Confirm(
        PrintSplitter.Application.OwnedOfficeProcess identity,
        TimeSpan budget,
        IOfficeGenerationSource source,
        IOfficeGenerationJournal journal)
    {
        // Declared outside the try so the refusal record can show a decision that was reached
        // before a later check failed.
        var originalGenerationEnded = false;
        try
        {
            // Budget gate used between steps and passed to ReadSnapshot, so it also runs inside
            // the kernel query. For LiveSource, Elapsed counts from construction, so with a 2 s
            // budget any step reached after 2.1 s throws.
            void CheckBudget()
            {
                Need(source.Elapsed >= TimeSpan.Zero && source.Elapsed <= budget,
                    "OFFICE_GENERATION_BUDGET_REFUSED");
            }

            // Example: a budget of 2.5 s, a relative executable path or a start time later than
            // now is refused before any native call.
            Need(identity.ProcessId > 0 && identity.StartTimeUtcTicks > 0 &&
                identity.StartTimeUtcTicks <= DateTime.UtcNow.Ticks &&
                Path.IsPathFullyQualified(identity.ExecutablePath) &&
                budget > TimeSpan.Zero && budget <= TimeSpan.FromSeconds(2),
                "OFFICE_GENERATION_INPUT_REFUSED");
            CheckBudget();
            source.CheckPlatform();
            var context = source.CaptureContext();
            ValidateContext(context);
            // The watched process may not be one of the two anchors, because the anchors are
            // reference processes that must appear unchanged in every snapshot.
            Need(identity.ProcessId != context.Self.Pid &&
                identity.ProcessId != context.Explorer.Pid,
                "OFFICE_GENERATION_ANCHOR_TARGET_REFUSED");
            // LocalJournal opens files with CreateNew, so each name can be written only once per
            // run. A repeated name throws and ends as a refusal.
            journal.Record("attempt.json", new
            {
                Scope = "OfficeLiveGenerationObservation",
                Identity = identity,
                Context = context,
                Budget = budget,
                StartedUtc = DateTimeOffset.UtcNow,
                PrintingAuthorized = false
            });

            var snapshots = new List<IReadOnlyList<OfficeKernelProcess>>();
            // Chains the two snapshots: the second snapshot's first attempt may not begin before
            // the first snapshot's last attempt ended.
            DateTimeOffset? previousEnd = null;
            for (var index = 1; index <= 2; index++)
            {
                CheckBudget();
                source.CheckPlatform();
                // Re-captures the context before each snapshot. Any change to the desktop, the
                // session, or either anchor's identity throws a drift refusal.
                Same(context, source.CaptureContext());
                var calls = new List<OfficeKernelAttempt>();
                // The callback keeps each kernel call in memory for ValidateQuery and journals it
                // at once. For example, the third attempt of the second snapshot becomes
                // call-02-03.json.
                var query = source.ReadSnapshot(
                    call =>
                    {
                        calls.Add(call);
                        journal.Record($"call-{index:00}-{calls.Count:00}.json", call);
                    },
                    CheckBudget);
                // The size bounds, 256 bytes to 16 MiB, are checked before any copy is made.
                Need(query.Bytes.Length >= 256 && query.Bytes.Length <= 16 * 1024 * 1024,
                    "OFFICE_GENERATION_RAW_SIZE_REFUSED");
                // One copy is hashed, stored and parsed, so the evidence and the parse always
                // describe the same bytes.
                var raw = query.Bytes.ToArray();
                // Raw bytes and their SHA-256 are journaled before validation, so the evidence
                // survives even when the query is later refused.
                journal.Binary($"snapshot-{index:00}.bin", raw);
                journal.Record($"snapshot-{index:00}-raw.json", new
                {
                    RawBytes = raw.Length,
                    RawSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(raw)),
                    OriginalBase = query.OriginalBase,
                    Attempts = query.Attempts.ToArray(),
                    RecordedUtc = DateTimeOffset.UtcNow,
                    ObservationOnly = true
                });
                CheckBudget();
                ValidateQuery(query, calls, raw.Length);
                Need(previousEnd is null || previousEnd <= query.Attempts[0].BeforeUtc,
                    "OFFICE_GENERATION_SNAPSHOT_TIME_DRIFT");
                // The last attempt's end also serves as the cut-off time for process births in
                // ValidateAnchors.
                previousEnd = query.Attempts[^1].AfterUtc;
                var processes = OfficeKernelSnapshot.Parse(raw, query.OriginalBase);
                // Anchors must match their captured identity in the parsed list, which ties the
                // snapshot to the same session that was checked live.
                ValidateAnchors(processes, context, query.Attempts[^1].AfterUtc);
                Same(context, source.CaptureContext());
                source.CheckPlatform();
                CheckBudget();
                // Only the target and the two anchors are journaled from the parsed list, not
                // every process.
                journal.Record($"snapshot-{index:00}-parsed.json", processes
                    .Where(p => p.Pid == identity.ProcessId || p.Pid == context.Self.Pid ||
                        p.Pid == context.Explorer.Pid)
                    .ToArray());
                snapshots.Add(processes);
            }
            // The verdict is provisional. If a later drift, platform or budget check throws, the
            // method returns false, and this value appears only as ProposedNewerGeneration.
            originalGenerationEnded = OfficeKernelSnapshot.OriginalGenerationEnded(
                snapshots[0], snapshots[1], identity.ProcessId, identity.StartTimeUtcTicks,
                context.Self.Pid, context.Self.StartTicks, context.Explorer.Pid, context.Explorer.StartTicks);
            Same(context, source.CaptureContext());
            source.CheckPlatform();
            CheckBudget();
            journal.Record("observation.json", new
            {
                Scope = "OfficeLiveGenerationObservation",
                Identity = identity,
                Context = context,
                StableNewerGenerationObserved = originalGenerationEnded,
                Elapsed = source.Elapsed,
                RecordedUtc = DateTimeOffset.UtcNow,
                PrintingAuthorized = false,
                RecoveryCommitted = false
            });
            // The last budget check runs after the final write, so a slow disk write still turns
            // into a refusal.
            CheckBudget();
            return originalGenerationEnded;
        }
        catch (Exception ex)
        {
            // Writing the refusal is best-effort. A failure here, such as a journal name that is
            // already used, is swallowed so that false is still returned.
            try
            {
                journal.Record("refusal.json", new
                {
                    Scope = "OfficeLiveGenerationRefusal",
                    ProposedNewerGeneration = originalGenerationEnded,
                    Reason = ex.Message,
                    Type = ex.GetType().FullName,
                    HResult = ex.HResult,
                    RecordedUtc = DateTimeOffset.UtcNow,
                    ExitConfirmed = false
                });
            }
            catch (Exception)
            {
            }
            return false;
        }
    }

    /// <summary>
    /// The code string becomes the exception message, which Confirm stores as Reason in
    /// refusal.json.
    /// </summary>
    private static void Need(bool value, string code)
    {
        if (!value)
            throw new InvalidDataException(code);
    }

    /// <summary>
    /// Requires the interactive WinSta0 station with Default as both the thread and input desktop,
    /// and an active session. Both anchors must be distinct, in the same non-zero session,
    /// non-elevated, with equal SIDs and logon ids and full paths. A logon id of sixteen zeros,
    /// which is zero formatted as X16, is refused.
    /// </summary>
    private static void ValidateContext(OfficeGenerationContext context)
    {
        Need(context.WindowStation == "WinSta0" && context.ThreadDesktop == "Default" &&
            context.InputDesktop == "Default" && context.SessionActive,
            "OFFICE_GENERATION_DESKTOP_REFUSED");
        var self = context.Self;
        var explorer = context.Explorer;
        Need(self.Pid > 0 && explorer.Pid > 0 && self.Pid != explorer.Pid && self.StartTicks > 0 && explorer.StartTicks > 0 &&
            self.Session > 0 && self.Session == explorer.Session && !self.Elevated && !explorer.Elevated &&
            !string.IsNullOrEmpty(self.Sid) && self.Sid == explorer.Sid && !string.IsNullOrEmpty(self.AuthenticationId) &&
            self.AuthenticationId != new string('0', 16) && self.AuthenticationId == explorer.AuthenticationId &&
            Path.IsPathFullyQualified(self.Path) && Path.IsPathFullyQualified(explorer.Path),
            "OFFICE_GENERATION_CONTEXT_REFUSED");
    }

    /// <summary>
    /// Validates the new capture on its own terms first, then requires it to equal the reference
    /// under the context type's == operator.
    /// </summary>
    private static void Same(OfficeGenerationContext expected, OfficeGenerationContext actual)
    {
        ValidateContext(actual);
        Need(expected == actual, "OFFICE_GENERATION_CONTEXT_DRIFT");
    }

    /// <summary>
    /// The attempts reported by the query must be exactly the ones seen through the callback, in
    /// the same order, and there must be one to eight of them.
    /// </summary>
    private static void ValidateQuery(OfficeKernelQuery query, List<OfficeKernelAttempt> recorded, int rawLength)
    {
        Need(query.Attempts.Count is >= 1 and <= 8 && query.Attempts.SequenceEqual(recorded),
            "OFFICE_GENERATION_ATTEMPTS_REFUSED");
        // Each attempt's capacity must be the one NextCapacity derived from the previous attempt,
        // starting at 64 KiB.
        var capacity = 64 * 1024;
        DateTimeOffset? previousEnd = null;
        for (var index = 0; index < query.Attempts.Count; index++)
        {
            var attempt = query.Attempts[index];
            // Attempts must carry UTC times with zero offset, must not run backwards or end in the
            // future, and must not overlap the previous attempt.
            Need(attempt.Capacity == capacity &&
                attempt.BeforeUtc.Offset == TimeSpan.Zero && attempt.AfterUtc.Offset == TimeSpan.Zero &&
                attempt.BeforeUtc != default && attempt.BeforeUtc <= attempt.AfterUtc &&
                attempt.AfterUtc <= DateTimeOffset.UtcNow &&
                (previousEnd is null || (previousEnd.HasValue && previousEnd.Value <= attempt.BeforeUtc)),
                "OFFICE_GENERATION_ATTEMPT_ORDER_REFUSED");
            // Trace: if attempt 0 runs at 65536 and NextCapacity returns 131072, attempt 1 must
            // run at 131072. Only the final attempt may return 0, and its ReturnedLength must
            // equal the raw byte count.
            var next = OfficeKernelSnapshot.NextCapacity(
                attempt.Status, attempt.ReturnedLength, attempt.Capacity, index);
            if (index == query.Attempts.Count - 1)
                Need(next == 0 && attempt.ReturnedLength == rawLength, "OFFICE_GENERATION_QUERY_INCOMPLETE");
            else
                Need(next > 0, "OFFICE_GENERATION_QUERY_AFTER_SUCCESS");
            capacity = next;
            previousEnd = attempt.AfterUtc;
        }
    }

    /// <summary>
    /// Single throws if an anchor's pid is missing or appears twice. Otherwise its start time,
    /// session and case-insensitive image file name must match the capture.
    /// </summary>
    private static void ValidateAnchors(
        IReadOnlyList<OfficeKernelProcess> processes,
        OfficeGenerationContext context,
        DateTimeOffset end)
    {
        foreach (var anchor in new[] { context.Self, context.Explorer })
        {
            var process = processes.Single(p => p.Pid == anchor.Pid);
            Need(process.StartTicks == anchor.StartTicks &&
                process.Session == anchor.Session &&
                process.Name.Equals(Path.GetFileName(anchor.Path), StringComparison.OrdinalIgnoreCase),
                "OFFICE_GENERATION_SNAPSHOT_ANCHOR_REFUSED");
        }
        // A process may lack a start time, but none may have been born after the snapshot
        // finished.
        Need(processes.All(p => p.StartTicks is null || p.StartTicks <= end.UtcTicks),
            "OFFICE_GENERATION_FUTURE_BIRTH_REFUSED");
    }

    /// <summary>
    /// Walks from the full path up to the root and refuses any existing component that is a reparse
    /// point; missing components are skipped. For C:\A\B\f.json it checks f.json if present, then
    /// B, A and C:\.
    /// </summary>
    private static void Plain(string path)
    {
        var current = Path.GetFullPath(path);
        while (current is not null)
        {
            if (File.Exists(current) || Directory.Exists(current))
                Need((File.GetAttributes(current) & FileAttributes.ReparsePoint) == 0,
                    "OFFICE_GENERATION_REPARSE_REFUSED");
            current = Path.GetDirectoryName(current);
        }
    }

    private sealed class LiveSource : IOfficeGenerationSource
    {
        /// <summary>
        /// Starts when the source is constructed, which in the entry overload is just before
        /// Confirm runs, so Elapsed covers the whole observation.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        public TimeSpan Elapsed => _clock.Elapsed;

        /// <summary>
        /// Requires an x64 process on x64 Windows with exactly this version and build, and an
        /// ntdll.dll of exactly this length and hash. Every call opens and rehashes the file; the
        /// length is compared first, so a mismatch skips the hash.
        /// </summary>
        public void CheckPlatform()
        {
            Need(OperatingSystem.IsWindows() &&
                RuntimeInformation.ProcessArchitecture == Architecture.X64 &&
                RuntimeInformation.OSArchitecture == Architecture.X64, "OFFICE_GENERATION_PLATFORM_REFUSED");
            var version = Environment.OSVersion.Version;
            Need(version.Major == 10 && version.Minor == 0 && version.Build == 26200,
                "OFFICE_GENERATION_BUILD_UNVERIFIED");
            var native = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "ntdll.dll");
            Plain(native);
            using var stream = new FileStream(native, FileMode.Open, FileAccess.Read, FileShare.Read);
            Need(stream.Length == 2_522_080 &&
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)) ==
                "A74F7482085EAB125CCC09152AB7E0B5994BCB13E1A7B29880BDBB24179ECB8B",
                "OFFICE_GENERATION_KERNEL_UNVERIFIED");
        }

        /// <summary>
        /// Builds the reference context. Its own process must match the current identity's SID and
        /// process path. Exactly one user session must carry its session id, with state 0 and a
        /// Domain\User equal to the identity name. Exactly one explorer may run in that session,
        /// from the Windows folder.
        /// </summary>
        public OfficeGenerationContext CaptureContext()
        {
            var self = OfficeDesktopProcessNative.Read(Environment.ProcessId);
            var desktop = OfficeReadOnlyDesktop.Capture();
            Need(desktop.Complete && desktop.ReadError is null && desktop.NativeError == 0 &&
                desktop.CleanupError is null && desktop.CleanupNativeError == 0,
                "OFFICE_GENERATION_DESKTOP_QUERY_REFUSED");
            using var identity = WindowsIdentity.GetCurrent();
            Need(self.Sid == identity.User?.Value &&
                self.Path == Environment.ProcessPath,
                "OFFICE_GENERATION_SELF_REBOUND");
            var sessions = desktop.Sessions
                .Where(s => s.Id == self.Session && !string.IsNullOrEmpty(s.User))
                .ToArray();
            Need(sessions.Length == 1 && sessions[0].State == 0 &&
                string.Equals(sessions[0].Domain + "\\" + sessions[0].User, identity.Name,
                    StringComparison.OrdinalIgnoreCase), "OFFICE_GENERATION_SESSION_REFUSED");
            // Every Process object is disposed in finally, even when the count check throws.
            var shells = Process.GetProcessesByName("explorer");
            OfficeDesktopProcessIdentity? shell = null;
            try
            {
                var owned = shells.Where(p => p.SessionId == self.Session).ToArray();
                Need(owned.Length == 1, "OFFICE_GENERATION_EXPLORER_SET_REFUSED");
                shell = OfficeDesktopProcessNative.Read(owned[0].Id);
            }
            finally
            {
                foreach (var shellProcess in shells)
                    shellProcess.Dispose();
            }
            if (shell is null)
                throw new InvalidDataException("OFFICE_GENERATION_EXPLORER_QUERY_REFUSED");
            Need(string.Equals(shell.Path,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                StringComparison.OrdinalIgnoreCase), "OFFICE_GENERATION_EXPLORER_PATH_REFUSED");
            // SessionActive is set to true because the State == 0 check above has already passed.
            return new OfficeGenerationContext(
                Anchor(self), Anchor(shell), desktop.WindowStation, desktop.ThreadDesktop, desktop.InputDesktop, true);
        }

        private static OfficeGenerationAnchor Anchor(OfficeDesktopProcessIdentity process) =>
            new(process.Pid, process.StartTicks, process.Session, process.Path,
               process.Sid, process.AuthenticationId, process.Elevated);

        public OfficeKernelQuery ReadSnapshot(
            Action<OfficeKernelAttempt> recordAttempt, Action checkBudget) =>
            OfficeKernelSnapshot.Query(recordAttempt, checkBudget);
    }

    /// <summary>
    /// Each instance writes into a new GUID-named directory under
    /// LocalApplicationData\PrintSplitter\ProcessGenerationEvidence, so evidence from separate runs
    /// never mixes.
    /// </summary>
    private sealed class LocalJournal : IOfficeGenerationJournal
    {
        private readonly string _root;

        public LocalJournal()
        {
            _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PrintSplitter", "ProcessGenerationEvidence", Guid.NewGuid().ToString("N"));
            // Checks for reparse points both before and after creation. The directory must not
            // exist beforehand and must be empty afterwards, otherwise the constructor throws.
            Plain(_root);
            Need(!Directory.Exists(_root), "OFFICE_GENERATION_EVIDENCE_REPLAY_REFUSED");
            Directory.CreateDirectory(_root);
            Plain(_root);
            Need(!Directory.EnumerateFileSystemEntries(_root).Any(),
                "OFFICE_GENERATION_EVIDENCE_NOT_EMPTY");
        }

        public void Record(string name, object value) =>
            Binary(name, JsonSerializer.SerializeToUtf8Bytes(value));

        public void Binary(string name, byte[] bytes)
        {
            // Only bare file names are accepted. For example, "..\x.json" fails because
            // GetFileName returns "x.json".
            Need(Path.GetFileName(name) == name, "OFFICE_GENERATION_EVIDENCE_NAME_REFUSED");
            var path = Path.Combine(_root, name);
            Plain(path);
            // CreateNew throws if the file already exists. WriteThrough together with Flush(true)
            // pushes the bytes to disk before the call returns.
            using var stream = new FileStream(
                path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
            stream.Write(bytes);
            stream.Flush(true);
        }
    }
}

/// <summary>
/// Filled by ReadMetadata. StartTicks holds the creation time as UTC DateTime ticks.
/// </summary>
internal sealed class OfficeDesktopProcessMetadata
{
    public int Pid;
    public int Session;
    public long StartTicks;
    public string Path = "";
}

/// <summary>
/// Identity read by Read, whose Pid, StartTicks, Session, Path, Sid, AuthenticationId and Elevated
/// become an anchor. AuthenticationId holds 16 upper-case hex digits.
/// </summary>
internal sealed class OfficeDesktopProcessIdentity
{
    public int Pid;
    public int Session;
    public long StartTicks;
    public string Path = "";
    public string Sid = "";
    public string AuthenticationId = "";
    public bool Elevated;
}

internal static class OfficeDesktopProcessNative
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetProcessId(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint pid, out uint session);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(
        nint handle, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(
        nint handle, uint flags, StringBuilder value, ref int size);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        nint token, int info, nint buffer, int length, out int required);

    /// <summary>
    /// Opens the process, confirms that the handle's pid equals the requested one, and reads its
    /// session, creation time and image path. The times are read a second time so that an exit or
    /// change during the read is refused. It returns only if the handle also closes cleanly.
    /// </summary>
    public static OfficeDesktopProcessMetadata ReadMetadata(int requested)
    {
        var handle = nint.Zero;
        Exception? primary = null;
        int cleanup = 0;
        OfficeDesktopProcessMetadata? result = null;
        try
        {
            handle = OpenProcess(0x1000, false, requested);
            if (handle == nint.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            var observed = GetProcessId(handle);
            if (observed != requested || !ProcessIdToSessionId(observed, out var session) ||
                !GetProcessTimes(handle, out var first, out var exit, out _, out _))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // A non-zero exit time means the process has already ended, so its data is refused.
            if (exit != 0) throw new InvalidOperationException("DEVELOPMENT_DESKTOP_PROCESS_EXITED");
            // The buffer holds 32768 characters; capacity is passed in as the limit and updated by
            // the call.
            var path = new StringBuilder(32_768);
            var capacity = path.Capacity;
            if (!QueryFullProcessImageNameW(handle, 0, path, ref capacity))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // FromFileTimeUtc converts the creation FILETIME so that it compares with the
            // DateTime.UtcNow ticks used in Confirm.
            result = new OfficeDesktopProcessMetadata
            {
                Pid = (int)observed,
                Session = (int)session,
                StartTicks = DateTime.FromFileTimeUtc(first).Ticks,
                Path = path.ToString()
            };
            if (!GetProcessTimes(handle, out var second, out var secondExit, out _, out _))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            if (second != first || secondExit != 0)
                throw new InvalidOperationException("DEVELOPMENT_DESKTOP_PROCESS_CHANGED");
        }
        // Cleanup must execute on every path. Rethrow only after all cleanup attempts.
        catch (Exception ex)
        {
            // The exception is held rather than thrown, so that finally closes the handle first.
            primary = ex;
        }
        finally
        {
            if (handle != nint.Zero && !CloseHandle(handle))
                cleanup = Marshal.GetLastWin32Error();
        }

        // Rethrows the original exception with its stack intact and attaches any close error code
        // under Data.
        if (primary is not null)
        {
            if (cleanup != 0) primary.Data["G3CleanupNativeErrors"] = new[] { cleanup };
            ExceptionDispatchInfo.Capture(primary).Throw();
        }
        // A failed CloseHandle fails the call even when everything else succeeded.
        if (cleanup != 0)
        {
            throw new InvalidOperationException("DEVELOPMENT_DESKTOP_NATIVE_CLEANUP_FAILED")
            {
                Data = { ["G3CleanupNativeErrors"] = new[] { cleanup } }
            };
        }
        return result!;
    }

    /// <summary>
    /// Same steps as ReadMetadata, plus the token's SID, the 64-bit value used as AuthenticationId,
    /// and an elevation flag. Token and memory are released in finally before any rethrow.
    /// </summary>
    public static OfficeDesktopProcessIdentity Read(int requested)
    {
        var handle = nint.Zero;
        var tokenHandle = nint.Zero;
        var tokenInfo = nint.Zero;
        var elevationInfo = nint.Zero;
        Exception? primary = null;
        var cleanup = new List<int>();
        OfficeDesktopProcessIdentity? result = null;
        try
        {
            handle = OpenProcess(0x1000, false, requested);
            if (handle == nint.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            var observed = GetProcessId(handle);
            if (observed != requested || !ProcessIdToSessionId(observed, out var session) ||
                !GetProcessTimes(handle, out var first, out var exit, out _, out _))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            if (exit != 0)
                throw new InvalidOperationException("DEVELOPMENT_DESKTOP_PROCESS_EXITED");
            var path = new StringBuilder(32_768);
            var capacity = path.Capacity;
            if (!QueryFullProcessImageNameW(handle, 0, path, ref capacity))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            if (!OpenProcessToken(handle, 0x0008, out tokenHandle))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // The first call passes no buffer and is used only to learn the required size. That
            // size is bounded to 16..65536 bytes before allocation.
            GetTokenInformation(tokenHandle, 10, 0, 0, out var required);
            if (required < 16 || required > 65536)
                throw new InvalidOperationException("DEVELOPMENT_DESKTOP_TOKEN_INFORMATION_REFUSED");
            tokenInfo = Marshal.AllocHGlobal(required);
            if (!GetTokenInformation(tokenHandle, 10, tokenInfo, required, out _))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            elevationInfo = Marshal.AllocHGlobal(4);
            // The second token query must fill exactly 4 bytes.
            if (!GetTokenInformation(tokenHandle, 20, elevationInfo, 4, out required) || required != 4)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            long authenticationValue;
            int elevatedValue;
            string? sid;
            using (var identity = new WindowsIdentity(tokenHandle))
            {
                sid = identity.User!.Value;
                // Reads the 64-bit value at offset 8 of the first token buffer. For example,
                // 0x1A2B is formatted as "0000000000001A2B".
                authenticationValue = Marshal.ReadInt64(tokenInfo, 8);
                elevatedValue = Marshal.ReadInt32(elevationInfo);
            }
            // Keep the primitive-only result outside WindowsIdentity's nested cleanup rethrow.
            result = new OfficeDesktopProcessIdentity
            {
                Pid = (int)observed,
                Session = (int)session,
                StartTicks = DateTime.FromFileTimeUtc(first).Ticks,
                Path = path.ToString(),
                Sid = sid,
                AuthenticationId = authenticationValue.ToString("X16"),
                Elevated = elevatedValue != 0
            };
            // A second time read catches a process that exited or changed while its token was
            // being read.
            if (!GetProcessTimes(handle, out var second, out var secondExit, out _, out _))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            if (second != first || secondExit != 0)
                throw new InvalidOperationException("DEVELOPMENT_DESKTOP_PROCESS_CHANGED");
        }
        catch (Exception ex)
        {
            primary = ex;
        }
        finally
        {
            // Frees memory and closes the token before the process handle. Each failed close is
            // collected so that every close is still attempted.
            if (elevationInfo != nint.Zero) Marshal.FreeHGlobal(elevationInfo);
            if (tokenInfo != nint.Zero) Marshal.FreeHGlobal(tokenInfo);
            if (tokenHandle != nint.Zero && !CloseHandle(tokenHandle))
                cleanup.Add(Marshal.GetLastWin32Error());
            if (handle != nint.Zero && !CloseHandle(handle))
                cleanup.Add(Marshal.GetLastWin32Error());
        }

        // Same rethrow rule as ReadMetadata, with every collected close error attached.
        if (primary is not null)
        {
            if (cleanup.Count != 0) primary.Data["G3CleanupNativeErrors"] = cleanup.ToArray();
            ExceptionDispatchInfo.Capture(primary).Throw();
        }
        if (cleanup.Count != 0)
        {
            throw new InvalidOperationException("DEVELOPMENT_DESKTOP_NATIVE_CLEANUP_FAILED")
            {
                Data = { ["G3CleanupNativeErrors"] = cleanup.ToArray() }
            };
        }
        return result!;
    }
}

/// <summary>
/// CaptureContext matches Id against its own session, requires State 0, and compares Domain + "\" +
/// User with the current identity name.
/// </summary>
internal sealed class OfficeDesktopSession
{
    public int Id;
    public int State;
    public string User = "";
    public string Domain = "";
}

/// <summary>
/// What Confirm reads: elapsed time since the observation began, the platform check, the reference
/// context and one kernel process snapshot.
/// </summary>
internal interface IOfficeGenerationSource
{
    TimeSpan Elapsed { get; }
    void CheckPlatform();
    OfficeGenerationContext CaptureContext();
    OfficeKernelQuery ReadSnapshot(Action<OfficeKernelAttempt> recordAttempt, Action checkBudget);
}

/// <summary>Write-once evidence files of one Confirm run.</summary>
internal interface IOfficeGenerationJournal
{
    void Record(string name, object value);
    void Binary(string name, byte[] bytes);
}
