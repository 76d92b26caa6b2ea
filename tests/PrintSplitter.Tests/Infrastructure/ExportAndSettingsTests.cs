using System.Text.Json;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Infrastructure;
using PrintSplitter.Infrastructure.Mcp;

namespace PrintSplitter.Tests.Infrastructure;

public class HistoryExporterTests
{
    [Fact]
    public async Task Batch_history_is_exported_as_csv_rows_per_attempt_and_as_json()
    {
        using var data = new DataRoot();
        var saved = await data.SaveBatchAsync();
        var job = saved.ChildJobs[0];
        var attempt = DataRoot.Attempt(job, AttemptStatus.Submitted) with { ErrorMessage = "=cmd,\"x\"" };
        await data.Store.AddAttemptAsync(attempt, DataRoot.Event(job, "Submitted", attempt.Id));
        var exporter = new HistoryExporter(data.Store);
        var csv = Path.Combine(data.Root, "out", "h.csv");
        var json = Path.Combine(data.Root, "out", "h.json");

        await exporter.ExportAsync(saved.Batch.Id, csv, ExportFormat.Csv);
        await exporter.ExportAsync(saved.Batch.Id, json, ExportFormat.Json);
        var lines = File.ReadAllLines(csv);
        Assert.Equal(3, lines.Length);
        Assert.Equal([0xEF, 0xBB, 0xBF], File.ReadAllBytes(csv)[..3]);
        Assert.StartsWith("batch_id,batch_name,child_job_id", lines[0]);
        Assert.EndsWith($",{attempt.Id:D},1,Submitted,42,{attempt.UpdatedAtUtc:O},,\"'=cmd,\"\"x\"\"\"", lines[1]);
        Assert.EndsWith(",Pending,SIM-A,,,,,,,", lines[2]);
        using var document = JsonDocument.Parse(File.ReadAllText(json));
        Assert.Equal(2, document.RootElement.GetProperty("childJobs").GetArrayLength());
        await Assert.ThrowsAsync<InvalidOperationException>(() => exporter.ExportAsync(Guid.NewGuid(), csv, ExportFormat.Csv));
    }
}

public class McpSettingsTests
{
    [Fact]
    public async Task Settings_default_when_absent_round_trip_and_refuse_out_of_range_values()
    {
        using var data = new DataRoot();
        var store = new McpSettingsStore(data.Root);
        Assert.Equal((false, 60), ((await store.LoadAsync()).Enabled, (await store.LoadAsync()).ApprovalTimeoutSeconds));

        var directory = Path.Combine(data.Root, "maps");
        await store.SaveAsync(McpSettings.Default with { Enabled = true, ApprovalTimeoutSeconds = 300, AllowedDirectories = [directory] });
        var loaded = await store.LoadAsync();
        Assert.Equal((true, 300, directory), (loaded.Enabled, loaded.ApprovalTimeoutSeconds, loaded.AllowedDirectories.Single()));

        await Assert.ThrowsAsync<InvalidDataException>(() => store.SaveAsync(McpSettings.Default with { ApprovalTimeoutSeconds = 9 }));
        await Assert.ThrowsAsync<InvalidDataException>(() => store.SaveAsync(McpSettings.Default with { AllowedDirectories = ["relative"] }));
        File.WriteAllText(store.SettingsPath, "{\"SchemaVersion\":2}");
        await Assert.ThrowsAsync<InvalidDataException>(() => store.LoadAsync());
    }

    [Fact]
    public void Pipe_name_is_stable_for_one_root_and_differs_between_roots()
    {
        var root = Path.Combine(Path.GetTempPath(), "ps-root");
        var name = McpPipeName.GetPipeName(root);
        Assert.Matches("^PrintSplitter\\.Mcp\\.v1\\.[0-9a-f]{16}$", name);
        Assert.Equal(name, McpPipeName.GetPipeName(root + Path.DirectorySeparatorChar));
        Assert.Equal(name, McpPipeName.GetPipeName(root.ToUpperInvariant()));
        Assert.NotEqual(name, McpPipeName.GetPipeName(root + "2"));
    }
}
