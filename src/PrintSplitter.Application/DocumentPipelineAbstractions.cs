/*
 * Three document pipeline ports: analyze a file by path, normalize it from a NormalizeRequest, and
 * render it from a RenderRequest, each returning its own result type.
 */
namespace PrintSplitter.Application;

public interface IDocumentAnalyzer
{
    Task<DocumentAnalysis> AnalyzeAsync(string path, CancellationToken cancellationToken = default);
}

public interface IDocumentNormalizer
{
    Task<NormalizedDocument> NormalizeAsync(NormalizeRequest request, CancellationToken cancellationToken = default);
}

public interface IDocumentRenderer
{
    Task<RenderedDocument> RenderAsync(RenderRequest request, CancellationToken cancellationToken = default);
}
