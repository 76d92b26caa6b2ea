/*
 * Lists the ways a current template item can match or differ from the saved source catalog.
 */
namespace PrintSplitter.Infrastructure;

/// <summary>
/// Classification of how a current template item differs from the saved source catalog.
/// </summary>
public enum RecoveryChangeKind
{
    Unchanged,
    /// <summary>
    /// Present in current templates only; may reuse no source data.
    /// </summary>
    Add,
    ArchiveThenReplace,
    ArchiveOnly
}
