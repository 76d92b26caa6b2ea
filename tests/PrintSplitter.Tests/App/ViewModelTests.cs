using System.Text.Json.Nodes;
using PrintSplitter.App.Services;
using PrintSplitter.App.ViewModels;
using PrintSplitter.Application;
using PrintSplitter.Application.Mcp;
using PrintSplitter.Domain;
using PrintSplitter.Infrastructure;
using PrintSplitter.Rendering;
using PrintSplitter.WindowsPrinting;

namespace PrintSplitter.Tests.App;

public sealed class PoolCapabilityAdvisorTests
{
    private static PrinterCapabilityProfile Printer(string id, bool duplex, bool color, params string[] papers) => new(
        id, id, "driver", "port", "hash-" + id, false, true,
        new HashSet<string>(papers, StringComparer.OrdinalIgnoreCase),
        new HashSet<PageOrientation> { PageOrientation.Portrait, PageOrientation.Landscape },
        duplex ? new HashSet<DuplexMode> { DuplexMode.OneSided, DuplexMode.TwoSidedLongEdge } : new HashSet<DuplexMode> { DuplexMode.OneSided },
        color, true, new HashSet<string>(), new HashSet<string>(), new HashSet<FinishingMode> { FinishingMode.None });

    private static readonly PrintSettings TwoSidedColorA3 = new("A3", PageOrientation.Portrait, DuplexMode.TwoSidedLongEdge,
        PrintColorMode.Color, null, null, FinishingMode.None, true);

    [Fact]
    public void A_partly_capable_pool_names_the_failing_printer_and_suggests_settings_every_printer_accepts()
    {
        var assessment = PrinterPoolCapabilityAdvisor.Evaluate(
            [Printer("Office", true, true, "A4", "A3"), Printer("Basement", false, false, "A4")],
            TwoSidedColorA3, ["A4", "A3", "A5"]);

        Assert.Equal(PoolCapabilitySeverity.Warning, assessment.Severity);
        Assert.Equal(1, assessment.CompatibleCount);
        Assert.Equal("Basement", Assert.Single(assessment.IncompatiblePrinters).PrinterName);
        Assert.Equal(new[] { "A4" }, assessment.CommonPaperSizes);
        Assert.False(assessment.AllSupportDuplex);
        var safe = Assert.IsType<PrintSettings>(assessment.SuggestedSafeSettings);
        Assert.Equal(("A4", DuplexMode.OneSided, PrintColorMode.Monochrome), (safe.PaperSize, safe.Duplex, safe.Color));
    }

    [Fact]
    public void Severity_follows_how_many_selected_printers_fit()
    {
        var none = PrinterPoolCapabilityAdvisor.Evaluate([], TwoSidedColorA3, ["A4"]);
        var all = PrinterPoolCapabilityAdvisor.Evaluate([Printer("Office", true, true, "A3")], TwoSidedColorA3, ["A3"]);
        var noneFit = PrinterPoolCapabilityAdvisor.Evaluate([Printer("Basement", false, false, "A4")], TwoSidedColorA3, ["A4"]);

        Assert.Equal(PoolCapabilitySeverity.None, none.Severity);
        Assert.False(none.AllSupportColor);
        Assert.Equal(PoolCapabilitySeverity.Ok, all.Severity);
        Assert.Null(all.SuggestedSafeSettings);
        Assert.Equal(PoolCapabilitySeverity.Critical, noneFit.Severity);
    }

    [Fact]
    public void No_suggestion_when_the_printers_share_no_paper()
    {
        var assessment = PrinterPoolCapabilityAdvisor.Evaluate(
            [Printer("Office", true, true, "A3"), Printer("Basement", true, true, "Letter")],
            TwoSidedColorA3, ["A4", "A3", "Letter"]);

        Assert.Equal(PoolCapabilitySeverity.Warning, assessment.Severity);
        Assert.Empty(assessment.CommonPaperSizes);
        Assert.Null(assessment.SuggestedSafeSettings);
    }
}

/// <summary>
/// The protocol server over the real workspace facade, joined with the parts MainViewModel.Mcp
/// hands it; only the approval prompt, licence status and template list, which the view model
/// answers from its window, are the test's own.
/// </summary>
public sealed class McpProtocolServerTests : IDisposable
{
    private readonly AppPaths _paths = AppPaths.FromRoot(Path.Combine(Path.GetTempPath(), "ps-app-" + Guid.NewGuid().ToString("N")));

    private sealed class RefusingApproval : IMcpApprovalPrompt
    {
        public Task<McpApprovalOutcome> RequestPhysicalPrintApprovalAsync(McpPhysicalApprovalRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult(McpApprovalOutcome.DeclinedByUser);
    }

    private sealed class NotActivated : IMcpLicenseStatusProvider
    {
        public Task<(string State, string DisplayText, DateTimeOffset? LeaseExpiresAt)> GetStatusAsync(CancellationToken cancellationToken = default)
            => Task.FromResult<(string, string, DateTimeOffset?)>(("NotActivated", "", null));
    }

    private sealed class NoTemplates : IMcpTemplateReader
    {
        public Task<IReadOnlyList<McpTemplateInfo>> ListTemplatesAsync(CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<McpTemplateInfo>>([]);
    }

    private async Task<McpProtocolServer> ServerAsync(bool simulationOnly)
    {
        _paths.EnsureDirectories();
        var store = new SqlitePrintStore(_paths.DatabasePath);
        await store.InitializeAsync();
        var gate = new ConsentSessionGate(new ProtectedBetaSubmissionPolicy(new WindowsDeviceIdentityStore(_paths.RootDirectory),
            hash => new WindowsProtectedLicenseStore(_paths.RootDirectory, hash), ApprovedBetaKeys.PublicKeys));
        var facade = new McpWorkspaceFacade(
            () => new McpPolicySnapshot(true, true, 60, [], _paths.RootDirectory, Path.Combine(_paths.RootDirectory, "Exports"), simulationOnly, "1.0.0"),
            store, new SourceArchive(_paths), new WindowsDocumentAnalyzer(), new XpsDocumentRenderer(),
            new WindowsPrinterCapabilityProvider(), new SimulatedPrinterCapabilityProvider(),
            new WindowsPrintGateway(physicalModeEnabled: !simulationOnly), new SimulatedPrintGateway(),
            new DeterministicSplitPlanner(), new EstimatedFinishTimeScheduler(), new HistoryExporter(store), gate,
            new NotActivated(), new RefusingApproval(), new NoTemplates());
        return new McpProtocolServer(facade, "1.0.0");
    }

    private static async Task<JsonObject> CallAsync(McpProtocolServer server, McpSessionContext session, string method, JsonObject? parameters = null)
    {
        var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method, ["params"] = parameters ?? new JsonObject() };
        var reply = await server.ProcessSingleMessageAsync(request.ToJsonString(), session);
        return JsonNode.Parse(reply!)!.AsObject();
    }

    [Fact]
    public async Task A_client_initializes_lists_the_tools_and_lists_the_simulated_printers()
    {
        var server = await ServerAsync(simulationOnly: true);
        var session = new McpSessionContext();

        var init = await CallAsync(server, session, "initialize", new JsonObject
        {
            ["protocolVersion"] = "2025-03-26",
            ["clientInfo"] = new JsonObject { ["name"] = "test-client" }
        });
        var tools = await CallAsync(server, session, "tools/list");
        var call = await CallAsync(server, session, "tools/call", new JsonObject { ["name"] = "list_printers" });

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
    public async Task A_simulation_only_session_refuses_a_physical_print_request()
    {
        var server = await ServerAsync(simulationOnly: true);

        var call = await CallAsync(server, new McpSessionContext(), "tools/call", new JsonObject
        {
            ["name"] = "request_physical_print",
            ["arguments"] = new JsonObject { ["batchId"] = Guid.NewGuid().ToString("D") }
        });

        Assert.True((bool)call["result"]!["isError"]!);
        Assert.Contains("SIMULATION_ONLY_BUILD", (string)call["result"]!["content"]![0]!["text"]!);
    }

    public void Dispose()
    {
        try { Directory.Delete(_paths.RootDirectory, recursive: true); } catch (IOException) { }
    }
}
