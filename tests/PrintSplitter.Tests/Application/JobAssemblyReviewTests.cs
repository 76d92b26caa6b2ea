using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Infrastructure;
using PrintSplitter.Tests.Infrastructure;
using PrintSplitter.Tests.WindowsPrinting;

namespace PrintSplitter.Tests.Application;

public class JobAssemblyReviewTests
{
    [Fact]
    public async Task A_finished_run_is_confirmed_as_assembled_and_its_manifest_exported_with_output_guidance()
    {
        using var run = new SimulatedPrinting(released: true);
        var batchId = await run.FreezeAsync([3, 2], "SIM-A", "SIM-B");
        await run.Execution.StartAsync(new StartBatchCommand(batchId));

        var manifest = AssemblyManifestBuilder.Build(await run.Data.Store.GetBatchAsync(batchId));
        Assert.False(manifest.HasUnresolvedSegments);
        Assert.All(manifest.Rows, row => Assert.Equal(SR.Get("AppSvc.Assembly.StatusCompletedReported"), row.Status));
        await new AssemblyReviewService(run.Data.Store).ConfirmAsync(batchId, AssemblyReviewService.Fingerprint(manifest), "stacked by hand");
        Assert.Single((await run.Data.Store.GetBatchAsync(batchId)).Events, e => e.EventType == "PhysicalAssemblyConfirmed");

        var csv = Path.Combine(run.Data.Root, "manifest.csv");
        var json = Path.Combine(run.Data.Root, "manifest.json");
        var exporter = new AssemblyManifestExporter(run.Data.Store, run.Printers);
        await exporter.ExportAsync(batchId, csv);
        await exporter.ExportAsync(batchId, json);
        var lines = File.ReadAllLines(csv);
        Assert.Equal(SR.Get("Infra.Manifest.CsvHeader"), lines[0]);
        Assert.Equal(2 + manifest.Rows.Count, lines.Length);
        Assert.All(lines[2..], line => Assert.Contains($"\"{SR.Get("AppSvc.Guidance.Unconfirmed")}\"", line));
        Assert.Contains("\"OutputGuidance\"", File.ReadAllText(json));
    }

    [Fact]
    public async Task An_unknown_outcome_is_never_resent_and_its_reprint_finishes_the_batch_and_is_chosen_for_assembly()
    {
        using var run = new SimulatedPrinting(released: false);
        var (batchId, attempt, stopped) = await run.RunUntilOutcomeAsync(GatewayJobStatus.Unknown);
        Assert.Equal((BatchStatus.NeedsAttention, 1), (stopped.Status, stopped.AttentionJobs));
        await Assert.ThrowsAsync<DomainValidationException>(() => new ReprintService(run.Data.Store).CreateAsync(batchId, attempt.ChildJobId, "retry"));
        await new UnknownResolutionService(run.Data.Store).ResolveAsync(
            new ResolveUnknownCommand(batchId, attempt.ChildJobId, attempt.Id, UnknownResolution.Reprint, "tray jammed"));
        run.Clock.Released = true;
        var rerun = await run.Execution.StartAsync(new StartBatchCommand(batchId));
        var review = new AssemblyReviewService(run.Data.Store);

        Assert.Equal((BatchStatus.CompletedReported, 0), (rerun.Status, rerun.AttentionJobs));
        var snapshot = await run.Data.Store.GetBatchAsync(batchId);
        var replacement = snapshot.ChildJobs.Single(j => j.Id != attempt.ChildJobId);
        Assert.Equal((ChildJobStatus.Retired, ChildJobStatus.CompletedReported), (snapshot.ChildJobs[0].Status, replacement.Status));
        Assert.Single(snapshot.Attempts, a => a.ChildJobId == attempt.ChildJobId);
        Assert.Equal(0, (await run.Recovery().RecoverAsync()).Examined);
        Assert.Equal("tray jammed", Assert.Single(snapshot.Events, e => e.EventType == "ReplacementLinked").OperatorReason);
        var manifest = AssemblyManifestBuilder.Build(snapshot);
        Assert.True(manifest.HasUnresolvedSegments);
        Assert.EndsWith(SR.Format("AppSvc.Assembly.ManifestBlockerSuffix", SR.Get("AppSvc.Assembly.ReprintRequiresExplicitSelection")), manifest.Instructions);
        var fingerprint = AssemblyReviewService.Fingerprint(manifest);
        var both = await Assert.ThrowsAsync<DomainValidationException>(() => review.SelectAsync(batchId, fingerprint, [attempt.ChildJobId, replacement.Id], "both"));
        Assert.Equal(SR.Get("AppSvc.Assembly.SelectedNotCompleted"), both.Message);

        await review.SelectAsync(batchId, fingerprint, [replacement.Id], "keep the reprint");
        var selected = AssemblyManifestBuilder.Build(await run.Data.Store.GetBatchAsync(batchId));
        Assert.False(selected.HasUnresolvedSegments);
        Assert.Equal([false, true], selected.Rows.Select(r => r.IsSelected));
    }

    [Fact]
    public async Task Assembly_review_is_recorded_only_for_the_manifest_the_operator_saw()
    {
        using var data = new DataRoot();
        var saved = await data.SaveBatchAsync(arrayReview: null);
        foreach (var job in saved.ChildJobs)
            await data.Store.UpdateChildJobAsync(job with { Status = ChildJobStatus.CompletedReported });
        var manifest = AssemblyManifestBuilder.Build(await data.Store.GetBatchAsync(saved.Batch.Id));
        var review = new AssemblyReviewService(data.Store);

        await Assert.ThrowsAsync<DomainValidationException>(() => review.ConfirmAsync(saved.Batch.Id, "STALE", "stacked"));
        await review.SelectAsync(saved.Batch.Id, AssemblyReviewService.Fingerprint(manifest), [.. saved.ChildJobs.Select(j => j.Id)], "both");
        var selected = AssemblyManifestBuilder.Build(await data.Store.GetBatchAsync(saved.Batch.Id));
        Assert.Equal(1, selected.SelectionVersion);
        await review.ConfirmAsync(saved.Batch.Id, AssemblyReviewService.Fingerprint(selected), "stacked");
        var confirmed = (await data.Store.GetBatchAsync(saved.Batch.Id)).Events.Single(e => e.EventType == "PhysicalAssemblyConfirmed");
        Assert.Equal(("AssemblySnapshot:" + AssemblyReviewService.Fingerprint(selected), "stacked"), (confirmed.Message, confirmed.OperatorReason));
    }
}
