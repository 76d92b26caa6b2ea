/*
 * Immutable result records report template settings, exported files and run outcomes, each
 * identified by a Guid and typed with domain enums.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application.Mcp;

/// <summary>
/// PaperSource and MediaType default to null, so callers may omit them.
/// </summary>
public sealed record McpTemplateInfo(
    Guid Id,
    string Name,
    int Copies,
    string PaperSize,
    PageOrientation Orientation,
    DuplexMode Duplex,
    PrintColorMode ColorMode,
    FinishingMode Finishing,
    bool Collate,
    string? PaperSource = null,
    string? MediaType = null);

public sealed record McpExportResult(Guid BatchId, string DestinationPath, ExportFormat Format, long FileSizeBytes);

public sealed record McpExecutionSummary(
    Guid BatchId,
    BatchStatus Status,
    bool IsSimulation,
    int CompletedJobs,
    int AttentionJobs,
    int CancelledJobs,
    long TotalImpressions);

/// <summary>
/// Holds the same counts as McpExecutionSummary, but carries ApprovalOutcome instead of
/// IsSimulation.
/// </summary>
public sealed record McpPhysicalPrintResult(
    Guid BatchId,
    BatchStatus Status,
    McpApprovalOutcome ApprovalOutcome,
    int CompletedJobs,
    int AttentionJobs,
    int CancelledJobs,
    long TotalImpressions);
