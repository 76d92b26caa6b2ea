/*
 * Serves a fixed list of printer capability profiles from memory and checks requested settings
 * against them without touching any real printer. By default it exposes two profiles, SIM-A and
 * SIM-B. Validation finds the profile by id and delegates to its Check. Ticket creation runs that
 * validation first and only then emits a minimal marker ticket.
 */
using System.Security;
using PrintSplitter.Application;
using PrintSplitter.Domain;

namespace PrintSplitter.WindowsPrinting;

/// <summary>无真实打印机时的离线模拟，演示与开发用。</summary>
public sealed class SimulatedPrinterCapabilityProvider : IPrinterCapabilityProvider
{
    private readonly IReadOnlyList<PrinterCapabilityProfile> _profiles;

    public SimulatedPrinterCapabilityProvider(IReadOnlyList<PrinterCapabilityProfile>? profiles = null)
    {
        // Display names come from localized resources; a caller-supplied list replaces both
        // defaults entirely.
        _profiles = profiles ?? [
            Create("SIM-A", PrintSplitter.Domain.Localization.SR.Get("WinPrint.Sim.PrinterA")),
            Create("SIM-B", PrintSplitter.Domain.Localization.SR.Get("WinPrint.Sim.PrinterB"))];
    }

    public Task<IReadOnlyList<PrinterCapabilityProfile>> GetPrintersAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(_profiles);

    public Task<CapabilityCheck> ValidateAsync(string printerId, PrintSettings settings, CancellationToken cancellationToken = default)
        => Task.FromResult(_profiles.SingleOrDefault(item => string.Equals(item.PrinterId, printerId, StringComparison.OrdinalIgnoreCase))?.Check(settings)
            ?? new CapabilityCheck(false, [PrintSplitter.Domain.Localization.SR.Get("WinPrint.Sim.PrinterNotFound")]));

    public async Task<string> CreateValidatedPrintTicketXmlAsync(
        string printerId, PrintSettings settings, int copies, CancellationToken cancellationToken = default)
    {
        var check = await ValidateAsync(printerId, settings, cancellationToken).ConfigureAwait(false);
        // Failure messages are joined with a full-width semicolon into one exception text.
        if (!check.IsCompatible) throw new DomainValidationException(string.Join("；", check.Failures));
        // Only the printer id is escaped, because copies is an integer; the requested settings
        // never appear in the ticket.
        return $"<PrintTicket simulation=\"true\" printer=\"{SecurityElement.Escape(printerId)}\" copies=\"{copies}\" />";
    }

    /// <summary>
    /// Every simulated printer is monochrome, can collate, supports all three duplex modes and both
    /// orientations, and offers no finishing.
    /// </summary>
    private static PrinterCapabilityProfile Create(string id, string name) => new(
        id,
        name,
        "PrintSplitter Simulator",
        "SIM:",
        $"{id}-cap-v1",
        IsVirtual: false,
        IsOnline: true,
        PaperSizes: new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "A3", "A4", "A5", "Letter", "Legal" },
        Orientations: new HashSet<PageOrientation> { PageOrientation.Portrait, PageOrientation.Landscape },
        DuplexModes: new HashSet<DuplexMode> { DuplexMode.OneSided, DuplexMode.TwoSidedLongEdge, DuplexMode.TwoSidedShortEdge },
        SupportsColor: false,
        SupportsCollation: true,
        PaperSources: new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Auto", "Tray1" },
        MediaTypes: new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Plain" },
        FinishingModes: new HashSet<FinishingMode> { FinishingMode.None },
        DriverVersion: "simulation-v1",
        DefaultTicketHash: "simulation-default-v1");
}
