/*
 * Loads one batch snapshot from the store and renders it fully in memory, as indented web-style
 * JSON or as CSV, before touching the disk. The CSV path walks child jobs in sequence order and
 * writes one row per attempt in attempt-number order, or a single row with blank attempt columns;
 * every cell passes through Escape. The text is written to a uniquely named sibling temporary
 * file, which is then moved over the destination rather than written in place.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Infrastructure;

public sealed class HistoryExporter : IHistoryExporter
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly IPrintStore _store;

    public HistoryExporter(IPrintStore store)
    {
        _store = store;
    }

    public async Task ExportAsync(Guid batchId, string destinationPath, ExportFormat format, CancellationToken cancellationToken = default)
    {
        // A missing batch throws here, before any directory or file is created.
        var snapshot = await _store.GetBatchAsync(batchId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException(SR.Get("Infra.Common.BatchNotFound"));
        var contents = format switch
        {
            ExportFormat.Json => JsonSerializer.Serialize(snapshot, JsonOptions),
            ExportFormat.Csv => BuildCsv(snapshot),
            _ => throw new ArgumentOutOfRangeException(nameof(format)),
        };
        var fullPath = Path.GetFullPath(destinationPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // The temporary file sits beside the target, and its random suffix keeps concurrent
        // exports to the same path from sharing one temporary name.
        var temporaryPath = $"{fullPath}.{Guid.NewGuid():N}.tmp";
        // Passing true makes the encoder emit a UTF-8 byte order mark.
        await File.WriteAllTextAsync(temporaryPath, contents, new UTF8Encoding(true), cancellationToken).ConfigureAwait(false);
        // Overwrite is true, so an existing export at the destination is replaced.
        File.Move(temporaryPath, fullPath, true);
    }

    private static string BuildCsv(BatchSnapshot snapshot)
    {
        var builder = new StringBuilder();
        builder.AppendLine("batch_id,batch_name,child_job_id,sequence,source_id,page_start,page_end,copy_start,copy_count,child_status,printer_id,attempt_id,attempt_number,attempt_status,windows_job_id,updated_at_utc,error_code,error_message");
        // Attempts whose ChildJobId matches no child job are grouped but never emitted.
        var attemptsByChild = snapshot.Attempts.GroupBy(item => item.ChildJobId).ToDictionary(group => group.Key, group => group.OrderBy(item => item.AttemptNumber).ToArray());
        foreach (var child in snapshot.ChildJobs.OrderBy(item => item.Sequence))
        {
            if (!attemptsByChild.TryGetValue(child.Id, out var attempts) || attempts.Length == 0)
            {
                AppendRow(builder, snapshot, child, null);
                continue;
            }

            foreach (var attempt in attempts)
            {
                AppendRow(builder, snapshot, child, attempt);
            }
        }

        return builder.ToString();
    }

    private static void AppendRow(StringBuilder builder, BatchSnapshot snapshot, PrintChildJob child, PrintAttempt? attempt)
    {
        // The order here must match the header columns. Without an attempt, the printer cell falls
        // back to the child's assigned printer.
        var fields = new[]
        {
            snapshot.Batch.Id.ToString("D"), snapshot.Batch.Name, child.Id.ToString("D"),
            child.Sequence.ToString(CultureInfo.InvariantCulture), child.SourceId.ToString("D"),
            child.PageStart.ToString(CultureInfo.InvariantCulture), child.PageEnd.ToString(CultureInfo.InvariantCulture),
            child.CopyStart.ToString(CultureInfo.InvariantCulture), child.CopyCount.ToString(CultureInfo.InvariantCulture),
            child.Status.ToString(), attempt?.PrinterId ?? child.AssignedPrinterId ?? string.Empty,
            attempt?.Id.ToString("D") ?? string.Empty, attempt?.AttemptNumber.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            attempt?.Status.ToString() ?? string.Empty, attempt?.WindowsJobId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            attempt?.UpdatedAtUtc.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
            attempt?.ErrorCode ?? string.Empty, attempt?.ErrorMessage ?? string.Empty,
        };
        builder.AppendLine(string.Join(',', fields.Select(Escape)));
    }

    private static string Escape(string value)
    {
        // For example, =SUM(A1) becomes '=SUM(A1). This check runs before quoting, so the
        // apostrophe ends up inside any surrounding quotes.
        if (value.TrimStart().StartsWith('=') || value.TrimStart().StartsWith('+') || value.TrimStart().StartsWith('-') || value.TrimStart().StartsWith('@'))
        {
            value = "'" + value;
        }

        // For example, a"b,c becomes "a""b,c": inner quotes are doubled, and the cell is wrapped
        // in quotes.
        return value.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
    }
}
