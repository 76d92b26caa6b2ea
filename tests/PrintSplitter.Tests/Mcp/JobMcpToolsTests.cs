using System.Text.Json.Nodes;
using PrintSplitter.App.Services;
using PrintSplitter.Application.Mcp;
using PrintSplitter.Domain;
using PrintSplitter.Infrastructure;
using PrintSplitter.Infrastructure.Mcp;
using PrintSplitter.Mcp;
using PrintSplitter.Tests.Application;
using PrintSplitter.Tests.Infrastructure;
using PrintSplitter.Tests.WindowsPrinting;
using PrintSplitter.WindowsPrinting;

namespace PrintSplitter.Tests.Mcp;

/// <summary>
/// The MCP tools as MainViewModel.Mcp joins them: the protocol server over the workspace facade
/// with the program's store, archive, planner, scheduler, exporter and simulated printers. PdfPages
/// and WpfXpsRendererDouble stand in for the WPF-based analyzer and renderer; the approval prompt and
/// licence status, which the view model answers from its window, are the test's.
/// </summary>
public sealed class JobMcpToolsTests : IDisposable
{
    private readonly SimulatedPrinting _run = new(released: true);
    private readonly DataRoot _data;
    private readonly string _input;
    private readonly string _exports;
    private readonly ApprovalPrompt _approval = new(McpApprovalOutcome.Approved);
    private McpPolicySnapshot _policy;
    private readonly McpProtocolServer _server;
    private readonly McpSessionContext _session = new();
    private readonly List<string> _notifications = [];

    public JobMcpToolsTests()
    {
        _data = _run.Data;
        _input = _data.NewDirectory("in");
        _exports = _data.NewDirectory("exports");
        _policy = new McpPolicySnapshot(true, true, 60, [_input], _data.Root, _exports, true, "1.0.0");
        var facade = new McpWorkspaceFacade(() => _policy, _data.Store, new SourceArchive(_data.Paths), new PdfPages(), new WpfXpsRendererDouble(),
            new WindowsPrinterCapabilityProvider(), _run.Printers, new WindowsPrintGateway(physicalModeEnabled: false), _run.Gateway,
            new DeterministicSplitPlanner(), new EstimatedFinishTimeScheduler(), new HistoryExporter(_data.Store), null!,
            new NotActivated(), _approval, null!);
        _server = new McpProtocolServer(facade, "1.0.0");
    }

    private async Task<JsonObject> RpcAsync(string method, JsonObject parameters)
    {
        var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method, ["params"] = parameters };
        var reply = await _server.ProcessSingleMessageAsync(request.ToJsonString(), _session,
            (json, _) => { lock (_notifications) _notifications.Add(json); return Task.CompletedTask; });
        return JsonNode.Parse(reply!)!.AsObject();
    }

    /// <summary>Calls a tool and returns its payload; an error result gives its code instead.</summary>
    private async Task<(JsonNode? Payload, string? Error)> ToolAsync(string name, JsonObject arguments, JsonObject? meta = null)
    {
        var parameters = new JsonObject { ["name"] = name, ["arguments"] = arguments };
        if (meta is not null) parameters["_meta"] = meta;
        var result = (await RpcAsync("tools/call", parameters))["result"]!;
        var payload = JsonNode.Parse((string)result["content"]![0]!["text"]!);
        return (bool)result["isError"]! ? (null, (string?)payload!["code"]) : (payload, null);
    }

    private async Task<JsonNode> OkAsync(string name, JsonObject arguments, JsonObject? meta = null)
    {
        var (payload, error) = await ToolAsync(name, arguments, meta);
        Assert.Null(error);
        return payload!;
    }

    private JsonObject Plan(string? name = null) => new()
    {
        ["name"] = name,
        ["sources"] = new JsonArray(
            new JsonObject { ["path"] = Fixtures.Pdf(_input, "a.pdf", 3), ["copies"] = 2, ["duplex"] = "two_sided_long_edge" },
            new JsonObject { ["path"] = Fixtures.Pdf(_input, "b.pdf", 2) }),
        ["selectedPrinterIds"] = new JsonArray("SIM-A", "SIM-B")
    };

    [Fact]
    public async Task A_client_initializes_lists_the_tools_and_the_simulated_printers()
    {
        await _data.Store.InitializeAsync();

        var init = await RpcAsync("initialize", new JsonObject
        {
            ["protocolVersion"] = "2025-03-26",
            ["clientInfo"] = new JsonObject { ["name"] = "test-client" }
        });
        var tools = await RpcAsync("tools/list", new JsonObject());
        var call = await RpcAsync("tools/call", new JsonObject { ["name"] = "list_printers" });

        Assert.Equal("2025-03-26", (string?)init["result"]!["protocolVersion"]);
        Assert.Equal("printsplitter", (string?)init["result"]!["serverInfo"]!["name"]);
        var names = tools["result"]!["tools"]!.AsArray().Select(tool => (string?)tool!["name"]).ToArray();
        Assert.Contains("list_printers", names);
        Assert.Contains("simulate_batch", names);
        Assert.Contains("request_physical_print", names);
        Assert.False((bool)call["result"]!["isError"]!);
        var printers = JsonNode.Parse((string)call["result"]!["content"]![0]!["text"]!)!.AsArray();
        Assert.Equal(new[] { "SIM-A", "SIM-B" }, printers.Select(printer => (string)printer!["printerId"]!).Order().ToArray());
    }

    [Fact]
    public async Task A_client_analyzes_plans_freezes_simulates_and_exports_a_batch_through_the_tools()
    {
        await _data.Store.InitializeAsync();
        await RpcAsync("initialize", new JsonObject { ["clientInfo"] = new JsonObject { ["name"] = "e2e-client" } });

        var analysis = await OkAsync("analyze_documents", new JsonObject { ["paths"] = new JsonArray(Fixtures.Pdf(_input, "c.pdf", 4)) });
        Assert.Equal((4, "Pdf"), ((int)analysis[0]!["pageCount"]!, (string?)analysis[0]!["format"]));

        var preview = await OkAsync("preview_split_plan", Plan());
        Assert.Equal(3, (int)preview["totalCopies"]!);
        Assert.True((bool)preview["isSimulation"]!);

        var frozen = await OkAsync("freeze_batch", Plan("Q4 via MCP"));
        var batchId = (string)frozen["batchId"]!;
        Assert.Equal(("Frozen", (int)preview["childJobCount"]!), ((string?)frozen["status"], (int)frozen["childJobCount"]!));

        // Paused while the simulator holds the accepted parts, the run ends Paused; the next one finishes it.
        _run.Clock.Released = false;
        var held = ToolAsync("simulate_batch", new JsonObject { ["batchId"] = batchId });
        await _run.WaitForAsync(Guid.Parse(batchId), SimulatedPrinting.AnySubmitted);
        // A second run of the same batch is refused and leaves the held run reachable.
        Assert.Equal("VALIDATION_ERROR", (await ToolAsync("simulate_batch", new JsonObject { ["batchId"] = batchId }).WaitAsync(TimeSpan.FromSeconds(10))).Error);
        var pause = await OkAsync("pause_batch", new JsonObject { ["batchId"] = batchId, ["reason"] = "tray empty" });
        Assert.Equal(("Running", "Paused", true), ((string?)pause["previousStatus"], (string?)pause["currentStatus"], (bool)pause["activeExecutionFound"]!));
        _run.Clock.Released = true;
        Assert.Equal("Paused", (string?)(await held).Payload!["finalStatus"]);

        var run = await OkAsync("simulate_batch", new JsonObject { ["batchId"] = batchId }, new JsonObject { ["progressToken"] = "p1" });
        Assert.Equal(("CompletedReported", true), ((string?)run["finalStatus"], (bool)run["isSimulation"]!));
        Assert.Contains(_notifications, n => n.Contains("notifications/progress") && n.Contains("\"p1\""));

        var status = await OkAsync("get_batch_status", new JsonObject { ["batchId"] = batchId });
        Assert.All(status["childJobs"]!.AsArray(), job => Assert.Equal("CompletedReported", (string?)job!["status"]));
        Assert.NotEmpty(status["recentAttempts"]!.AsArray());
        var events = status["recentEvents"]!.AsArray().Select(e => (string?)e!["eventType"]).ToArray();
        Assert.Contains("McpFreeze", events);
        Assert.Contains("McpSimulate", events);
        Assert.Contains("McpPause", events);
        Assert.Contains(batchId, (await OkAsync("list_batches", new JsonObject())).AsArray().Select(b => (string?)b!["batchId"]));
        Assert.Empty((await OkAsync("list_attention_items", new JsonObject { ["batchId"] = batchId })).AsArray());

        var export = await OkAsync("export_batch_report", new JsonObject
        {
            ["batchId"] = batchId, ["destinationPath"] = Path.Combine(_exports, "q4.csv"), ["format"] = "csv"
        });
        var csv = File.ReadAllLines((string)export["filePath"]!);
        Assert.Equal(new FileInfo((string)export["filePath"]!).Length, (long)export["bytesWritten"]!);
        Assert.StartsWith("\uFEFFbatch_id", csv[0]);
        Assert.Contains(csv, line => line.Contains(batchId) && line.Contains("CompletedReported"));

        // The two prompts walk a client through these tools and name only tools the server lists.
        var tools = (await RpcAsync("tools/list", new JsonObject()))["result"]!["tools"]!.AsArray().Select(t => (string?)t!["name"]).ToArray();
        foreach (var prompt in new[] { "plan_bulk_print", "diagnose_print_batch" })
        {
            var text = (string)(await RpcAsync("prompts/get", new JsonObject { ["name"] = prompt, ["arguments"] = new JsonObject { ["batchId"] = batchId } }))
                ["result"]!["messages"]![0]!["content"]!["text"]!;
            Assert.All(System.Text.RegularExpressions.Regex.Matches(text, @"\b[a-z]+(?:_[a-z]+)+\b"), named => Assert.Contains(named.Value, tools));
        }
    }

    [Fact]
    public async Task Bad_arguments_paths_and_a_disabled_policy_are_refused_before_anything_is_stored()
    {
        await _data.Store.InitializeAsync();
        var outside = Fixtures.Pdf(_data.NewDirectory("other"), "x.pdf", 1);
        var plan = Plan("bad");

        Assert.Equal("VALIDATION_ERROR", (await ToolAsync("freeze_batch", Plan())).Error);
        plan["sources"]![0]!["duplex"] = "sideways";
        Assert.Equal("VALIDATION_ERROR", (await ToolAsync("freeze_batch", plan)).Error);
        plan = Plan("bad");
        plan["chunkSize"] = "20";
        Assert.Equal("VALIDATION_ERROR", (await ToolAsync("freeze_batch", plan)).Error);
        plan = Plan("bad");
        plan["sources"]![1]!["path"] = outside;
        Assert.Equal("PATH_NOT_ALLOWED", (await ToolAsync("freeze_batch", plan)).Error);
        Assert.Equal("PATH_NOT_ALLOWED", (await ToolAsync("analyze_documents", new JsonObject { ["paths"] = new JsonArray(outside) })).Error);
        Assert.Empty(await _data.Store.ListBatchesAsync());

        var batchId = (string)(await OkAsync("freeze_batch", Plan("good")))["batchId"]!;
        JsonObject Export(string path, string format) => new() { ["batchId"] = batchId, ["destinationPath"] = path, ["format"] = format };
        Assert.Equal("VALIDATION_ERROR", (await ToolAsync("export_batch_report", Export(Path.Combine(_exports, "r.xml"), "xml"))).Error);
        Assert.Equal("PATH_NOT_ALLOWED", (await ToolAsync("export_batch_report", Export(Path.Combine(_exports, "r.json"), "csv"))).Error);
        Assert.Equal("PATH_NOT_ALLOWED", (await ToolAsync("export_batch_report", Export(Path.Combine(_data.Root, "r.csv"), "csv"))).Error);
        Assert.Equal("VALIDATION_ERROR", (await ToolAsync("get_batch_status", new JsonObject { ["batchId"] = "42" })).Error);
        Assert.Equal("NOT_FOUND", (await ToolAsync("get_batch_status", new JsonObject { ["batchId"] = Guid.NewGuid().ToString() })).Error);
        Assert.Equal(-32602, (int)(await RpcAsync("tools/call", new JsonObject { ["name"] = "print_everything" }))["error"]!["code"]!);

        _policy = _policy with { Enabled = false };
        Assert.Equal("MCP_DISABLED", (await ToolAsync("simulate_batch", new JsonObject { ["batchId"] = batchId })).Error);
        Assert.Equal(BatchStatus.Frozen, (await _data.Store.GetBatchAsync(Guid.Parse(batchId)))!.Batch.Status);
    }

    [Fact]
    public async Task Reprint_is_refused_for_an_unknown_outcome_and_created_after_approval_for_a_failed_job()
    {
        await _data.Store.InitializeAsync();
        var batchId = (string)(await OkAsync("freeze_batch", Plan("attention")))["batchId"]!;
        var id = Guid.Parse(batchId);
        var jobs = (await _data.Store.GetBatchAsync(id))!.ChildJobs.OrderBy(j => j.Sequence).ToArray();
        await _data.Store.UpdateBatchStatusAsync(id, BatchStatus.Running);
        await _data.Store.UpdateChildJobAsync(jobs[0] with { Status = ChildJobStatus.Unknown }, DataRoot.Event(jobs[0], "ObservationLost"));
        await _data.Store.UpdateChildJobAsync(jobs[1] with { Status = ChildJobStatus.FailedConfirmed }, DataRoot.Event(jobs[1], "Failed"));
        await _data.Store.UpdateBatchStatusAsync(id, BatchStatus.NeedsAttention);

        var items = (await OkAsync("list_attention_items", new JsonObject())).AsArray();
        Assert.Equal([false, true], items.Select(item => (bool)item!["canReprint"]!).ToArray());
        JsonObject Reprint(PrintChildJob job) => new() { ["batchId"] = batchId, ["childJobId"] = job.Id.ToString(), ["reason"] = "jammed" };
        Assert.Equal("UNKNOWN_AUTO_REPRINT_FORBIDDEN", (await ToolAsync("request_reprint", Reprint(jobs[0]))).Error);
        Assert.Equal(0, _approval.Asked);
        var noReason = Reprint(jobs[1]);
        noReason.Remove("reason");
        Assert.Equal("VALIDATION_ERROR", (await ToolAsync("request_reprint", noReason)).Error);

        var reprint = await OkAsync("request_reprint", Reprint(jobs[1]));
        Assert.Equal((1, "Ready", jobs.Length + 1), (_approval.Asked, (string?)reprint["newStatus"], (int)reprint["newSequence"]!));

        var cancelled = await OkAsync("cancel_batch", new JsonObject { ["batchId"] = batchId, ["reason"] = "operator stop" });
        Assert.Equal("NeedsAttention", (string?)cancelled["previousStatus"]);
        var after = (await _data.Store.GetBatchAsync(id))!;
        Assert.Equal(ChildJobStatus.CancelledConfirmed, after.ChildJobs.Single(j => j.Id == Guid.Parse((string)reprint["newChildJobId"]!)).Status);
        Assert.Contains(after.Events, e => e.EventType == "McpCancel" && e.OperatorReason == "operator stop");
    }

    public void Dispose() => _run.Dispose();
}

/// <summary>
/// MCP settings from the settings page: saving starts the pipe server, the connection test runs a
/// client exchange over it, and the copied client setup leads the stdio bridge to the same pipe.
/// </summary>
public class JobMcpSettingsTests
{
    [Fact]
    public async Task Saved_settings_start_the_pipe_the_test_reaches_and_the_copied_config_points_the_bridge_at()
    {
        using var data = new DataRoot();
        var protocol = McpStdioBridgeTests.ProtocolWithoutServices();
        await using var host = new McpHostService(data.Root, protocol);
        Assert.False((await host.InitializeAsync()).Enabled);
        Assert.False((await host.TestLocalConnectionAsync()).Succeeded);

        await host.ApplySettingsAsync(host.CurrentSettings with { Enabled = true, AllowedDirectories = [data.NewDirectory("maps")] });
        Assert.True((await new McpSettingsStore(data.Root).LoadAsync()).Enabled);
        var test = await host.TestLocalConnectionAsync();
        Assert.True(test.Succeeded, test.ErrorMessage);
        Assert.Equal(McpProtocolServer.PrimaryProtocolVersion, test.ProtocolVersion);

        var config = JsonNode.Parse(McpHostService.BuildClientConfigJson("/opt/ps/PrintSplitter.Mcp.exe", data.Root))!;
        var args = config["mcpServers"]!["printsplitter"]!["args"]!.AsArray().Select(a => (string)a!).ToArray();
        Assert.True(McpStdioBridge.TryParseDataRoot(args, out var root, out _));
        Assert.Equal(host.PipeName, McpPipeName.GetPipeName(root!));

        await host.ApplySettingsAsync(host.CurrentSettings with { Enabled = false });
        Assert.False(host.IsRunning);
        await Assert.ThrowsAsync<InvalidDataException>(() => host.ApplySettingsAsync(host.CurrentSettings with { AllowedDirectories = ["relative"] }));
    }
}
