using System.Text.Json;
using PrintSplitter.Application;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Rendering;

namespace PrintSplitter.Tests.Rendering;

public class OfficeCleanupPolicyTests
{
    [Fact]
    public void Closes_each_document_and_quits_only_after_proving_the_remaining_set_each_time()
    {
        var log = new List<string>();
        var cleaned = OfficeCleanupPolicy.TryCleanup(true, ["A", "B"],
            remaining => { log.Add("check " + string.Join("", remaining)); return true; },
            document => log.Add("close " + document), () => log.Add("quit"));

        Assert.True(cleaned);
        Assert.Equal(["check AB", "close A", "check B", "close B", "check ", "quit"], log);
    }

    public enum Fault { NotOwned, SecondCheckFails, CloseThrows }

    [Theory]
    [InlineData(Fault.NotOwned, "")]
    [InlineData(Fault.SecondCheckFails, "check AB,close A,check B")]
    [InlineData(Fault.CloseThrows, "check AB,close A")]
    public void Stops_without_quitting_when_ownership_is_not_proven_or_a_close_fails(Fault fault, string expected)
    {
        var log = new List<string>();
        var cleaned = OfficeCleanupPolicy.TryCleanup(fault != Fault.NotOwned, ["A", "B"],
            remaining => { log.Add("check " + string.Join("", remaining)); return !(fault == Fault.SecondCheckFails && remaining.Count == 1); },
            document => { log.Add("close " + document); if (fault == Fault.CloseThrows) throw new InvalidOperationException("busy"); },
            () => log.Add("quit"));

        Assert.False(cleaned);
        Assert.Equal(expected, string.Join(",", log));
    }
}

public class OfficeStorageBudgetTests
{
    [Theory]
    [InlineData(OfficeStorageBudget.MaximumSourceBytes, true)]
    [InlineData(OfficeStorageBudget.MaximumSourceBytes + 1, false)]
    public void Accepts_sources_up_to_one_gibibyte_before_looking_at_the_disk(long bytes, bool accepted)
    {
        var error = Record.Exception(() => OfficeStorageBudget.ValidateSourceBytes(bytes));
        Assert.Equal(accepted, error is null);
        if (!accepted)
        {
            Assert.Equal(SR.Get("Render.Office.SourceEmptyOrOver1GB"), Assert.IsType<InvalidDataException>(error).Message);
            // BeforePreparation refuses the same size without measuring free space.
            Assert.IsType<InvalidDataException>(Record.Exception(() => new OfficeStorageBudget().BeforePreparation("/nonexistent-drive", bytes)));
        }
    }
}

public sealed class OfficeWorkerRequestTests : IDisposable
{
    private readonly string _parent = Directory.CreateTempSubdirectory("worker-").FullName;

    public void Dispose() => Directory.Delete(_parent, true);

    private static OfficeWorkerRequest Request(Guid id, string directory) => new(id, Path.Combine(directory, "source.docx"), new string('A', 64),
        new OfficeEngineDescriptor(OfficeEngineFamily.MicrosoftOffice, OfficeDocumentKind.Docx, "Word.Application", @"C:\Office\WINWORD.EXE", "16.0.1.1", "Amd64"),
        new NormalizeOptions());

    private async Task<(int Exit, OfficeWorkerResult? Result)> RunAsync(Guid folder, string requestJson)
    {
        var directory = Directory.CreateDirectory(Path.Combine(_parent, folder.ToString("N"))).FullName;
        var path = Path.Combine(directory, "request.json");
        await File.WriteAllTextAsync(path, requestJson);
        var exit = await OfficeWorkerHost.RunAsync(path);
        var result = Path.Combine(directory, "result.json");
        return (exit, File.Exists(result) ? JsonSerializer.Deserialize<OfficeWorkerResult>(await File.ReadAllTextAsync(result)) : null);
    }

    [Theory]
    [InlineData(false, "InvalidDataException")]
    [InlineData(true, "JsonException")]
    public async Task A_request_outside_its_own_folder_or_with_unknown_members_fails_before_any_office_work(bool unknownMember, string error)
    {
        var id = Guid.NewGuid();
        var folder = unknownMember ? id : Guid.NewGuid();
        var json = JsonSerializer.Serialize(Request(id, _parent));
        if (unknownMember) json = json.Insert(1, "\"Macro\":true,");

        var (exit, result) = await RunAsync(folder, json);

        Assert.Equal(2, exit);
        Assert.False(result!.Succeeded);
        Assert.StartsWith($"OFFICE_REQUEST_{error}_", result.ErrorCode);
        Assert.Null(result.Parts);
    }

    [Fact]
    public async Task A_request_that_already_has_a_result_is_not_run_again()
    {
        var id = Guid.NewGuid();
        var directory = Directory.CreateDirectory(Path.Combine(_parent, id.ToString("N"))).FullName;
        await File.WriteAllTextAsync(Path.Combine(directory, "result.json"), "earlier");
        await File.WriteAllTextAsync(Path.Combine(directory, "request.json"), JsonSerializer.Serialize(Request(id, directory)));

        Assert.Equal(2, await OfficeWorkerHost.RunAsync(Path.Combine(directory, "request.json")));
        Assert.Equal("earlier", await File.ReadAllTextAsync(Path.Combine(directory, "result.json")));
        Assert.Equal(["request.json", "result.json"], Directory.GetFiles(directory).Select(Path.GetFileName).Order());
    }
}
