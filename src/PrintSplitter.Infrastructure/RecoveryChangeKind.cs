/*
 * Lists what a recovery does with one top-level entry of the current data and the staged copy.
 */
namespace PrintSplitter.Infrastructure;

/// <summary>
/// Classification of how a top-level entry of the current data differs from the staged copy.
/// </summary>
public enum RecoveryChangeKind
{
    Unchanged,
    /// <summary>
    /// Present in the staged copy only; installed without archiving anything.
    /// </summary>
    Add,
    ArchiveThenReplace,
    ArchiveOnly
}
