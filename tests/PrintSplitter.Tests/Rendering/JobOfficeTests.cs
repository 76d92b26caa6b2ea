using System.Text.Json;
using PrintSplitter.Application;
using PrintSplitter.Rendering;

namespace PrintSplitter.Tests.Rendering;

/// <summary>
/// Office conversion as MainViewModel asks for it: the normalizer snapshots the source into its own
/// run folder under Preparation and writes the request that the --office-worker entry point reads.
/// Office itself is a host program that is not here.
/// </summary>
public sealed class JobOfficeTests : IDisposable
{
    private static readonly OfficeEngineDescriptor Word = new(OfficeEngineFamily.MicrosoftOffice, OfficeDocumentKind.Docx, "Word.Application",
        @"C:\Office\WINWORD.EXE", "16.0.1.1", "Amd64");
    private readonly string _root = Directory.CreateTempSubdirectory("office-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private sealed class Installed : IOfficeEngineCatalog
    {
        public Task<IReadOnlyList<OfficeEngineDescriptor>> GetInstalledAsync(CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<OfficeEngineDescriptor>>([Word]);
    }

    [Fact]
    public async Task The_normalizer_snapshots_the_source_and_writes_a_request_the_office_worker_accepts()
    {
        var source = OfficePackages.Write(Path.Combine(_root, "letter.docx"), "word/document.xml|<document/>");
        var id = Guid.NewGuid();
        var run = Path.Combine(_root, "Preparation", id.ToString("N"));

        // The admission journal that records the run before the worker starts reads the Windows
        // process token, so here the conversion ends there, with the request already written.
        await Assert.ThrowsAsync<DllNotFoundException>(() => new OfficeDocumentNormalizer(new Installed(), new OfficeWorkerProcessRunner("PrintSplitter.App.exe"))
            .NormalizeAsync(new NormalizeRequest(id, source, Path.Combine(_root, "Preparation"), Word, new NormalizeOptions())));
        var exit = await OfficeWorkerHost.RunAsync(Path.Combine(run, "request.json"));

        var result = JsonSerializer.Deserialize<OfficeWorkerResult>(await File.ReadAllBytesAsync(Path.Combine(run, "result.json")))!;
        // The worker read the request strictly and found its run folder and snapshot: without
        // Windows it stops at the process token its evidence names.
        Assert.Equal((2, "OFFICE_REQUEST_DllNotFoundException_80131524"), (exit, result.ErrorCode));
        Assert.Equal(["request.json", "result.json", "source.docx"], Directory.GetFiles(run).Select(Path.GetFileName).Order());
    }
}
