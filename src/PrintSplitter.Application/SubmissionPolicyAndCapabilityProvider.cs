/*
 * Ports used before printing: a policy check over a whole BatchSnapshot, and a capability
 * provider. The provider lists printers, validates settings for one printer, and builds a
 * validated print ticket as XML for a given number of copies.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public interface IPrintSubmissionPolicy
{
    Task EnsureAllowedAsync(BatchSnapshot batch, CancellationToken cancellationToken = default);
}

public interface IPrinterCapabilityProvider
{
    Task<IReadOnlyList<PrinterCapabilityProfile>> GetPrintersAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Validation returns a CapabilityCheck for one printer and settings pair, while ticket
    /// creation below also takes the copy count.
    /// </summary>
    Task<CapabilityCheck> ValidateAsync(string printerId, PrintSettings settings, CancellationToken cancellationToken = default);

    Task<string> CreateValidatedPrintTicketXmlAsync(
        string printerId,
        PrintSettings settings,
        int copies,
        CancellationToken cancellationToken = default);
}
