/*
 * Defines read-only summaries of offline data plus two disposable holders that keep a file stream
 * open as a lease. OfflineStagedRecovery wraps an OfflineRecoveryPreparation and forwards both its
 * operation id and its disposal, so the one lease stays open until the staged recovery is
 * disposed.
 */
namespace PrintSplitter.Infrastructure;

/// <summary>Offline health summary. It confers no repair, restore or processing authority.</summary>
public sealed record OfflineInspectionResult(string DirectoryPath, long Batches, long Sources, int Templates, int OutputProfiles);

/// <summary>Offline queue summary containing only counts and operational booleans.</summary>
public sealed record OfflineQueueInspection(string Kind, bool Present, bool? Enabled, IReadOnlyDictionary<string, long> Counts);

/// <summary>All supported asynchronous queues summarised over one range-read snapshot.</summary>
public sealed record OfflineQueuesInspection(string DirectoryPath, IReadOnlyList<OfflineQueueInspection> Queues);

/// <summary>Rollback identity only, never a path, prefix read or restore authority.</summary>
public sealed record OfflineRecoveryInspection(Guid OperationId, string TargetManifestSha256, string RollbackManifestSha256)
{
    /// <summary>
    /// Both flags are constant false, so no inspection result can ever report permission to restore
    /// or install.
    /// </summary>
    public bool RestoreAuthorized => false;
    public bool InstallationAuthorized => false;
}

/// <summary>A durable work-review report generated from the verified rollback snapshot.</summary>
public sealed record OfflineRecoveryReview(Guid OperationId, string ReportPath);
/// <summary>Closed-application authority created after a trusted offline backup is inspected.</summary>
public sealed class OfflineRecoveryPreparation : IDisposable
{
    /// <summary>
    /// The stream is kept open only so that Dispose can close it; this class never reads from it or
    /// writes to it.
    /// </summary>
    private readonly FileStream lease;
    /// <summary>
    /// Internal, so only code in this assembly can create a preparation and hand it the stream.
    /// </summary>
    internal OfflineRecoveryPreparation(FileStream lease, Guid operationId)
    {
        this.lease = lease;
        OperationId = operationId;
    }
    public Guid OperationId { get; }
    public void Dispose() => lease.Dispose();
}

/// <summary>A lease-retaining private recovery directory that is complete and structurally verified.</summary>
public sealed class OfflineStagedRecovery : IDisposable
{
    private readonly OfflineRecoveryPreparation preparation;
    internal OfflineStagedRecovery(OfflineRecoveryPreparation preparation, string directoryPath)
    {
        this.preparation = preparation;
        DirectoryPath = directoryPath;
    }
    public Guid OperationId => preparation.OperationId;
    public string DirectoryPath { get; }
    /// <summary>
    /// Disposal is forwarded, so disposing the staged recovery also closes the lease held by its
    /// preparation.
    /// </summary>
    public void Dispose() => preparation.Dispose();
}
