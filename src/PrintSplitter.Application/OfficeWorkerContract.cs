/*
 * Records exchanged with the office conversion worker: requests naming a snapshot file with its
 * SHA-256, and results with status, error codes and parts.
 */
using System.Text.Json.Serialization;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public sealed record OfficeInstallationBinding(string Path, string Sha256, string FootprintSha256);

public sealed record OfficeWorkerRequest(
    Guid RequestId,
    string SnapshotPath,
    string SnapshotSha256,
    OfficeEngineDescriptor Engine,
    NormalizeOptions Options)
{
    /// <summary>Omitted from serialized output when unset.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OfficeInstallationBinding? ExpectedInstallation { get; init; }
}

public sealed record OfficeWorkerResult(
    bool Succeeded,
    string? ErrorCode,
    IReadOnlyList<NormalizedPart> Parts)
{
    /// <summary>
    /// Set separately from the constructor, so a result can carry both a conversion outcome and a
    /// cleanup code.
    /// </summary>
    public string? CleanupErrorCode { get; init; }
}

/// <summary>
/// Identifies a process by id, start time ticks and executable path together.
/// </summary>
public sealed record OwnedOfficeProcess(
    int ProcessId,
    long StartTimeUtcTicks,
    string ExecutablePath);

/// <summary>
/// A rendered page as PNG bytes with its size in device-independent pixels.
/// </summary>
public sealed record DocumentPreviewPage(int PageNumber, byte[] Png, double WidthDip, double HeightDip);
