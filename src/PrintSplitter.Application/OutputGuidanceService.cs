/*
 * Builds one output-handling hint per child job of a batch, in Sequence order, from the printer's
 * latest stored output observation. Printer capabilities are fetched once per call. Failures of
 * the listed kinds leave the list empty, which puts every job with a receipt into the
 * cannot-verify case. Stored observations load lazily, at most once per printer per call, and are
 * cached by printer id ignoring case.
 */
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Application;

public sealed record OutputHandlingHint(
    Guid ChildJobId,
    string PrinterId,
    bool ConfigurationMatched,
    string Guidance,
    Guid? ObservationId,
    DateTimeOffset CheckedAtUtc);

public sealed class OutputGuidanceService
{
    private IPrintStore _store;
    private IPrinterCapabilityProvider _capabilities;

    public OutputGuidanceService(IPrintStore store, IPrinterCapabilityProvider capabilities)
    {
        _store = store;
        _capabilities = capabilities;
    }

    public async Task<IReadOnlyList<OutputHandlingHint>> ReadAsync(
        BatchSnapshot snapshot,
        CancellationToken ct = default)
    {
        IReadOnlyList<PrinterCapabilityProfile> profiles = Array.Empty<PrinterCapabilityProfile>();
        if (_capabilities is not null)
        {
            // Only IO, access, invalid-operation and System.Printing-namespace exceptions are
            // swallowed; others, including cancellation, propagate.
            try { profiles = await _capabilities.GetPrintersAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                ex is InvalidOperationException || ex.GetType().Namespace == "System.Printing")
            {
            }
        }
        // Two profiles whose ids differ only by case make ToDictionary throw.
        var current = profiles.ToDictionary(p => p.PrinterId, StringComparer.OrdinalIgnoreCase);
        var observations = new Dictionary<string, PrinterOutputProfile?>(StringComparer.OrdinalIgnoreCase);
        var result = new List<OutputHandlingHint>();
        // All hints from one call share this timestamp.
        var now = DateTimeOffset.UtcNow;
        foreach (var job in snapshot.ChildJobs.OrderBy(j => j.Sequence))
        {
            var attempt = snapshot.Attempts.Where(a => a.ChildJobId == job.Id)
                .OrderByDescending(a => a.AttemptNumber).FirstOrDefault();
            // The latest attempt's printer wins over the job's assignment.
            var printerId = attempt?.PrinterId ?? job.AssignedPrinterId;
            // Kept when every check passes but no observation is stored.
            var hint = SR.Get("AppSvc.Guidance.Unconfirmed");
            var matches = false;
            Guid? observationId = null;
            // Checks run in order: no spooler receipt, then printer missing or offline, then
            // capability hash differing from the one frozen with the batch; only after all three
            // pass is an observation consulted.
            if (printerId is null || attempt?.WindowsJobId is null)
            {
                hint = SR.Get("AppSvc.Guidance.NoSystemReceipt");
            }
            else if (!current.TryGetValue(printerId, out var printer) || !printer.IsOnline)
            {
                hint = SR.Get("AppSvc.Guidance.CannotVerifyPrinter");
            }
            else if (!snapshot.Batch.FrozenCapabilityHashes.TryGetValue(printerId, out var frozenHash) ||
                frozenHash != printer.CapabilityHash)
            {
                hint = SR.Get("AppSvc.Guidance.ConfigDiffersFromFrozen");
            }
            else
            {
                // A cached null still returns true here, so a printer with no stored profile is
                // queried only once.
                if (!observations.TryGetValue(printerId, out var observation))
                {
                    observation = await _store.GetLatestOutputProfileAsync(printerId, ct).ConfigureAwait(false);
                    observations.Add(printerId, observation);
                }
                if (observation is not null)
                {
                    // Match and guidance are judged against the current printer and this job's
                    // settings; in every other branch ConfigurationMatched stays false.
                    matches = observation.Matches(printer, job.Settings);
                    observationId = observation.Id;
                    hint = observation.Guidance(printer, job.Settings);
                }
            }
            result.Add(new OutputHandlingHint(job.Id, printerId!, matches, hint, observationId, now));
        }
        return result;
    }
}
