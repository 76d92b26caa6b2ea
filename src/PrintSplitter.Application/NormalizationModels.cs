/*
 * Immutable records carry one conversion: the request bundles the source path, work directory,
 * engine and options, provenance keeps the source snapshot, hash, engine details and options used,
 * and each part lists its pages with sizes and sheet origins.
 */
namespace PrintSplitter.Application;

/// <summary>
/// Record equality compares SelectedWorksheets by reference, so two options with equal names in
/// different list instances are unequal.
/// </summary>
public sealed record NormalizeOptions(
    IReadOnlyList<string>? SelectedWorksheets = null,
    bool AllVisibleWorksheets = true,
    bool IncludeHiddenSlides = false,
    bool PreservePageSetup = true,
    bool IncludeHiddenWorksheets = false,
    bool SeparateWorksheets = false);

public sealed record NormalizeRequest(
    Guid RequestId,
    string OriginalPath,
    string ManagedWorkDirectory,
    OfficeEngineDescriptor Engine,
    NormalizeOptions Options);

public sealed record SourceProvenance(
    string OriginalPath,
    string OriginalSnapshotPath,
    string OriginalSha256,
    string EngineExecutable,
    string EngineVersion,
    OfficeEngineFamily EngineFamily,
    NormalizeOptions Options,
    DateTimeOffset NormalizedAtUtc);

public sealed record PageDescriptor(
    int OutputPage,
    string Worksheet,
    int? WorksheetPage,
    double WidthDip,
    double HeightDip);

/// <summary>
/// Pages uses the same reference equality.
/// </summary>
public sealed record NormalizedPart(
    string Name,
    string FixedDocumentPath,
    string Sha256,
    long Length,
    IReadOnlyList<PageDescriptor> Pages);
