/*
 * The facade that automation tools call. Read operations return status, printers, document
 * analyses, split previews, batches, templates and attention items. State-changing operations
 * freeze, simulate, print, pause, cancel and reprint batches, and each of them takes a clientName.
 * Simulation and physical printing accept an optional progress reporter, and physical printing
 * returns its own result type instead of the simulation summary.
 */
using System.Text.Json;
using PrintSplitter.Domain;

namespace PrintSplitter.Application.Mcp;

public interface IMcpWorkspaceFacade
{
    Task<McpStatusSummary> GetStatusAsync(CancellationToken ct = default);
    /// <summary>
    /// All three flags default to false, so a caller that passes none gets no virtual or offline
    /// printers and no simulation.
    /// </summary>
    Task<IReadOnlyList<McpPrinterInfo>> ListPrintersAsync(bool includeVirtual = false, bool includeOffline = false, bool useSimulation = false, CancellationToken ct = default);
    Task<IReadOnlyList<McpDocumentAnalysisResult>> AnalyzeDocumentsAsync(IReadOnlyList<string> paths, CancellationToken ct = default);
    Task<McpSplitPreviewResult> PreviewSplitPlanAsync(McpPlanRequest request, CancellationToken ct = default);
    /// <summary>
    /// With no limit given, the listing asks for twenty batches.
    /// </summary>
    Task<IReadOnlyList<McpBatchSummary>> ListBatchesAsync(int limit = 20, CancellationToken ct = default);
    Task<McpBatchDetail> GetBatchStatusAsync(Guid batchId, CancellationToken ct = default);
    Task<IReadOnlyList<McpTemplateInfo>> ListTemplatesAsync(CancellationToken ct = default);
    Task<McpExportResult> ExportBatchReportAsync(Guid batchId, string destinationPath, ExportFormat format, CancellationToken ct = default);
    Task<McpFreezeResult> FreezeBatchAsync(McpFreezeRequest request, string clientName, CancellationToken ct = default);
    Task<McpExecutionSummary> SimulateBatchAsync(Guid batchId, string clientName, IProgress<ExecutionProgress>? progress = null, CancellationToken ct = default);
    Task<McpPhysicalPrintResult> RequestPhysicalPrintAsync(Guid batchId, string clientName, IProgress<ExecutionProgress>? progress = null, CancellationToken ct = default);
    Task<McpBatchControlResult> PauseBatchAsync(Guid batchId, string clientName, string reason, CancellationToken ct = default);
    Task<McpBatchControlResult> CancelBatchAsync(Guid batchId, string clientName, string reason, CancellationToken ct = default);
    /// <summary>
    /// A null batchId is the default, which leaves the listing unscoped to any one batch.
    /// </summary>
    Task<IReadOnlyList<McpAttentionItem>> ListAttentionItemsAsync(Guid? batchId = null, CancellationToken ct = default);
    /// <summary>
    /// A reprint targets one child job within a batch and, like pause and cancel, carries a reason.
    /// </summary>
    Task<McpReprintResult> RequestReprintAsync(Guid batchId, Guid childJobId, string reason, string clientName, CancellationToken ct = default);
}
