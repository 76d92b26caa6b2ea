using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Tests.Infrastructure;

namespace PrintSplitter.Tests.Application;

/// <summary>The split plan preview, and the separator page the preview shows for its first part.</summary>
public sealed class JobPreviewTests
{
    private sealed class Analysis(DocumentAnalysis result) : IDocumentAnalyzer
    {
        public Task<DocumentAnalysis> AnalyzeAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult(result);
    }

    private static BatchPreviewService Preview(IDocumentAnalyzer? analyzer = null) =>
        new(analyzer ?? new PdfPages(), Fixtures.Fleet, new DeterministicSplitPlanner());

    [Fact]
    public async Task A_preview_with_separators_gives_each_part_one_separator_naming_its_pages_and_copies()
    {
        using var data = new DataRoot();
        var command = Fixtures.Command(data.NewDirectory("in")) with { Policy = new SplitPolicy(IncludeSeparator: true) };

        var preview = await Preview().PreviewAsync(command);

        Assert.All(preview.ChildJobs, job => Assert.Equal(1, job.SeparatorPageCount));
        var first = preview.ChildJobs.First(job => job.SeparatorPageCount > 0);
        var separator = SeparatorContent.FromJob(first);
        Assert.Equal(($"{first.PageStart}-{first.PageEnd}", $"{first.CopyStart}-{first.CopyStart + first.CopyCount - 1}"), (separator.Pages, separator.Copies));
        Assert.StartsWith($"PS1|{first.BatchId:N}|{first.Id:N}|{first.Sequence}|", separator.OfflinePayload);
    }

    [Fact]
    public async Task Protected_or_empty_documents_and_separators_between_uncollated_copies_stop_the_preview()
    {
        using var data = new DataRoot();
        var command = Fixtures.Command(data.NewDirectory("in"));
        await Assert.ThrowsAsync<DomainValidationException>(() => Preview(new Analysis(new(DocumentFormat.Pdf, 3, true))).PreviewAsync(command));
        await Assert.ThrowsAsync<DomainValidationException>(() => Preview(new Analysis(new(DocumentFormat.Pdf, 0, false))).PreviewAsync(command));

        var uncollated = command with { Sources = [command.Sources[0] with { Settings = PrintSettings.DefaultA4 with { Collate = false } }] };
        await Preview().PreviewAsync(uncollated);
        await Assert.ThrowsAsync<DomainValidationException>(() => Preview().PreviewAsync(uncollated with { Policy = new SplitPolicy(IncludeSeparator: true) }));
    }
}
