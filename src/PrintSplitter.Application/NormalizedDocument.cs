/*
 * Carries a request's provenance and its normalized parts.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public sealed record NormalizedDocument(Guid RequestId, SourceProvenance Provenance, IReadOnlyList<NormalizedPart> Parts);
