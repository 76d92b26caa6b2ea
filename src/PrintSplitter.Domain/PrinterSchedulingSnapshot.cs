/*
 * Picks a printer for a print job by estimating each printer's finish time from its queued work
 * plus the new job, divided by the printer metric's scheduling rate. Only printers that are
 * available and listed as candidates for the job are considered. Ties go to the printer id that
 * sorts first ignoring case, so the choice is deterministic.
 */
namespace PrintSplitter.Domain;

public sealed record PrinterSchedulingSnapshot(
    string PrinterId,
    bool IsAvailable,
    long ReservedImpressions,
    long ExternalQueuedImpressions,
    PrinterMetric Metric,
    int ConsecutiveUnavailableObservations = 0,
    DateTimeOffset? UnavailableSinceUtc = null)
{
    /// <summary>
    /// The checked sum throws OverflowException rather than wrapping; for example, 100 reserved, 50
    /// external and 50 added at a rate of 20 give 10.
    /// </summary>
    public double EstimatedFinishMinutes(long addedImpressions) =>
        checked(ReservedImpressions + ExternalQueuedImpressions + addedImpressions) / Metric.SchedulingRate;
}

public sealed record PrinterAssignment(string PrinterId, double EstimatedFinishMinutes);

public sealed class EstimatedFinishTimeScheduler : IPrintScheduler
{
    public PrinterAssignment SelectPrinter(
        PrintChildJob job,
        IReadOnlyList<PrinterSchedulingSnapshot> printers)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(printers);

        // Candidate ids match ignoring case; if no printer qualifies, FirstOrDefault yields null
        // and a localized DomainValidationException is thrown.
        return printers
            .Where(printer => printer.IsAvailable)
            .Where(printer => job.CandidatePrinterIds.Contains(printer.PrinterId, StringComparer.OrdinalIgnoreCase))
            .Select(printer => new PrinterAssignment(
                printer.PrinterId,
                printer.EstimatedFinishMinutes(job.EstimatedImpressions)))
            .OrderBy(item => item.EstimatedFinishMinutes)
            .ThenBy(item => item.PrinterId, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault()
            ?? throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("Domain.Scheduler.NoCompatiblePrinter"));
    }
}
