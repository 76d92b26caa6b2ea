/*
 * Reads the kernel's process list into a byte copy, walks it as a chain of variable-length
 * entries, and compares two parsed snapshots. Query grows an unmanaged buffer through NextCapacity
 * until the call succeeds, then copies the bytes out and keeps the buffer's old address. Parse
 * needs that address to turn each entry's name pointer into an offset in the copy, and it throws
 * on any malformed chain rather than returning partial results. OriginalGenerationEnded takes two
 * Parse results and uses One to match each process by id.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
namespace PrintSplitter.Rendering;
internal sealed record OfficeKernelProcess(int Pid, long? StartTicks, int Session, string Name, int Offset, int EntryBytes, uint Threads);
internal sealed record OfficeKernelAttempt(int Capacity, uint ReturnedLength, int Status, DateTimeOffset BeforeUtc, DateTimeOffset AfterUtc);
/// <summary>
/// OriginalBase is the address the unmanaged buffer had when it was filled. Parse only compares and
/// subtracts it, because Query frees that buffer before returning.
/// </summary>
internal sealed record OfficeKernelQuery(byte[] Bytes, ulong OriginalBase, IReadOnlyList<OfficeKernelAttempt> Attempts);
internal static class OfficeKernelSnapshot
{
    /// <summary>
    /// HeaderBytes is the smallest entry and the smallest buffer accepted. ThreadBytes is the size
    /// of each per-thread record after an entry's header, and it is also the offset the process id
    /// is read from.
    /// </summary>
    internal const int HeaderBytes = 0x100, ThreadBytes = 0x50;
    /// <summary>
    /// This is added to the raw creation time to give DateTime-style ticks. Parse bounds the raw
    /// value so the sum never exceeds DateTime.MaxValue.Ticks.
    /// </summary>
    private const long FileTimeEpoch = 504911232000000000L;
    /// <summary>
    /// Little-endian UTF-16 with no byte-order mark, set to throw on invalid sequences, so a
    /// malformed name fails Parse instead of being replaced.
    /// </summary>
    private static readonly Encoding Unicode = new UnicodeEncoding(false, false, true);
    [DllImport("ntdll.dll", ExactSpelling = true)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int NtQuerySystemInformation(int informationClass, nint buffer, int length, out uint returnedLength);
    /// <summary>
    /// Every validation failure surfaces as an InvalidDataException that carries a short code.
    /// </summary>
    private static void Need(bool value, string code) { if (!value) throw new InvalidDataException(code); }
    internal static IReadOnlyList<OfficeKernelProcess> Parse(byte[] bytes, ulong originalBase)
    {
        // The base must be non-zero because every name address is range-checked and rebased
        // against it.
        Need(bytes.Length >= HeaderBytes && bytes.Length <= 16*1024*1024 && originalBase != 0, "KERNEL_BUFFER_REFUSED");
        var originalEnd = checked(originalBase + (ulong)bytes.Length); var processes = new List<OfficeKernelProcess>(); var seen = new HashSet<int>();
        var off = 0;
        while (true)
        {
            // Each entry must start 8-aligned with a full header left in the buffer. Offsets only
            // grow, since each step adds at least HeaderBytes.
            Need(processes.Count < 16384 && off >= 0 && off % 8 == 0 && bytes.Length - off >= HeaderBytes, "KERNEL_CHAIN_REFUSED");
            var span = bytes.AsSpan(off); uint next = BinaryPrimitives.ReadUInt32LittleEndian(span), threads = BinaryPrimitives.ReadUInt32LittleEndian(span[4..]);
            Need(next <= int.MaxValue && threads <= 16384, "KERNEL_LENGTH_REFUSED");
            // The last entry (next offset 0) owns the rest of the buffer. Example: 3 threads give
            // a minimum of 256 + 3*80 = 496 bytes, so a next offset of 512 passes and 488 is
            // refused.
            var nextLength = next == 0 ? bytes.Length - off : checked((int)next); var minimum = checked(HeaderBytes + (int)threads * ThreadBytes);
            Need(nextLength >= minimum && nextLength <= bytes.Length - off && (next == 0 || next % 8 == 0), "KERNEL_ENTRY_REFUSED");
            var fileTime = BinaryPrimitives.ReadInt64LittleEndian(span[32..]); Need(fileTime >= 0 && fileTime <= DateTime.MaxValue.Ticks - FileTimeEpoch, "KERNEL_TIME_REFUSED");
            // A zero creation time becomes a null start, and Continuous and
            // OriginalGenerationEnded never count a null start as a match.
            long? started = fileTime == 0 ? null : checked(fileTime + FileTimeEpoch); var id = BinaryPrimitives.ReadUInt64LittleEndian(span[ThreadBytes..]); uint session = BinaryPrimitives.ReadUInt32LittleEndian(span[100..]);
            // A repeated id makes HashSet.Add return false and is refused, so each pid appears at
            // most once per snapshot.
            Need(id <= int.MaxValue && session <= int.MaxValue && seen.Add((int)id), "KERNEL_PID_REFUSED");
            ushort unicodeLength = BinaryPrimitives.ReadUInt16LittleEndian(span[56..]), maximumLength = BinaryPrimitives.ReadUInt16LittleEndian(span[58..]);
            ulong address = BinaryPrimitives.ReadUInt64LittleEndian(span[64..]);
            Need(unicodeLength % 2 == 0 && maximumLength >= unicodeLength, "KERNEL_UNICODE_LENGTH_REFUSED");
            string name = "";
            if (address == 0) Need(unicodeLength == 0, "KERNEL_UNICODE_NULL_REFUSED");
            else
            {
                // The name pointer must lie inside this entry, after its thread records and ending
                // by the entry's end. That guarantees subtracting originalBase gives an in-range
                // offset into bytes.
                ulong entryOriginal = checked(originalBase + (ulong)off + (ulong)minimum), entryEnd = checked(originalBase + (ulong)off + (ulong)nextLength);
                Need(address % 2 == 0 && address >= entryOriginal && address <= entryEnd && address <= originalEnd && unicodeLength <= entryEnd - address, "KERNEL_UNICODE_RANGE_REFUSED");
                int rebased = checked((int)(address - originalBase)); name = Unicode.GetString(bytes.AsSpan(rebased, unicodeLength)); Need(!name.Contains('\0'), "KERNEL_UNICODE_CONTENT_REFUSED");
            }
            processes.Add(new((int)id, started, (int)session, name, off, nextLength, threads));
            if (next == 0) break;
            off = checked(off + nextLength);
        }
        return processes;
    }
    internal static bool OriginalGenerationEnded(IReadOnlyList<OfficeKernelProcess> first, IReadOnlyList<OfficeKernelProcess> second, int pid, long historicalTicks, int selfPid, long selfTicks, int shellPid, long shellTicks)
    {
        // Non-positive ids or ticks, or any two of the three ids being equal, give false rather
        // than throwing.
        if (pid <= 0 || historicalTicks <= 0 || selfPid <= 0 || selfTicks <= 0 || shellPid <= 0 || shellTicks <= 0 || pid == selfPid || pid == shellPid || selfPid == shellPid) return false;
        // The caller's own process and the shell process serve as anchors: each must appear once
        // with its recorded start ticks in both snapshots, or the pair is rejected.
        if (!Continuous(first, selfPid, selfTicks, shellPid, shellTicks) || !Continuous(second, selfPid, selfTicks, shellPid, shellTicks)) return false;
        var inFirst = One(first, pid); var inSecond = One(second, pid);
        // Returns true only when the watched pid has the same non-null start in both snapshots and
        // that start is later than historicalTicks. An absent, duplicated or changed pid gives
        // false.
        return inFirst is { StartTicks: { } ticks } && inSecond is { StartTicks: { } after } && after == ticks && ticks > historicalTicks;
    }
    internal static OfficeKernelQuery Query(Action<OfficeKernelAttempt>? recordAttempt = null, Action? checkBudget = null)
    {
        checkBudget?.Invoke();
        // Parse reads pointer fields as 8 bytes at fixed offsets, so only an x64 process on x64
        // Windows is accepted.
        Need(OperatingSystem.IsWindows() && RuntimeInformation.ProcessArchitecture == Architecture.X64 && RuntimeInformation.OSArchitecture == Architecture.X64, "KERNEL_ARCH_REFUSED");
        var attempts = new List<OfficeKernelAttempt>(); var capacity = 64 * 1024;
        for (var i = 0; i < 8; i++)
        {
            checkBudget?.Invoke();
            Need(capacity >= 64 * 1024 && capacity <= 16 * 1024 * 1024, "KERNEL_CAPACITY_REFUSED"); var pointer = Marshal.AllocHGlobal(capacity);
            try
            {
                // Each call is timed and recorded before its status is judged, so a failing
                // attempt is still reported through recordAttempt.
                var before = DateTimeOffset.UtcNow; var status = NtQuerySystemInformation(5, pointer, capacity, out var returned); var attempt = new OfficeKernelAttempt(capacity, returned, status, before, DateTimeOffset.UtcNow);
                attempts.Add(attempt); recordAttempt?.Invoke(attempt);
                checkBudget?.Invoke();
                var next = NextCapacity(status, returned, capacity, i);
                if (next == 0)
                {
                    // Only the returned length is copied. The pointer value is kept for Parse even
                    // though the finally block frees the buffer.
                    var result = new byte[checked((int)returned)]; Marshal.Copy(pointer, result, 0, result.Length); return new(result, (ulong)pointer.ToInt64(), attempts);
                }
                capacity = next;
            }
            finally { Marshal.FreeHGlobal(pointer); }
        }
        throw new InvalidDataException("KERNEL_RETRY_LIMIT");
    }
    /// <summary>
    /// Returns 0 when the call succeeded; otherwise returns the size of the next buffer.
    /// </summary>
    internal static int NextCapacity(int status, uint returned, int capacity, int index)
    {
        Need(capacity >= 64 * 1024 && capacity <= 16 * 1024 * 1024, "KERNEL_CAPACITY_REFUSED"); Need(index >= 0 && index < 8, "KERNEL_ATTEMPT_REFUSED");
        if (status == 0) { Need(returned >= HeaderBytes && returned <= (uint)capacity, "KERNEL_RETURN_LENGTH_REFUSED"); return 0; }
        // Any other failing status throws, with the status appended to the code.
        Need(status == unchecked((int)0xc0000004), "KERNEL_STATUS_REFUSED|" + status);
        Need(returned <= 16 * 1024 * 1024, "KERNEL_REQUEST_LENGTH_REFUSED");
        // Index 7 is the last of Query's eight attempts, so needing a retry there throws.
        Need(index < 7, "KERNEL_RETRY_LIMIT");
        // Example: at 65536 bytes with a reported need of 200000, the next size is max(131072,
        // 200000) = 200000. With a need of 70000, the size simply doubles to 131072.
        var next = checked(Math.Max(capacity * 2, (int)returned));
        Need(next <= 16 * 1024 * 1024, "KERNEL_CAPACITY_REFUSED");
        return next;
    }
    /// <summary>
    /// Returns null both when the id is absent and when it occurs more than once.
    /// </summary>
    internal static OfficeKernelProcess? One(IReadOnlyList<OfficeKernelProcess> list, int id) { var matches = list.Where(x => x.Pid == id).ToArray(); return matches.Length == 1 ? matches[0] : null; }
    static bool Continuous(IReadOnlyList<OfficeKernelProcess> list, int selfId, long selfStart, int shellId, long shellStart)
    {
        var self = One(list, selfId); if (self is not { StartTicks: { } ticks } || ticks != selfStart) return false;
        var shell = One(list, shellId); return shell is { StartTicks: { } shellTicks } && shellTicks == shellStart;
    }
}
internal sealed record OfficeActivityPin(string Name, string Sha256);
