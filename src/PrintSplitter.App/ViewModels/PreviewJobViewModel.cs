/*
 * Immutable row describing one planned job in the preview.
 */
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.App.ViewModels;

public sealed record PreviewJobViewModel(int Sequence, string FileName, string Pages, string Copies, long Impressions, string CompatiblePrinters, string Signature, string? UnitSummary = null, int PaddingPages = 0, long Sheets = 0L, int SeparatorPages = 0)
{
    /// <summary>
    /// A null unit summary falls back to the whole-document label.
    /// </summary>
    public string UnitSummary { get; init; } = UnitSummary ?? SR.Get("Vm.Rows.WholeDocument");
    public string PlannedPrinter { get; init; } = "";
}
