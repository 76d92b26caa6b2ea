/*
 * Measures and deletes the per-batch folders directly under the batches directory. InspectAsync
 * and CleanupCompletedBatchesAsync use the same listing and eligibility check. A folder qualifies
 * only when its name parses as a GUID, that GUID is not the active batch, and the store lists it
 * as completed. Links are skipped both when listing and when measuring.
 */
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using System.Globalization;
using System.Threading;

namespace PrintSplitter.Infrastructure;

public sealed class BatchStorageCleanupService(AppPaths paths, IPrintStore store)
{
    /// <summary>
    /// Only these two finished states allow deletion; every other status keeps its folder.
    /// </summary>
    public static bool IsSafelyCleanableStatus(BatchStatus status) =>
        status is BatchStatus.CompletedReported or BatchStatus.CompletedWithErrors;

    public async Task<BatchStorageUsage> InspectAsync(Guid? activeBatchId = null, CancellationToken cancellationToken = default)
    {
        // With no batches directory there is nothing to measure, so the result is all zeros and
        // the store is not queried.
        if (!Directory.Exists(paths.BatchesDirectory))
        {
            return new BatchStorageUsage(0, 0, 0, 0, 0);
        }

        // The statuses are read once before the loop, so a status that changes during the scan is
        // not seen.
        var statusByBatchId = (await store.ListBatchesAsync(cancellationToken).ConfigureAwait(false))
            .ToDictionary(batch => batch.Id, batch => batch.Status);
        long totalBytes = 0;
        long reclaimableBytes = 0;
        int totalDirectories = 0;
        int reclaimableBatches = 0;
        int protectedBatches = 0;

        foreach (var directory in EnumerateSafeBatchDirectories())
        {
            cancellationToken.ThrowIfCancellationRequested();
            totalDirectories++;
            // Every listed folder counts toward the total, protected or not.
            var bytes = MeasureDirectoryBytes(directory.Path, cancellationToken);
            totalBytes += bytes;
            // Each folder lands in exactly one of reclaimable or protected, so those two counts
            // add up to TotalBatchDirectories.
            if (CanCleanDirectory(directory.BatchId, statusByBatchId, activeBatchId))
            {
                reclaimableBatches++;
                reclaimableBytes += bytes;
            }
            else
            {
                protectedBatches++;
            }
        }

        return new BatchStorageUsage(totalBytes, reclaimableBytes, totalDirectories, reclaimableBatches, protectedBatches);
    }

    public async Task<BatchStorageCleanupResult> CleanupCompletedBatchesAsync(Guid? activeBatchId = null, CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(paths.BatchesDirectory))
        {
            return new BatchStorageCleanupResult(0, 0, 0, 0);
        }

        var statusByBatchId = (await store.ListBatchesAsync(cancellationToken).ConfigureAwait(false))
            .ToDictionary(batch => batch.Id, batch => batch.Status);
        var cleaned = 0;
        long freedBytes = 0;
        var skippedLocked = 0;
        var protectedBatches = 0;

        foreach (var (path, batchId) in EnumerateSafeBatchDirectories())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Protected folders are counted but never measured or touched.
            if (!CanCleanDirectory(batchId, statusByBatchId, activeBatchId))
            {
                protectedBatches++;
                continue;
            }

            // The size is measured before deleting, because afterwards there is nothing left to
            // measure.
            var size = MeasureDirectoryBytes(path, cancellationToken);
            try
            {
                // A successful delete credits the folder's full pre-delete size.
                DeleteDirectorySafely(path);
                cleaned++;
                freedBytes += size;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                skippedLocked++;
                // A failed delete may have removed part of the folder, so only the bytes that are
                // gone are credited. For example, with 100 MB before and 30 MB left, 70 MB is
                // added.
                var leftover = Directory.Exists(path) ? MeasureDirectoryBytes(path, cancellationToken) : 0;
                if (size > leftover)
                {
                    freedBytes += size - leftover;
                }
            }
        }

        return new BatchStorageCleanupResult(cleaned, freedBytes, skippedLocked, protectedBatches);
    }

    public static string FormatBytes(long bytes)
    {
        // Values under 1024 print as whole bytes, so 1023 gives "1023 B".
        if (bytes < 1024)
        {
            return bytes.ToString(CultureInfo.CurrentCulture) + " B";
        }

        double value = bytes;
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        var unitIndex = 0;
        // Divides by 1024 until the value is below 1024 or the unit reaches TB. For example, 1536
        // becomes 1.5 KB, and anything larger stays in TB.
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return string.Format(CultureInfo.CurrentCulture, "{0:0.##} {1}", value, units[unitIndex]);
    }

    private static bool CanCleanDirectory(Guid? batchId, IReadOnlyDictionary<Guid, BatchStatus> statusByBatchId, Guid? activeBatchId)
    {
        // A folder whose name is not a GUID is always protected.
        if (batchId is not Guid id)
        {
            return false;
        }

        if (activeBatchId == id)
        {
            return false;
        }

        // A batch the store doesn't list is protected as well.
        return statusByBatchId.TryGetValue(id, out var status) && IsSafelyCleanableStatus(status);
    }

    private IEnumerable<(string Path, Guid? BatchId)> EnumerateSafeBatchDirectories()
    {
        var batchesRoot = Path.GetFullPath(paths.BatchesDirectory);
        // Only the top level is listed, and the listing runs lazily each time a caller starts
        // iterating.
        foreach (var directoryPath in Directory.EnumerateDirectories(batchesRoot))
        {
            var info = new DirectoryInfo(directoryPath);
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                continue; // Never descend into or measure links.
            }

            // The strict hyphenated GUID form is tried first, and any other format Guid.TryParse
            // accepts is taken as a fallback.
            Guid? batchId = Guid.TryParseExact(info.Name, "D", out var parsed) || Guid.TryParse(info.Name, out parsed)
                ? parsed
                : null;
            yield return (info.FullName, batchId);
        }
    }

    private static long MeasureDirectoryBytes(string directoryPath, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(directoryPath))
        {
            return 0;
        }

        long total = 0;
        // Walks the tree with an explicit stack instead of recursion, so deep nesting cannot
        // overflow the call stack.
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(directoryPath));
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var current = pending.Pop();
            // Checks the link attribute again for the root and for any folder that became a link
            // after it was pushed.
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                continue; // Reparse points are links, not real storage.
            }
            try
            {
                // If one folder can't be read, only the files read before the error are counted,
                // and the walk goes on with the other folders on the stack.
                foreach (var file in current.EnumerateFiles())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if ((file.Attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        total += file.Length;
                    }
                }
                foreach (var child in current.EnumerateDirectories())
                {
                    if ((child.Attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        pending.Push(child);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A partially measured directory simply contributes what could be read.
            }
        }
        return total;
    }

    private static void DeleteDirectorySafely(string directoryPath)
    {
        var di = new DirectoryInfo(directoryPath);
        // Checked again because the folder may be gone, or replaced by a link, since it was
        // listed.
        if (!di.Exists || (di.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            return;
        }
        foreach (var file in di.EnumerateFiles("*", SearchOption.AllDirectories))
        {
            if ((file.Attributes & FileAttributes.ReadOnly) != 0)
            {
                // Read-only files would make the recursive delete fail, so that flag is cleared
                // first.
                file.Attributes &= ~FileAttributes.ReadOnly;
            }
        }
        di.Delete(recursive: true);
    }
}
