/*
 * Declares a record pairing batch and source ids with their archive and snapshot paths.
 */
using Microsoft.Data.Sqlite;

namespace PrintSplitter.Infrastructure;

public sealed record OfflineSourceInspection(Guid BatchId, Guid SourceId, string ArchivePath, string OriginalSnapshotPath);
