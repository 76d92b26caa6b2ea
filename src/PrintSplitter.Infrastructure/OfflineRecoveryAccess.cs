/*
 * Immutable records pair current and candidate summaries of each named folder-tree entry for one
 * recovery operation; either summary may be null.
 */
namespace PrintSplitter.Infrastructure;

public sealed record RecoveryTreeEntry(bool IsDirectory, long Files, long Bytes, string TreeSha256);
public sealed record RecoveryChange(
    string Name,
    RecoveryChangeKind Kind,
    RecoveryTreeEntry? Current,
    RecoveryTreeEntry? Candidate);
public sealed record OfflineRecoveryChanges(
    Guid OperationId,
    string TargetManifestSha256,
    string RollbackManifestSha256,
    IReadOnlyList<RecoveryChange> Entries)
{
    /// <summary>
    /// Both authorization flags are fixed at false for every instance, and no constructor argument
    /// can change them.
    /// </summary>
    public bool RestoreAuthorized => false;
    public bool InstallationAuthorized => false;
}
public sealed record OfflineRecoveryCommit(Guid OperationId, string ArchiveDirectory);
