using System.Net;
using PrintSplitter.App.Services;

namespace PrintSplitter.Tests.App;

/// <summary>The printer model catalogue update downloads the published index, then the versioned table.</summary>
public sealed class JobPrinterModelUpdateTests
{
    private sealed class PublishedFiles(Func<string, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<string> Asked { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Asked.Add(request.RequestUri!.AbsoluteUri);
            return Task.FromResult(answer(request.RequestUri.Segments[^1]));
        }
    }

    [Fact]
    public async Task The_check_reads_the_index_and_refuses_a_missing_or_oversized_table()
    {
        var files = new PublishedFiles(file => file switch
        {
            "latest.json" => new(HttpStatusCode.OK) { Content = new StringContent($$"""{"schema":1,"version":7,"sha256":"{{new string('a', 64)}}"}""") },
            "catalog-7.json" => new(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[1024 * 1024 + 1]) },
            _ => new(HttpStatusCode.NotFound)
        });
        using var client = new HttpClient(files);

        var index = PrinterModelCatalog.ReadIndex(await PrinterModelCatalog.DownloadAsync(client, "latest.json", default));
        Assert.Equal(7, index.Version);
        Assert.Equal("https://models.example/printer-models/latest.json", Assert.Single(files.Asked));
        await Assert.ThrowsAsync<InvalidDataException>(() => PrinterModelCatalog.DownloadAsync(client, $"catalog-{index.Version}.json", default));
        var missing = await Assert.ThrowsAsync<HttpRequestException>(() => PrinterModelCatalog.DownloadAsync(client, "catalog-8.json", default));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }
}
