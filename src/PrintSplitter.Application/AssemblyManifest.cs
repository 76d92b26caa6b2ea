/*
 * Describes an assembly manifest: batch-level flags and instructions, plus one row per segment
 * giving its order, source pages, copies, blank and separator pages, printer and handling.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public sealed record AssemblyManifestRow(
    int AssemblyOrder, string SegmentCode, Guid ChildJobId, string FileName, string LogicalUnit,
    string SourcePages, string Copies, int BlankPagesPerCopy, string Printer, string Status,
    string Handling, bool RequiresAction = true, bool IsSelected = true,
    int SeparatorPagesPerCopy = 0);

public sealed record AssemblyManifest(
    Guid BatchId, string BatchName, bool NeedsPhysicalVerification, bool HasUnresolvedSegments,
    string Instructions, IReadOnlyList<AssemblyManifestRow> Rows, int SelectionVersion = 0,
    IReadOnlyList<OutputHandlingHint>? OutputGuidance = null);
