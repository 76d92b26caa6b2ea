/*
 * Immutable record describing one physical print run awaiting operator approval: client, batch,
 * counts, printers, files, reprint flag and reason.
 */
namespace PrintSplitter.Application.Mcp;

public sealed record McpPhysicalApprovalRequest(
    string ClientName,
    Guid BatchId,
    string BatchName,
    int SourceCount,
    int TotalCopies,
    int TotalImpressions,
    IReadOnlyList<string> TargetPrinters,
    IReadOnlyList<string> FileNames,
    bool IsReprint = false,
    string Reason = "");
