/*
 * Builds a one-copy calibration batch for a single printer queue. CreateAsync refuses finishing,
 * resolves the queue's profile and output fingerprint, and confirms the settings are compatible.
 * It then generates the calibration document and freezes it as a batch. Last, it looks the queue
 * up again and stores the calibration preparation under the new batch id.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public sealed record DraftSourceRequest(
    string Path,
    int Copies,
    PrintSettings Settings,
    bool ForceWholeDocument = false,
    string? ExpectedSha256 = null,
    PrintGrouping? Grouping = null,
    SourceOriginEvidence? Origin = null,
    string? DisplayName = null);

public sealed record CalibrationDocument(string Path, string Sha256);

public sealed class CalibrationBatchService(
    ICalibrationDocumentGenerator generator,
    BatchFreezeService freezer,
    IPrintStore store,
    IPrinterCapabilityProvider capabilities)
{
    public async Task<FrozenBatchAggregate> CreateAsync(
        string workDirectory, string printerId, PrintSettings settings, CancellationToken ct = default)
    {
        if (settings.Finishing != FinishingMode.None)
            throw new DomainValidationException(Domain.Localization.SR.Get("AppSvc.Calibration.NoFinishing"));
        // SingleOrDefault also throws when two profiles share the id, so an ambiguous queue is
        // never chosen.
        var profile = (await capabilities.GetPrintersAsync(ct).ConfigureAwait(false))
            .SingleOrDefault(p => p.PrinterId == printerId)
            ?? throw new DomainValidationException(Domain.Localization.SR.Get("AppSvc.Calibration.SelectAvailableQueue"));
        // The fingerprint uses the profile read before freezing, while the profile stored is the
        // one read afterwards.
        var fingerprint = Domain.PrinterOutputProfile.Fingerprint(profile, settings);
        var compatibility = await capabilities.ValidateAsync(printerId, settings, ct).ConfigureAwait(false);
        if (!compatibility.IsCompatible) throw new DomainValidationException(string.Join("；", compatibility.Failures));
        var calibration = await generator.CreateAsync(workDirectory, settings, ct).ConfigureAwait(false);
        // The generated document becomes the only source: one copy, printed whole, with its
        // expected hash passed along.
        var aggregate = await freezer.FreezeAsync(new(
            Domain.Localization.SR.Get("AppSvc.Calibration.BatchName"),
            [new(calibration.Path, 1, settings, ForceWholeDocument: true, ExpectedSha256: calibration.Sha256)],
            [printerId], new SplitPolicy(25, 150, false), null, null), ct).ConfigureAwait(false);
        // Reading the queue again after the freeze refuses to prepare calibration if the queue has
        // gone in the meantime.
        var current = (await capabilities.GetPrintersAsync(ct).ConfigureAwait(false))
            .SingleOrDefault(p => p.PrinterId == printerId)
            ?? throw new DomainValidationException(Domain.Localization.SR.Get("AppSvc.Calibration.QueueChanged"));
        await store.PrepareOutputCalibrationAsync(aggregate.Batch.Id, current, fingerprint, ct).ConfigureAwait(false);
        return aggregate;
    }
}
