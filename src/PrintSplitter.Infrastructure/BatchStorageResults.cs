/*
 * Result records for measuring batch storage and for cleaning finished batch folders.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Infrastructure;

public sealed record BatchStorageUsage(long TotalBytes, long ReclaimableBytes, int TotalBatchDirectories, int ReclaimableBatchCount, int ProtectedBatchCount);

public sealed record BatchStorageCleanupResult(int CleanedBatchCount, long FreedBytes, int SkippedLockedCount, int ProtectedBatchCount);
