/*
 * Immutable records report a finished offline app-data copy, its running progress, and a database
 * inspection with batch and source counts plus per-source mappings.
 */
namespace PrintSplitter.Infrastructure;

public sealed record OfflineAppDataCopyResult(string DirectoryPath, int Files, long Bytes, string ManifestSha256);
public sealed record OfflineAppDataCopyProgress(int CopiedFiles, int TotalFiles, long CopiedBytes);
public sealed record OfflineDatabaseInspection(
    string DirectoryPath,
    long Batches,
    long Sources,
    IReadOnlyList<OfflineSourceInspection> Mappings);
