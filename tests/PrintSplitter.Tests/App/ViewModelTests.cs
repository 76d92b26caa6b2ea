using PrintSplitter.App.ViewModels;
using PrintSplitter.Domain;
using PrintSplitter.Tests.Application;

namespace PrintSplitter.Tests.App;

public sealed class PoolCapabilityAdvisorTests
{
    private static PrinterCapabilityProfile Printer(string id, bool duplex, bool color, params string[] papers) =>
        Printers.Profile(id, twoSided: duplex, color: color, papers: papers);

    private static readonly PrintSettings TwoSidedColorA3 = new("A3", PageOrientation.Portrait, DuplexMode.TwoSidedLongEdge,
        PrintColorMode.Color, null, null, FinishingMode.None, true);

    [Fact]
    public void A_partly_capable_pool_names_the_failing_printer_and_suggests_settings_every_printer_accepts()
    {
        var assessment = PrinterPoolCapabilityAdvisor.Evaluate(
            [Printer("Office", true, true, "A4", "A3"), Printer("Basement", false, false, "A4")],
            TwoSidedColorA3, ["A4", "A3", "A5"]);

        Assert.Equal(PoolCapabilitySeverity.Warning, assessment.Severity);
        Assert.Equal(1, assessment.CompatibleCount);
        Assert.Equal("Basement", Assert.Single(assessment.IncompatiblePrinters).PrinterName);
        Assert.Equal(new[] { "A4" }, assessment.CommonPaperSizes);
        Assert.False(assessment.AllSupportDuplex);
        var safe = Assert.IsType<PrintSettings>(assessment.SuggestedSafeSettings);
        Assert.Equal(("A4", DuplexMode.OneSided, PrintColorMode.Monochrome), (safe.PaperSize, safe.Duplex, safe.Color));
    }

    [Fact]
    public void Severity_follows_how_many_selected_printers_fit()
    {
        var none = PrinterPoolCapabilityAdvisor.Evaluate([], TwoSidedColorA3, ["A4"]);
        var all = PrinterPoolCapabilityAdvisor.Evaluate([Printer("Office", true, true, "A3")], TwoSidedColorA3, ["A3"]);
        var noneFit = PrinterPoolCapabilityAdvisor.Evaluate([Printer("Basement", false, false, "A4")], TwoSidedColorA3, ["A4"]);

        Assert.Equal(PoolCapabilitySeverity.None, none.Severity);
        Assert.False(none.AllSupportColor);
        Assert.Equal(PoolCapabilitySeverity.Ok, all.Severity);
        Assert.Null(all.SuggestedSafeSettings);
        Assert.Equal(PoolCapabilitySeverity.Critical, noneFit.Severity);
    }

    [Fact]
    public void No_suggestion_when_the_printers_share_no_paper()
    {
        var assessment = PrinterPoolCapabilityAdvisor.Evaluate(
            [Printer("Office", true, true, "A3"), Printer("Basement", true, true, "Letter")],
            TwoSidedColorA3, ["A4", "A3", "Letter"]);

        Assert.Equal(PoolCapabilitySeverity.Warning, assessment.Severity);
        Assert.Empty(assessment.CommonPaperSizes);
        Assert.Null(assessment.SuggestedSafeSettings);
    }
}
