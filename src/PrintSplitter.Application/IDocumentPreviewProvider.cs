/*
 * A preview port that reads one page of a fixed document, with the page size bounded by a maximum
 * pixel edge. It returns null instead of a page when none is produced.
 */
namespace PrintSplitter.Application;

public interface IDocumentPreviewProvider
{
    Task<DocumentPreviewPage?> ReadPageAsync(
        string fixedDocumentPath,
        int pageNumber,
        int maximumPixelEdge,
        CancellationToken cancellationToken = default);
}
