using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Infrastructure;
using PrintSplitter.Tests.WindowsPrinting;

namespace PrintSplitter.Tests.Infrastructure;

public class JobBatchStorageTests
{
    [Fact]
    public async Task Cleanup_measures_every_batch_folder_and_deletes_only_completed_batches_not_in_use()
    {
        using var run = new SimulatedPrinting(released: true);
        var completed = await run.FreezeAsync([3], "SIM-A");
        await run.Execution.StartAsync(new StartBatchCommand(completed));
        var waiting = await run.FreezeAsync([2], "SIM-A");
        var cleanup = new BatchStorageCleanupService(run.Data.Paths, run.Data.Store);
        string Folder(Guid id) => Path.Combine(run.Data.Paths.BatchesDirectory, id.ToString("D"));

        var inUse = await cleanup.InspectAsync(activeBatchId: completed);
        Assert.Equal((0, 2), (inUse.ReclaimableBatchCount, inUse.ProtectedBatchCount));
        var usage = await cleanup.InspectAsync();
        Assert.Equal((2, 1, 1), (usage.TotalBatchDirectories, usage.ReclaimableBatchCount, usage.ProtectedBatchCount));
        Assert.True(usage.ReclaimableBytes > 0 && usage.ReclaimableBytes < usage.TotalBytes);

        var result = await cleanup.CleanupCompletedBatchesAsync();

        Assert.Equal(new BatchStorageCleanupResult(1, usage.ReclaimableBytes, 0, 1), result);
        Assert.False(Directory.Exists(Folder(completed)));
        Assert.True(Directory.Exists(Folder(waiting)));
        Assert.Equal(BatchStatus.Frozen, (await run.Data.Store.GetBatchAsync(waiting)).Batch.Status);
    }
}
