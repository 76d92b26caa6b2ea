/*
 * Records where a source document came from, which engine converted it with which options, and
 * where each output page originated.
 */
namespace PrintSplitter.Domain;

public sealed record SourceOriginEvidence(
    string OriginalPath,
    string OriginalSnapshotPath,
    string OriginalSha256,
    string EngineFamily,
    string EngineExecutable,
    string EngineVersion,
    string OptionsJson,
    DateTimeOffset NormalizedAtUtc,
    IReadOnlyList<SourcePageOrigin> Pages,
    bool UserApprovedFitToPaper = false);
