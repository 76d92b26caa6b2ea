/*
 * Row for one past batch in the history list.
 */
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.App.ViewModels;

public sealed record HistoryBatchViewModel(PrintBatch Batch)
{
    public Guid Id => Batch.Id;
    public string Name => Batch.Name;
    /// <summary>
    /// Stored UTC time is converted to local time before formatting.
    /// </summary>
    public string Created => Batch.CreatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    public string Status => StatusLabels.Batch(Batch.Status);
    public int TotalPages => Batch.TotalPages;
    public int TotalCopies => Batch.TotalCopies;
    /// <summary>
    /// Printer IDs are joined with the ideographic comma.
    /// </summary>
    public string Printers => string.Join("、", Batch.PrinterPool);
}
