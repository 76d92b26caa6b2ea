/*
 * The parent's hold on a native Office call in progress. The worker records CALL_INTENT as a
 * native stage before each Office call and the next stage once it returns, so while the newest
 * stage is a call intent the worker is inside that call. TryOpen holds that stage file open;
 * ConfirmActive then re-proves that it is still the newest stage, unchanged, and that the worker
 * and its Office process still run. ReadStable and ReadStrict are the strict evidence readers that
 * the worker, the runner and the journals share.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrintSplitter.Application;

namespace PrintSplitter.Rendering;

internal sealed class OfficeNativeActivityLease : IDisposable
{
    private static readonly JsonSerializerOptions Strict = new() { RespectRequiredConstructorParameters = true, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    private readonly string _path;
    private readonly string _sha;
    private readonly FileStream _held;
    private readonly OfficeWorkerIdentity _worker;

    /// <summary>The call-intent stage the worker is in.</summary>
    internal OfficeConversionStage Activity { get; }

    private OfficeNativeActivityLease(string path, string sha, FileStream held, OfficeWorkerIdentity worker, OfficeConversionStage activity)
    { _path = path; _sha = sha; _held = held; _worker = worker; Activity = activity; }

    /// <summary>Returns null while the worker is not inside a native call of this request.</summary>
    internal static OfficeNativeActivityLease? TryOpen(string root, OfficeWorkerRequest request, string requestSha, OfficeWorkerIdentity worker, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var path = Newest(root);
        if (path is null) return null;
        var held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            var bytes = ReadStable(path, ct);
            var stage = ReadStrict<OfficeConversionStage>(bytes);
            if (stage.Observation != "CALL_INTENT" || stage.Native is null || stage.RequestId != request.RequestId || stage.RequestSha256 != requestSha
                || stage.Worker.ProcessId != worker.ProcessId || stage.Worker.StartTimeUtcTicks != worker.StartTimeUtcTicks) { held.Dispose(); return null; }
            return new(path, OfficeWorkerRuntimeAdmission.Hash(bytes), held, worker, stage);
        }
        catch { held.Dispose(); throw; }
    }

    internal bool ConfirmActive(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            return Newest(Path.GetDirectoryName(_path)!) == _path && OfficeWorkerEvidence.Hash(_path, ct) == _sha
                && Running(_worker.ProcessId, _worker.StartTimeUtcTicks) && Running(Activity.Native.ProcessId, Activity.Native.StartTimeUtcTicks);
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    private static string? Newest(string root) =>
        Directory.GetFiles(root, "native-stage-*.json").Order(StringComparer.Ordinal).LastOrDefault();

    private static bool Running(int processId, long startTicks)
    {
        using var process = Process.GetProcessById(processId);
        return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == startTicks;
    }

    /// <summary>Reads a file of at most 1 MiB twice and returns it only when both reads agree.</summary>
    internal static byte[] ReadStable(string path, CancellationToken ct = default)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is < 1 or > 1024 * 1024) throw new InvalidDataException("OFFICE_EVIDENCE_SIZE");
        var first = new byte[stream.Length];
        stream.ReadExactly(first);
        ct.ThrowIfCancellationRequested();
        stream.Position = 0;
        var second = new byte[first.Length];
        stream.ReadExactly(second);
        if (stream.Length != first.Length || !first.AsSpan().SequenceEqual(second)) throw new InvalidDataException("OFFICE_EVIDENCE_UNSTABLE");
        return first;
    }

    /// <summary>Missing constructor members, unknown members and a JSON null all throw.</summary>
    internal static T ReadStrict<T>(byte[] bytes) =>
        JsonSerializer.Deserialize<T>(bytes, Strict) ?? throw new InvalidDataException("OFFICE_EVIDENCE_NULL");

    public void Dispose() => _held.Dispose();
}
