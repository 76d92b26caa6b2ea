/*
 * Writes one batch's assembly checklist to a file, as JSON when the path ends in .json in any
 * letter case and as CSV otherwise. The store supplies the batch snapshot, OutputGuidanceService
 * adds printer guidance for each child job, and that guidance is attached to the built manifest so
 * both formats report it.
 */
using PrintSplitter.Application;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace PrintSplitter.Infrastructure;

public sealed class AssemblyManifestExporter(IPrintStore store, IPrinterCapabilityProvider? capabilities = null)
{
    public async Task ExportAsync(Guid batchId, string path, CancellationToken cancellationToken = default)
    {
        // A missing batch throws InvalidDataException with a localized message before any file is
        // written.
        var snapshot = await store.GetBatchAsync(batchId, cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException(PrintSplitter.Domain.Localization.SR.Get("Infra.Common.BatchNotFound"));
        var guidance = await new OutputGuidanceService(store, capabilities).ReadAsync(snapshot, cancellationToken).ConfigureAwait(false);
        var manifest = AssemblyManifestBuilder.Build(snapshot) with { OutputGuidance = guidance };
        // Keyed by child job id so each CSV row can look up its guidance; duplicate child ids make
        // ToDictionary throw.
        var guidanceByChild = guidance.ToDictionary(h => h.ChildJobId);
        if (Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase))
        {
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8, cancellationToken).ConfigureAwait(false);
            return;
        }
        var csv = new StringBuilder();
        csv.AppendLine(PrintSplitter.Domain.Localization.SR.Get("Infra.Manifest.CsvHeader"));
        // The second CSV line holds the manifest instructions as a label and value pair, ahead of
        // the data rows.
        csv.AppendLine(string.Join(',', new[] { PrintSplitter.Domain.Localization.SR.Get("Infra.Manifest.CsvNoteLabel"), manifest.Instructions }.Select(Escape)));
        // Cells follow the localized header's column order; a missing observation id becomes an
        // empty cell, and CheckedAtUtc uses the round-trip "O" format.
        foreach (var r in manifest.Rows) csv.AppendLine(string.Join(',', new[] { r.AssemblyOrder.ToString(), r.SegmentCode, r.FileName, r.LogicalUnit, r.SourcePages, r.Copies, r.BlankPagesPerCopy.ToString(), r.Printer, r.Status, r.Handling, r.IsSelected ? PrintSplitter.Domain.Localization.SR.Get("Infra.Manifest.Selected") : PrintSplitter.Domain.Localization.SR.Get("Infra.Manifest.NotSelected"), manifest.SelectionVersion.ToString(), r.SeparatorPagesPerCopy.ToString(), guidanceByChild[r.ChildJobId].ConfigurationMatched ? PrintSplitter.Domain.Localization.SR.Get("Infra.Common.Yes") : PrintSplitter.Domain.Localization.SR.Get("Infra.Common.No"), guidanceByChild[r.ChildJobId].Guidance, guidanceByChild[r.ChildJobId].ObservationId?.ToString() ?? "", guidanceByChild[r.ChildJobId].CheckedAtUtc.ToString("O") }.Select(Escape)));
        // The UTF-8 byte order mark lets spreadsheet programs detect the encoding.
        await File.WriteAllTextAsync(path, csv.ToString(), new UTF8Encoding(true), cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// A value whose first non-blank character is =, +, - or @ gets a leading apostrophe, so
    /// spreadsheets don't read it as a formula; every cell is then quoted with inner quotes
    /// doubled, so "-5" becomes "'-5" and a"b becomes "a""b".
    /// </summary>
    private static string Escape(string value) => (value.TrimStart().StartsWith('=') || value.TrimStart().StartsWith('+') || value.TrimStart().StartsWith('-') || value.TrimStart().StartsWith('@') ? "'" + value : value) is var v ? "\"" + v.Replace("\"", "\"\"") + "\"" : "";
}
