/*
 * Immutable positional record grouping one conversion's results, with every member set through the
 * constructor.
 */
namespace PrintSplitter.Rendering;

using PrintSplitter.Application;

/// <summary>
/// Record equality compares IntermediateParts using the list's own Equals, not element by element.
/// </summary>
internal sealed record OfficeWorkbookExports(
    int Schema,
    Guid RequestId,
    string RequestSha256,
    OfficeWorkerIdentity Worker,
    OwnedOfficeProcess Native,
    IReadOnlyList<NormalizedPart> IntermediateParts,
    NormalizedPart CombinedPart);
