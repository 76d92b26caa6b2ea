using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Tests.WindowsPrinting;

namespace PrintSplitter.Tests.Application;

public class JobRunTests
{
    [Fact]
    public async Task An_unknown_outcome_the_operator_marked_printed_stays_completed_across_a_restart()
    {
        using var run = new SimulatedPrinting(released: false);
        var (batchId, attempt, _) = await run.RunUntilOutcomeAsync(GatewayJobStatus.Unknown);
        await new UnknownResolutionService(run.Data.Store).ResolveAsync(
            new ResolveUnknownCommand(batchId, attempt.ChildJobId, attempt.Id, UnknownResolution.MarkCompleted, "seen in the tray"));
        Assert.Equal(BatchStatus.CompletedReported, (await run.Execution.StartAsync(new StartBatchCommand(batchId))).Status);

        var report = await run.Recovery().RecoverAsync();

        Assert.Equal(0, report.Examined);
        Assert.Equal(BatchStatus.CompletedReported, (await run.Data.Store.GetBatchAsync(batchId)).Batch.Status);
    }

    [Fact]
    public async Task A_manual_reprint_of_a_failed_part_retires_it_finishes_the_batch_and_is_accepted_by_the_assembly_review()
    {
        using var run = new SimulatedPrinting(released: false);
        var (batchId, attempt, stopped) = await run.RunUntilOutcomeAsync(GatewayJobStatus.FailedAfterAcceptance);
        Assert.Equal(BatchStatus.NeedsAttention, stopped.Status);

        var replacement = await new ReprintService(run.Data.Store).CreateAsync(batchId, attempt.ChildJobId, "paper jam");
        run.Clock.Released = true;
        Assert.Equal(BatchStatus.CompletedReported, (await run.Execution.StartAsync(new StartBatchCommand(batchId))).Status);

        var saved = await run.Data.Store.GetBatchAsync(batchId);
        Assert.Equal([ChildJobStatus.Retired, ChildJobStatus.CompletedReported], saved.ChildJobs.Select(j => j.Status));
        var coverage = AssemblyCoverageValidator.Check(saved, [replacement.Id]);
        Assert.True(coverage.IsExact, coverage.Error);
    }
}
