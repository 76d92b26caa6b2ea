/*
 * Runs the simulated printing path end to end with real store, archive, planner, split policy and
 * execution service, replacing only the two WPF-based parts. Each test builds one
 * SimulatedPrinting, freezes generated PDFs into a batch, then starts, pauses, cancels, resolves
 * or recovers it and checks what the store kept. The shared SimulatorClock decides when the
 * simulated gateway finishes accepted jobs. Holding it lets a test act while a part sits submitted
 * but unfinished. Releasing it lets that part complete.
 */
using System.Security.Cryptography;
using System.Text;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Infrastructure;
using PrintSplitter.Tests.Application;
using PrintSplitter.Tests.Infrastructure;
using PrintSplitter.WindowsPrinting;

namespace PrintSplitter.Tests.WindowsPrinting;

/// <summary>
/// Stands in for the WPF-based XpsDocumentRenderer, which does not run here: writes one file per
/// job and reports the job's page count.
/// </summary>
internal sealed class WpfXpsRendererDouble : IDocumentRenderer
{
    /// <summary>
    /// The file name is the child job id in "N" format, so each part gets its own file. The bytes
    /// join the source hash and page range, so parts differ in content and in the returned hash.
    /// The page count is inclusive: pages 1 to 3 give 3.
    /// </summary>
    public async Task<RenderedDocument> RenderAsync(RenderRequest request, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(request.OutputDirectory);
        var path = Path.Combine(request.OutputDirectory, $"{request.ChildJob.Id:N}.xps");
        var bytes = Encoding.UTF8.GetBytes($"{request.Source.Sha256}:{request.ChildJob.PageStart}-{request.ChildJob.PageEnd}");
        await File.WriteAllBytesAsync(path, bytes, cancellationToken);
        return new RenderedDocument(path, Convert.ToHexString(SHA256.HashData(bytes)),
            request.ChildJob.PageEnd - request.ChildJob.PageStart + 1, bytes.Length);
    }
}

/// <summary>
/// The simulator's clock: held, it stands still and accepted jobs stay queued; released, it moves
/// a minute on every reading, so the simulator completes a job at its next query.
/// </summary>
internal sealed class SimulatorClock : TimeProvider
{
    /// <summary>
    /// Starts at the real current time, and stays there while the step is zero.
    /// </summary>
    private long _ticks = DateTimeOffset.UtcNow.UtcTicks;
    private long _step;
    /// <summary>
    /// Only a setter exists. Interlocked makes a change from the test thread take effect for
    /// readings on execution threads.
    /// </summary>
    public bool Released { set => Interlocked.Exchange(ref _step, value ? TimeSpan.TicksPerMinute : 0); }
    /// <summary>
    /// Interlocked.Add returns the new total, so each reading first moves the clock. Once released,
    /// two readings give start plus one minute, then start plus two minutes.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => new(Interlocked.Add(ref _ticks, Interlocked.Read(ref _step)), TimeSpan.Zero);
}

/// <summary>
/// The simulation path as MainViewModel joins it: store, archive, the planner, the simulated
/// printers and gateway, and the execution service with the program's scheduler. PdfPages stands
/// in for the WPF-based analyzer, as WpfXpsRendererDouble does for the renderer.
/// </summary>
internal sealed class SimulatedPrinting : IDisposable
{
    /// <summary>
    /// Owns the test's files and store, and is disposed with this object.
    /// </summary>
    public DataRoot Data { get; } = new();
    public SimulatorClock Clock { get; } = new();
    public SimulatedPrinterCapabilityProvider Printers { get; } = new();
    public SimulatedPrintGateway Gateway { get; }
    public PrintExecutionService Execution { get; }

    public SimulatedPrinting(bool released)
    {
        Clock.Released = released;
        // The gateway reads the same clock the tests hold or release.
        Gateway = new SimulatedPrintGateway(Clock, TimeSpan.FromMinutes(1));
        // The execution service and FreezeAsync build separate SourceArchive instances over the
        // same Data.Paths.
        Execution = new PrintExecutionService(Data.Store, new SourceArchive(Data.Paths), new WpfXpsRendererDouble(),
            Printers, Gateway, new EstimatedFinishTimeScheduler());
    }

    /// <summary>Freezes one copy of each PDF (given by page count) over the given printers.</summary>
    public async Task<Guid> FreezeAsync(int[] pages, params string[] printers)
    {
        // The store is initialized before the freeze writes to it.
        await Data.Store.InitializeAsync();
        var input = Data.NewDirectory("in");
        // One request per page count, named by index, with one copy and default A4 settings. For
        // example, [3, 2] makes s0.pdf with 3 pages and s1.pdf with 2.
        var sources = pages.Select((count, i) => new DraftSourceRequest(Fixtures.Pdf(input, $"s{i}.pdf", count), 1, PrintSettings.DefaultA4)).ToArray();
        // With a soft cap of 100 pages, the tests expect a 150-page source to become two parts,
        // while 3- and 2-page sources stay as one part each.
        var frozen = await new BatchFreezeService(new SourceArchive(Data.Paths), new PdfPages(), Printers,
            new DeterministicSplitPlanner(), Data.Store).FreezeAsync(new FreezeBatchCommand("sim", sources, printers, new SplitPolicy(SoftMaxPagesPerChild: 100)));
        return frozen.Batch.Id;
    }

    public async Task<BatchSnapshot> WaitForAsync(Guid batchId, Func<BatchSnapshot, bool> condition)
    {
        // Polls the store up to 400 times, 25 ms apart, so roughly ten seconds plus query time,
        // before giving up.
        for (var i = 0; i < 400; i++)
        {
            var snapshot = await Data.Store.GetBatchAsync(batchId);
            if (condition(snapshot)) return snapshot;
            await Task.Delay(25);
        }
        throw new TimeoutException("Batch never reached the expected state");
    }

    /// <summary>
    /// Used as the wait condition that the simulator now holds a part.
    /// </summary>
    public static bool AnySubmitted(BatchSnapshot snapshot) => snapshot.ChildJobs.Any(j => j.Status == ChildJobStatus.Submitted);

    /// <summary>
    /// With the clock held: freezes one three-page part on SIM-A, runs it until the simulator
    /// holds it, has the simulator report the given outcome, and gives the run's result.
    /// </summary>
    public async Task<(Guid BatchId, PrintAttempt Attempt, ExecutionResult Stopped)> RunUntilOutcomeAsync(GatewayJobStatus outcome)
    {
        var batchId = await FreezeAsync([3], "SIM-A");
        // Not awaited here, because with the clock held the run stays open until the simulator
        // reports an outcome.
        var running = Execution.StartAsync(new StartBatchCommand(batchId));
        // A three-page source is one part, so exactly one attempt is expected.
        var attempt = Assert.Single((await WaitForAsync(batchId, AnySubmitted)).Attempts);
        // The Windows job id is set once the attempt is submitted. Advance forces the simulator's
        // state for that job, and the run then returns.
        Assert.True(Gateway.Advance("SIM-A", attempt.WindowsJobId!.Value, outcome));
        return (batchId, attempt, await running);
    }

    /// <summary>The recovery the program runs at start, over the simulator and the Windows gateway.</summary>
    public RecoveryService Recovery() => new(Data.Store, new RoutingPrintGateway(Gateway, new WindowsPrintGateway(physicalModeEnabled: false)));

    public void Dispose() => Data.Dispose();
}

public class SimulatedBatchTests
{
    [Fact]
    public async Task Two_sources_split_over_two_simulated_printers_run_to_completion_with_attempts_and_events_stored()
    {
        // Released, so every accepted part completes and StartAsync returns only when the batch is
        // done.
        using var run = new SimulatedPrinting(released: true);
        // The pool names the printers in other letter case than they report.
        var batchId = await run.FreezeAsync([3, 2], "sim-a", "Sim-B");

        var result = await run.Execution.StartAsync(new StartBatchCommand(batchId));

        // Status and counts are compared as one tuple.
        Assert.Equal((BatchStatus.CompletedReported, 2, 0, 0), (result.Status, result.CompletedJobs, result.AttentionJobs, result.CancelledJobs));
        var saved = await run.Data.Store.GetBatchAsync(batchId);
        Assert.Equal(BatchStatus.CompletedReported, saved.Batch.Status);
        // Printer ids keep the pool's casing. Ordering makes the check independent of which part
        // went where.
        Assert.Equal(["sim-a", "Sim-B"], saved.ChildJobs.Select(j => j.AssignedPrinterId!).Order());
        Assert.All(saved.ChildJobs, job =>
        {
            var attempt = Assert.Single(saved.Attempts, a => a.ChildJobId == job.Id);
            Assert.Equal((ChildJobStatus.CompletedReported, AttemptStatus.CompletedReported, job.AssignedPrinterId), (job.Status, attempt.Status, attempt.PrinterId));
            Assert.NotNull(attempt.WindowsJobId);
            Assert.Contains(saved.Events, e => e.AttemptId == attempt.Id && e.EventType == "SubmissionAccepted");
            Assert.Contains(saved.Events, e => e.AttemptId == attempt.Id && e.EventType == "SpoolerObserved");
        });
    }

    [Fact]
    public async Task Pause_lets_the_accepted_part_finish_and_resume_prints_the_rest()
    {
        // Held clock with 150 pages: two parts, the first stays queued after submission.
        using var run = new SimulatedPrinting(released: false);
        var batchId = await run.FreezeAsync([150], "SIM-A");
        var running = run.Execution.StartAsync(new StartBatchCommand(batchId));
        await run.WaitForAsync(batchId, SimulatedPrinting.AnySubmitted);

        // The pause is requested before the clock moves. The accepted part still completes, while
        // the second stays Pending with no attempt.
        await run.Execution.PauseAsync(batchId);
        run.Clock.Released = true;
        var paused = await running;

        Assert.Equal(BatchStatus.Paused, paused.Status);
        var saved = await run.Data.Store.GetBatchAsync(batchId);
        Assert.Equal([ChildJobStatus.CompletedReported, ChildJobStatus.Pending], saved.ChildJobs.OrderBy(j => j.Sequence).Select(j => j.Status));
        Assert.Single(saved.Attempts);

        // Starting the same batch again resumes it, and only the pending part gets a new attempt.
        var resumed = await run.Execution.StartAsync(new StartBatchCommand(batchId));

        Assert.Equal((BatchStatus.CompletedReported, 2), (resumed.Status, resumed.CompletedJobs));
        Assert.Equal(2, (await run.Data.Store.GetBatchAsync(batchId)).Attempts.Count);
    }

    [Fact]
    public async Task Cancel_stops_pending_parts_only_and_lets_the_accepted_part_finish()
    {
        using var run = new SimulatedPrinting(released: false);
        var batchId = await run.FreezeAsync([150], "SIM-A");
        var running = run.Execution.StartAsync(new StartBatchCommand(batchId));
        await run.WaitForAsync(batchId, SimulatedPrinting.AnySubmitted);

        // Only parts not yet sent are cancelled. The queued part finishes once the clock is
        // released.
        await run.Execution.CancelPendingAsync(batchId);
        run.Clock.Released = true;
        var cancelled = await running;

        Assert.Equal((1, 1), (cancelled.CompletedJobs, cancelled.CancelledJobs));
        var saved = await run.Data.Store.GetBatchAsync(batchId);
        // The cancelled part never reached the spooler, so it has no attempt, only an event.
        var pending = saved.ChildJobs.Single(j => j.Status == ChildJobStatus.CancelledConfirmed);
        Assert.DoesNotContain(saved.Attempts, a => a.ChildJobId == pending.Id);
        Assert.Contains(saved.Events, e => e.ChildJobId == pending.Id && e.EventType == "PendingCancelled");
    }

    [Fact]
    public async Task A_skipped_unknown_outcome_is_closed_as_skipped_never_resent_and_the_batch_finishes()
    {
        using var run = new SimulatedPrinting(released: false);
        // The run returns with the attempt in Unknown status.
        var (batchId, attempt, _) = await run.RunUntilOutcomeAsync(GatewayJobStatus.Unknown);

        // The padded reason is checked below as stored trimmed.
        await new UnknownResolutionService(run.Data.Store).ResolveAsync(
            new ResolveUnknownCommand(batchId, attempt.ChildJobId, attempt.Id, UnknownResolution.Skip, "  not needed "));
        run.Clock.Released = true;
        // The rerun must not resend the skipped part. It counts zero completions, and the attempt
        // keeps its Unknown status.
        var rerun = await run.Execution.StartAsync(new StartBatchCommand(batchId));

        Assert.Equal((BatchStatus.CompletedReported, 0, 0), (rerun.Status, rerun.CompletedJobs, rerun.AttentionJobs));
        var after = await run.Data.Store.GetBatchAsync(batchId);
        Assert.Equal((ChildJobStatus.SkippedByUser, AttemptStatus.Unknown), (Assert.Single(after.ChildJobs).Status, Assert.Single(after.Attempts).Status));
        Assert.Contains(after.Events, e => e.ChildJobId == attempt.ChildJobId && e.EventType == "Skip" && e.OperatorReason == "not needed");
    }

    [Fact]
    public async Task Recovery_at_start_reconciles_an_attempt_left_in_flight_through_the_routing_gateway()
    {
        using var run = new SimulatedPrinting(released: false);
        var batchId = await run.FreezeAsync([3], "SIM-A");
        using var exit = new CancellationTokenSource();
        // Cancelling this token stands in for the program exiting while an attempt is in flight.
        var running = run.Execution.StartAsync(new StartBatchCommand(batchId), exit.Token);
        await run.WaitForAsync(batchId, SimulatedPrinting.AnySubmitted);

        exit.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
        var left = await run.Data.Store.GetBatchAsync(batchId);
        // The interrupted run leaves the batch needing attention and the attempt still Submitted.
        Assert.Equal((BatchStatus.NeedsAttention, AttemptStatus.Submitted), (left.Batch.Status, Assert.Single(left.Attempts).Status));

        // Released, so the simulator reports completion when recovery queries it.
        run.Clock.Released = true;
        var report = await run.Recovery().RecoverAsync();

        // The report is compared as a whole record.
        Assert.Equal(new RecoveryReport(1, 1, 0, 1), report);
        var recovered = await run.Data.Store.GetBatchAsync(batchId);
        Assert.Equal((ChildJobStatus.CompletedReported, AttemptStatus.CompletedReported),
            (Assert.Single(recovered.ChildJobs).Status, Assert.Single(recovered.Attempts).Status));
        Assert.Contains(recovered.Events, e => e.EventType == "RecoveryReconciled");
    }

    [Fact]
    public async Task Recovery_at_start_closes_a_batch_whose_every_part_the_spooler_confirmed_cancelled()
    {
        using var run = new SimulatedPrinting(released: false);
        var batchId = await run.FreezeAsync([3], "SIM-A");
        using var exit = new CancellationTokenSource();
        var running = run.Execution.StartAsync(new StartBatchCommand(batchId), exit.Token);
        var attempt = Assert.Single((await run.WaitForAsync(batchId, SimulatedPrinting.AnySubmitted)).Attempts);
        exit.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
        // After the exit, the spooler reports the job cancelled, which is the state recovery
        // finds.
        Assert.True(run.Gateway.Advance("SIM-A", attempt.WindowsJobId!.Value, GatewayJobStatus.CancelledConfirmed));

        await run.Recovery().RecoverAsync();

        // With its only part confirmed cancelled, recovery closes the batch as Cancelled.
        Assert.Equal(BatchStatus.Cancelled, (await run.Data.Store.GetBatchAsync(batchId)).Batch.Status);
    }
}
