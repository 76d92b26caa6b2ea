/*
 * Exports one batch's history to a destination path as JSON or CSV, with Json as member zero and
 * so the default format.
 */
namespace PrintSplitter.Application;

public enum ExportFormat { Json, Csv }

public interface IHistoryExporter
{
    Task ExportAsync(Guid batchId, string destinationPath, ExportFormat format, CancellationToken cancellationToken = default);
}
