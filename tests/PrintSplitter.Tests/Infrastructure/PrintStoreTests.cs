using System.Security.Cryptography;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Infrastructure;

namespace PrintSplitter.Tests.Infrastructure;

/// <summary>A data root laid out as AppPaths lays it out, with the store the program opens on it.</summary>
internal sealed class DataRoot : IDisposable
{
    public DataRoot()
    {
        Paths = AppPaths.FromRoot(Path.Combine(Path.GetTempPath(), "ps-infra-" + Guid.NewGuid().ToString("N")));
        Paths.EnsureDirectories();
        File.WriteAllBytes(Path.Combine(Paths.RootDirectory, ".instance.lock"), []);
        Store = new SqlitePrintStore(Paths.DatabasePath);
    }

    public AppPaths Paths { get; }
    public SqlitePrintStore Store { get; }
    public string Root => Paths.RootDirectory;

    public string NewDirectory(string name) => Directory.CreateDirectory(Path.Combine(Root + "-" + name)).FullName;

    /// <summary>Saves a frozen batch of one archived PDF source and two child jobs on SIM-A.</summary>
    public async Task<FrozenBatchAggregate> SaveBatchAsync(string? arrayReview = "{\"Version\":1}")
    {
        var batchId = Guid.NewGuid();
        var sourceId = Guid.NewGuid();
        var archive = Path.Combine(Paths.BatchesDirectory, batchId.ToString("D"), "sources", sourceId.ToString("D") + ".pdf");
        Directory.CreateDirectory(Path.GetDirectoryName(archive)!);
        File.WriteAllText(archive, "%PDF-1.7 test");
        var now = new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.Zero);
        var batch = new PrintBatch(batchId, "Q3", BatchStatus.Frozen, now, now, ["SIM-A"], 6, 2,
            new Dictionary<string, string> { ["SIM-A"] = "HASH" });
        var source = new PrintSource(sourceId, batchId, "/in/a.pdf", archive, "a.pdf", DocumentFormat.Pdf, 6,
            Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(archive))), false);
        PrintChildJob Job(int sequence, int start, int end) => new(Guid.NewGuid(), batchId, sourceId, sequence, start, end, 1, 1,
            PrintSettings.DefaultA4, ["SIM-A"], "SIM-A", ChildJobStatus.Pending,
            new PrintUnit("u" + sequence, PrintGroupingMode.FixedPageSets, start, end, BlankPagesAfter: 1));
        var aggregate = new FrozenBatchAggregate(batch, [source], [Job(1, 1, 3), Job(2, 4, 6)]) { ArrayReview = arrayReview };
        await Store.InitializeAsync();
        await Store.SaveFrozenBatchAsync(aggregate);
        return aggregate;
    }

    public static PrintAttempt Attempt(PrintChildJob job, AttemptStatus status) =>
        new(Guid.NewGuid(), job.Id, 1, status, "doc-" + job.Sequence, job.AssignedPrinterId!, 42, "<ticket/>", "ABC",
            DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, null, null);

    public static PrintEvent Event(PrintChildJob job, string type, Guid? attemptId = null) =>
        new(Guid.NewGuid(), job.BatchId, job.Id, attemptId, DateTimeOffset.UtcNow, type, type, null);

    public void Dispose()
    {
        foreach (var directory in Directory.GetDirectories(Path.GetTempPath(), Path.GetFileName(Root) + "*"))
            Directory.Delete(directory, true);
    }
}

public class SqlitePrintStoreTests
{
    [Fact]
    public async Task Frozen_batch_round_trips_with_attempts_events_recovery_items_and_metrics()
    {
        using var data = new DataRoot();
        var saved = await data.SaveBatchAsync();
        var (first, second) = (saved.ChildJobs[0], saved.ChildJobs[1]);

        var listed = Assert.Single(await data.Store.ListBatchesAsync());
        Assert.Equal(("Q3", BatchStatus.Frozen, "HASH"), (listed.Name, listed.Status, listed.FrozenCapabilityHashes["SIM-A"]));
        var snapshot = await data.Store.GetBatchAsync(saved.Batch.Id);
        Assert.Equal(saved.Sources[0], snapshot.Sources.Single());
        Assert.Equal([first.Id, second.Id], snapshot.ChildJobs.Select(j => j.Id));
        Assert.Equal((first.Settings, first.Unit, "SIM-A"), (snapshot.ChildJobs[0].Settings, snapshot.ChildJobs[0].Unit, snapshot.ChildJobs[0].CandidatePrinterIds.Single()));
        Assert.Equal("{\"Version\":1}", Assert.Single(snapshot.Events, e => e.EventType == "PrinterArrayReviewed").Message);
        Assert.Null(await data.Store.GetBatchAsync(Guid.NewGuid()));

        var attempt = DataRoot.Attempt(first, AttemptStatus.Submitted);
        await data.Store.AddAttemptAsync(attempt, DataRoot.Event(first, "Submitted", attempt.Id));
        var item = Assert.Single(await data.Store.GetRecoveryItemsAsync());
        Assert.Equal((saved.Batch.Id, first.Id, attempt), (item.BatchId, item.ChildJob.Id, item.Attempt));
        Assert.True(await data.Store.HasUnsettledPrintWorkAsync());

        await data.Store.UpdateAttemptAndChildAsync(attempt with { Status = AttemptStatus.CompletedReported },
            first with { Status = ChildJobStatus.CompletedReported }, DataRoot.Event(first, "Done", attempt.Id));
        await data.Store.UpdateChildJobAsync(second with { Status = ChildJobStatus.SkippedByUser });
        Assert.Empty(await data.Store.GetRecoveryItemsAsync());
        snapshot = await data.Store.GetBatchAsync(saved.Batch.Id);
        Assert.Equal([ChildJobStatus.CompletedReported, ChildJobStatus.SkippedByUser], snapshot.ChildJobs.Select(j => j.Status));
        Assert.Equal(AttemptStatus.CompletedReported, snapshot.Attempts.Single().Status);
        Assert.Equal(["PrinterArrayReviewed", "Submitted", "Done"], snapshot.Events.Select(e => e.EventType));

        var at = DateTimeOffset.UtcNow;
        await data.Store.UpsertPrinterMetricAsync(new PrinterMetric("SIM-A", 1, 10, at));
        await data.Store.UpsertPrinterMetricAsync(new PrinterMetric("sim-a", 2, 20, at));
        Assert.Equal(new PrinterMetric("sim-a", 2, 20, at), Assert.Single(await data.Store.GetPrinterMetricsAsync()));
    }

    [Fact]
    public async Task Batch_status_moves_go_through_the_transition_guard()
    {
        using var data = new DataRoot();
        var saved = await data.SaveBatchAsync();
        await data.Store.UpdateBatchStatusAsync(saved.Batch.Id, BatchStatus.Running);
        await data.Store.UpdateBatchStatusAsync(saved.Batch.Id, BatchStatus.Running);

        await Assert.ThrowsAsync<InvalidStateTransitionException>(() => data.Store.UpdateBatchStatusAsync(saved.Batch.Id, BatchStatus.Draft));
        Assert.Equal(BatchStatus.Running, (await data.Store.GetBatchAsync(saved.Batch.Id)).Batch.Status);
        await Assert.ThrowsAsync<DomainValidationException>(() => data.Store.UpdateBatchStatusAsync(Guid.NewGuid(), BatchStatus.Running));
    }

    [Fact]
    public async Task Attempt_child_and_event_are_written_together_or_not_at_all()
    {
        using var data = new DataRoot();
        var saved = await data.SaveBatchAsync(arrayReview: null);
        var job = saved.ChildJobs[0];
        var attempt = DataRoot.Attempt(job, AttemptStatus.Submitted);
        await data.Store.AddAttemptAsync(attempt, DataRoot.Event(job, "Submitted", attempt.Id));

        await Assert.ThrowsAsync<DomainValidationException>(() => data.Store.UpdateAttemptAndChildAsync(
            attempt with { Status = AttemptStatus.Unknown }, job with { Id = Guid.NewGuid() }, DataRoot.Event(job, "Lost", attempt.Id)));
        var snapshot = await data.Store.GetBatchAsync(saved.Batch.Id);
        Assert.Equal(AttemptStatus.Submitted, snapshot.Attempts.Single().Status);
        Assert.Equal(["Submitted"], snapshot.Events.Select(e => e.EventType));
    }
}
