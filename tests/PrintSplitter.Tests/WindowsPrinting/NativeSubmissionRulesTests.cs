using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.WindowsPrinting;

namespace PrintSplitter.Tests.WindowsPrinting;

/// <summary>Records what it saves; evidence with HResult 1 fails as a full disk would.</summary>
internal sealed class RecordingEvidenceStore : INativePrintEvidenceStore
{
    public List<NativePrintCompletionEvidence> Saved { get; } = [];
    public Task SaveAsync(NativePrintCompletionEvidence evidence, CancellationToken cancellationToken = default)
    {
        if (evidence.HResult == 1) throw new IOException("disk full");
        lock (Saved) Saved.Add(evidence);
        return Task.CompletedTask;
    }
    public Task<IReadOnlyList<NativePrintCompletionEvidence>> ReadLatestAsync(int maximumCount = 100, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<NativePrintCompletionEvidence>>(Saved);
}

public class NativeSubmissionRulesTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private static PrintSubmissionRequest Request(string printer = "P1", string path = "job.xps", string? ticket = "<t/>") =>
        new(Guid.NewGuid(), printer, "doc", new RenderedDocument(path, new string('A', 64), 1, 10), PrintSettings.DefaultA4, 1, true, ticket, "hash");

    [Fact]
    public void Status_sink_keeps_the_first_job_id_completion_and_error_and_treats_pending_as_no_error()
    {
        var sink = new PrintPackageStatusSink();
        void Report(uint jobId, int completion = 0, int hresult = 0)
        {
            var status = new PrintPackageStatus { JobId = jobId, Completion = completion, PackageStatus = hresult };
            sink.PackageStatusUpdated(ref status);
        }
        Report(0, hresult: unchecked((int)0x8000000A));
        Assert.False(sink.StatusAvailable.IsCompleted);
        Report(7, hresult: -5);
        Report(9, hresult: -6);
        Report(7, completion: 1);
        Report(7, completion: 3);
        Assert.Equal(new PrintPackageStatusSnapshot(7, 1, -5, true), sink.Snapshot);
        Assert.True(sink.TerminalAvailable.IsCompleted);
    }

    [Fact]
    public void Queue_notifications_confirm_completion_only_for_the_live_named_job_bound_to_its_receipt()
    {
        static QueueNotificationPacket Printed(uint id, uint flags = 0) => new(flags,
            [new(id, 0x0D, Name: "doc"), new(id, 0x14, Number: 3), new(id, 0x15, Number: 3), new(id, 0x0A, Number: 0x80)]);
        static GatewayJobObservation? Settle(QueueNotificationCompletion state, int receipt)
        {
            state.BindReceipt(true, receipt);
            state.NativeSettled(true);
            state.Close(true);
            return state.Get("P1", 12, "doc");
        }

        var registry = new QueueCompletionRegistry(TimeProvider.System);
        var entry = registry.Register("P1", "doc")!;
        entry.State.Observe(Printed(12), snapshot: false, DateTimeOffset.UtcNow);
        var done = Settle(entry.State, 12)!;
        Assert.Equal(new GatewayJobObservation("P1", 12, "doc", GatewayJobStatus.CompletedReported, 3, 3, done.ObservedAtUtc, "Printed"), done);
        var gateway = new WindowsPrintGateway(registry);
        var lost = new GatewayJobObservation("P1", 12, "doc", GatewayJobStatus.NotFound, null, null, DateTimeOffset.UtcNow, "JOB_NOT_FOUND");
        Assert.Equal(GatewayJobStatus.CompletedReported, gateway.SupplementMissingObservation(lost).Status);
        Assert.Null(registry.Register("P1", "doc"));

        var seenInSnapshot = new QueueNotificationCompletion("doc");
        seenInSnapshot.Observe(Printed(12), snapshot: true, DateTimeOffset.UtcNow);
        Assert.Null(Settle(seenInSnapshot, 12));
        var notificationsLost = new QueueNotificationCompletion("doc");
        notificationsLost.Observe(Printed(12, flags: 1), snapshot: false, DateTimeOffset.UtcNow);
        Assert.Null(Settle(notificationsLost, 12));
        var otherReceipt = new QueueNotificationCompletion("doc");
        otherReceipt.Observe(Printed(12), snapshot: false, DateTimeOffset.UtcNow);
        Assert.Null(Settle(otherReceipt, 13));
    }

    [Fact]
    public async Task Submission_boundary_keeps_one_job_per_printer_one_outcome_per_attempt_and_a_late_receipt_for_lookup()
    {
        var boundary = new SubmissionObservationBoundary(capacity: 8);
        var receipt = new TaskCompletionSource<PrintSubmissionResult>();
        var lifetime = new TaskCompletionSource();
        var first = Request();
        var waiting = boundary.SubmitOperationAsync(first, () => new(receipt.Task, lifetime.Task), Wait, TimeProvider.System, default);

        Assert.Equal("PRINTER_SUBMISSION_IN_FLIGHT", (await boundary.SubmitOperationAsync(Request(), () => throw new InvalidOperationException(), Wait, TimeProvider.System, default)).ErrorCode);
        Assert.Equal("PRINT_SUBMISSION_IN_FLIGHT", (await boundary.SubmitOperationAsync(first, () => throw new InvalidOperationException(), Wait, TimeProvider.System, default)).ErrorCode);
        Assert.Equal("PRINT_ATTEMPT_ID_CONFLICT", (await boundary.SubmitOperationAsync(first with { Copies = 2 }, () => throw new InvalidOperationException(), Wait, TimeProvider.System, default)).ErrorCode);

        receipt.SetResult(new PrintSubmissionResult(true, 41, SubmissionFailureKind.None, null, null));
        Assert.Equal(41, (await waiting).WindowsJobId);
        var owned = boundary.WaitForOwnershipAsync("p1", default);
        Assert.False(owned.IsCompleted);
        lifetime.SetResult();
        await owned.WaitAsync(Wait);

        var late = new TaskCompletionSource<PrintSubmissionResult>();
        var timedOut = await boundary.SubmitOperationAsync(Request("P3"), () => new(late.Task, late.Task), TimeSpan.Zero, TimeProvider.System, default);
        Assert.Equal((SubmissionFailureKind.Uncertain, "PRINT_SUBMISSION_OBSERVATION_TIMEOUT"), (timedOut.FailureKind, timedOut.ErrorCode));
        Assert.Equal("PRINT_SUBMISSION_UNRESOLVED", boundary.FindUncertainReceipt("P3", "doc", DateTimeOffset.UtcNow)!.RawStatus);
        late.SetResult(new PrintSubmissionResult(true, 42, SubmissionFailureKind.None, null, null));
        await boundary.WaitForOwnershipAsync("P3", default).WaitAsync(Wait);
        Assert.Equal(42, boundary.FindUncertainReceipt("P3", "doc", DateTimeOffset.UtcNow)!.WindowsJobId);

        await Assert.ThrowsAsync<InvalidOperationException>(() => boundary.WaitForAllOwnershipAsync(default));
        using (boundary.SuspendNewSubmissions())
        {
            Assert.Equal("PRINT_SHUTDOWN_IN_PROGRESS", (await boundary.SubmitOperationAsync(Request("P2"), () => throw new InvalidOperationException(), Wait, TimeProvider.System, default)).ErrorCode);
            Assert.Equal(0, await boundary.WaitForAllOwnershipAsync(default));
        }
    }

    [Fact]
    public async Task Completion_evidence_is_kept_for_the_latest_attempts_and_persisted_in_order_with_failures_counted()
    {
        var memory = new NativeCompletionEvidenceStore(2);
        var ids = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
        foreach (var id in ids) memory.Record(new NativeCompletionEvidence(id, 5, 1, 0, false, true, false, true));
        Assert.Null(memory.Get(ids[0]));
        Assert.Equal(5, memory.Get(ids[2])!.WindowsJobId);

        var store = new RecordingEvidenceStore();
        var queue = new NativeEvidencePersistenceQueue(8);
        NativePrintCompletionEvidence Evidence(int? jobId, int hresult = 0) => new(Guid.NewGuid(), jobId, 1, hresult, false, true, false, true, DateTimeOffset.UtcNow);
        var saved = new[] { Evidence(1), Evidence(null), Evidence(3) };
        queue.Enqueue(saved[0], store);
        queue.Enqueue(Evidence(0), store);
        queue.Enqueue(saved[1], store);
        queue.Enqueue(Evidence(4, hresult: 1), store);
        queue.Enqueue(saved[2], store);

        Assert.Equal(2, await queue.FlushAsync(default).WaitAsync(Wait));
        Assert.Equal(saved, store.Saved);
    }

    [Fact]
    public async Task Windows_gateway_refuses_unauthorized_non_xps_ticketless_or_non_interactive_submissions_and_routing_keeps_sim_ids_on_the_simulator()
    {
        var xps = Path.Combine(Path.GetTempPath(), $"ps-{Guid.NewGuid():N}.xps");
        File.WriteAllText(xps, "xps");
        try
        {
            var interactive = new WindowsPrintGateway(true, () => (true, 1));
            Assert.Equal("PHYSICAL_SUBMISSION_NOT_AUTHORIZED", (await new WindowsPrintGateway(false).SubmitAsync(Request(path: xps))).ErrorCode);
            Assert.Equal("INVALID_XPS", (await interactive.SubmitAsync(Request(path: Path.ChangeExtension(xps, ".pdf")))).ErrorCode);
            Assert.Equal("PRINT_TICKET_MISSING", (await interactive.SubmitAsync(Request(path: xps, ticket: " "))).ErrorCode);
            var service = await new WindowsPrintGateway(true, () => (true, 0)).SubmitAsync(Request(path: xps));
            Assert.Equal((SubmissionFailureKind.RetryableNotAccepted, "INTERACTIVE_PRINT_SESSION_REQUIRED"), (service.FailureKind, service.ErrorCode));

            var routed = await new RoutingPrintGateway(new SimulatedPrintGateway(), new WindowsPrintGateway(false)).SubmitAsync(Request("sim-a", xps));
            Assert.True(routed.Accepted);
        }
        finally { File.Delete(xps); }
    }
}
