/*
 * Plain records for a replacement link, a versioned selection of child jobs, and a coverage check
 * result.
 */
namespace PrintSplitter.Application;

public sealed record ReplacementLink(Guid OriginalChildJobId, Guid ReplacementChildJobId);

public sealed record AssemblySelection(int Version, IReadOnlyList<Guid> ChildJobIds);

public sealed record AssemblyCoverage(
    bool IsExact, string? Error, IReadOnlySet<Guid> SelectedIds, int Version);
