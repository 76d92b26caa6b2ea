using System.Text.Json;
using PrintSplitter.App.ViewModels;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Infrastructure;
using PrintSplitter.Tests.WindowsPrinting;

namespace PrintSplitter.Tests.Infrastructure;

public class JobHistoryTests
{
    [Fact]
    public async Task Printed_batches_are_listed_newest_first_and_a_chosen_one_is_exported_as_csv_and_json()
    {
        using var run = new SimulatedPrinting(released: true);
        var first = await run.FreezeAsync([3], "SIM-A");
        await run.Execution.StartAsync(new StartBatchCommand(first));
        var second = await run.FreezeAsync([2, 2], "SIM-A", "SIM-B");

        var history = (await run.Data.Store.ListBatchesAsync()).Select(batch => new HistoryBatchViewModel(batch)).ToArray();
        Assert.Equal([second, first], history.Select(row => row.Id));
        Assert.Equal((StatusLabels.Batch(BatchStatus.CompletedReported), "SIM-A", 3), (history[1].Status, history[1].Printers, history[1].TotalPages));
        Assert.Equal("SIM-A、SIM-B", history[0].Printers);

        var csv = Path.Combine(run.Data.Root, "export", "first.csv");
        var json = Path.Combine(run.Data.Root, "export", "first.json");
        await new HistoryExporter(run.Data.Store).ExportAsync(history[1].Id, csv, ExportFormat.Csv);
        await new HistoryExporter(run.Data.Store).ExportAsync(history[1].Id, json, ExportFormat.Json);
        var attempt = Assert.Single((await run.Data.Store.GetBatchAsync(first)).Attempts);
        var row = Assert.Single(File.ReadAllLines(csv)[1..]);
        Assert.Contains($",CompletedReported,SIM-A,{attempt.Id:D},1,CompletedReported,{attempt.WindowsJobId},", row);
        Assert.Equal(1, JsonDocument.Parse(File.ReadAllText(json)).RootElement.GetProperty("childJobs").GetArrayLength());
    }
}
