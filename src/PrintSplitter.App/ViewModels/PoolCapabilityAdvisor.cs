/*
 * Compares a selected printer pool against the current print settings and returns one summary
 * record. Evaluate runs each profile's Check on the settings, counting passes and collecting
 * failures, then works out shared papers, the duplex and colour flags and a severity. Only when
 * some printer fails does it call TryBuildSafeSettings, which builds a suggestion field by field
 * from what every printer supports.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.App.ViewModels;

/// <summary>Aggregated capability comparison for a selected printer pool.</summary>
public sealed record PoolCapabilityAssessment(
    int TotalSelectedCount,
    int CompatibleCount,
    PoolCapabilitySeverity Severity,
    IReadOnlyList<IncompatiblePrinterDetail> IncompatiblePrinters,
    IReadOnlyList<string> CommonPaperSizes,
    bool AllSupportDuplex,
    bool AllSupportColor,
    PrintSettings? SuggestedSafeSettings);

/// <summary>How much of the selected pool can print the current settings: none selected, all, some, or none of them.</summary>
public enum PoolCapabilitySeverity { None, Ok, Warning, Critical }

/// <summary>A selected printer that fails the current settings, with the reasons its capability check gave.</summary>
public sealed record IncompatiblePrinterDetail(string PrinterName, IReadOnlyList<string> Reasons);

/// <summary>
/// Evaluates capability profiles for currently selected printers and optionally proposes
/// a conservative <see cref="PrintSettings"/> drawn from the intersection of capabilities.
/// </summary>
public static class PrinterPoolCapabilityAdvisor
{
    public static PoolCapabilityAssessment Evaluate(
        IReadOnlyList<PrinterCapabilityProfile> selectedPrinters,
        PrintSettings currentSettings,
        IReadOnlyList<string> knownPaperOptions)
    {
        // An empty selection returns severity None with both flags false, because otherwise 0 == 0
        // would report Ok and All would be vacuously true.
        if (selectedPrinters.Count == 0)
        {
            return new PoolCapabilityAssessment(
                0,
                0,
                PoolCapabilitySeverity.None,
                Array.Empty<IncompatiblePrinterDetail>(),
                Array.Empty<string>(),
                false,
                false,
                null);
        }

        var failures = new List<IncompatiblePrinterDetail>();
        var compatibleCount = 0;
        foreach (var profile in selectedPrinters)
        {
            var check = profile.Check(currentSettings);
            if (check.IsCompatible)
            {
                compatibleCount++;
            }
            else
            {
                failures.Add(new IncompatiblePrinterDetail(profile.DisplayName, check.Failures));
            }
        }

        // A paper is kept only if every printer lists it, ignoring case. The result follows
        // knownPaperOptions order, and a paper outside that list never appears.
        var papersIntersection = knownPaperOptions
            .Where(paper => selectedPrinters.All(p => p.PaperSizes.Contains(paper, StringComparer.OrdinalIgnoreCase)))
            .ToArray();

        // Each printer needs only one of the two edges, so a long-edge-only printer and a
        // short-edge-only printer together still report true.
        var duplexOk = selectedPrinters.All(p =>
            p.DuplexModes.Contains(DuplexMode.TwoSidedLongEdge) || p.DuplexModes.Contains(DuplexMode.TwoSidedShortEdge));

        var colourOk = selectedPrinters.All(p => p.SupportsColor);

        // Example: 2 of 3 compatible gives Warning, 0 of 3 gives Critical.
        var severity = compatibleCount == selectedPrinters.Count
            ? PoolCapabilitySeverity.Ok
            : compatibleCount > 0
                ? PoolCapabilitySeverity.Warning
                : PoolCapabilitySeverity.Critical;

        PrintSettings? suggestion = null;
        // An Ok assessment always carries a null suggestion.
        if (severity != PoolCapabilitySeverity.Ok)
        {
            suggestion = TryBuildSafeSettings(selectedPrinters, currentSettings, papersIntersection);
        }

        return new PoolCapabilityAssessment(
            selectedPrinters.Count,
            compatibleCount,
            severity,
            failures,
            papersIntersection,
            duplexOk,
            colourOk,
            suggestion);
    }

    private static PrintSettings? TryBuildSafeSettings(
        IReadOnlyList<PrinterCapabilityProfile> selectedPrinters,
        PrintSettings current,
        IReadOnlyList<string> commonPapers)
    {
        // Uses the first common paper when the current one isn't shared. With no common paper
        // there is nothing to suggest.
        var paper = commonPapers.Contains(current.PaperSize, StringComparer.OrdinalIgnoreCase)
            ? current.PaperSize
            : commonPapers.FirstOrDefault();

        if (string.IsNullOrEmpty(paper))
        {
            return null;
        }

        // Tries the current orientation, then Portrait, then Landscape, and keeps the first one
        // every printer lists.
        var orientation = selectedPrinters.All(p => p.Orientations.Contains(current.Orientation))
            ? current.Orientation
            : selectedPrinters.All(p => p.Orientations.Contains(PageOrientation.Portrait)) ? PageOrientation.Portrait
            : selectedPrinters.All(p => p.Orientations.Contains(PageOrientation.Landscape)) ? PageOrientation.Landscape
            : (PageOrientation?)null;

        if (orientation is null)
        {
            return null;
        }

        var duplex = selectedPrinters.All(p => p.DuplexModes.Contains(current.Duplex))
            ? current.Duplex
            : selectedPrinters.All(p => p.DuplexModes.Contains(DuplexMode.OneSided))
                ? DuplexMode.OneSided
                : (DuplexMode?)null;

        if (duplex is null)
        {
            return null;
        }

        // Only a colour request changes: it drops to Monochrome when any printer lacks colour.
        var color = current.Color != PrintColorMode.Color || selectedPrinters.All(p => p.SupportsColor)
            ? current.Color
            : PrintColorMode.Monochrome;

        // Collation is never turned on, only kept when it is requested and every printer supports
        // it.
        var collate = current.Collate && selectedPrinters.All(p => p.SupportsCollation);

        // A blank source is kept. A named source that any printer lacks becomes null instead of
        // blocking the suggestion. Media type follows the same rule.
        string? paperSource = string.IsNullOrWhiteSpace(current.PaperSource)
                              || selectedPrinters.All(p => p.PaperSources.Contains(current.PaperSource!, StringComparer.OrdinalIgnoreCase))
            ? current.PaperSource
            : null;

        string? mediaType = string.IsNullOrWhiteSpace(current.MediaType)
                            || selectedPrinters.All(p => p.MediaTypes.Contains(current.MediaType!, StringComparer.OrdinalIgnoreCase))
            ? current.MediaType
            : null;

        var finishing = selectedPrinters.All(p => p.FinishingModes.Contains(current.Finishing))
            ? current.Finishing
            : selectedPrinters.All(p => p.FinishingModes.Contains(FinishingMode.None))
                ? FinishingMode.None
                : (FinishingMode?)null;

        if (finishing is null)
        {
            return null;
        }

        var candidate = new PrintSettings(
            paper,
            orientation.Value,
            duplex.Value,
            color,
            paperSource,
            mediaType,
            finishing.Value,
            collate);

        // The candidate is returned only if every profile's Check accepts it, so a suggestion is
        // never one that a selected printer rejects.
        var fitsAll = selectedPrinters.All(p => p.Check(candidate).IsCompatible);
        return fitsAll ? candidate : null;
    }
}
