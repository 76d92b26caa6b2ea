/*
 * Freezes a print batch by validating the command and rechecking reviewed printers. For each
 * source it archives the file, verifies its hash, analyzes it and rejects protected or mismatched
 * documents. All sources are then planned in one call, and the jobs, sources and batch header are
 * saved as one aggregate. Any failed check throws DomainValidationException before anything is
 * saved.
 */
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
namespace PrintSplitter.Application;

public sealed class BatchFreezeService
{
    private ISourceArchive _archive; private IDocumentAnalyzer _analyzer; private IPrinterCapabilityProvider _capabilityProvider; private ISplitPlanner _splitPlanner; private IPrintStore _store;
    private readonly TimeProvider _timeProvider;
    public BatchFreezeService(ISourceArchive archive, IDocumentAnalyzer analyzer,IPrinterCapabilityProvider capabilityProvider,ISplitPlanner splitPlanner,IPrintStore store,TimeProvider? timeProvider=null){_archive=archive;_analyzer=analyzer;_capabilityProvider=capabilityProvider;_splitPlanner=splitPlanner;_store=store;_timeProvider=timeProvider??TimeProvider.System;}

    public async Task<FrozenBatchAggregate> FreezeAsync(FreezeBatchCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        if (string.IsNullOrWhiteSpace(command.Name)) throw new DomainValidationException(SR.Get("AppSvc.Freeze.BatchNameRequired"));
        if (command.Sources.Count == 0) throw new DomainValidationException(SR.Get("AppSvc.Freeze.AtLeastOneFile"));
        command.Policy.Validate();
        IReadOnlyList<PrinterCapabilityProfile> availablePrinters = await _capabilityProvider.GetPrintersAsync(cancellationToken).ConfigureAwait(false);
        // Every reviewed printer id must match an available printer ignoring case, be online and
        // still report the same capability hash. A null map skips this check, and an empty map
        // passes.
        if (command.ReviewedPrinterHashes is { } reviewed && reviewed.Any(item => !availablePrinters.Any(printer => StringComparer.OrdinalIgnoreCase.Equals(printer.PrinterId,item.Key)&&printer.IsOnline&&printer.CapabilityHash==item.Value)))
            throw new DomainValidationException(SR.Get("AppSvc.Freeze.CapabilitiesChanged"));
        Guid batchId=Guid.NewGuid(); List<PrintSource> sources=new(command.Sources.Count); List<SourcePlanInput> planInputs=new(command.Sources.Count);
        foreach(DraftSourceRequest request in command.Sources)
        {
            // Copies are checked before archiving, so an invalid request stops the loop before its
            // file is stored.
            if(request.Copies<=0)throw new DomainValidationException(SR.Get("Domain.SplitPlanner.CopiesPositive")); Guid sourceId=Guid.NewGuid();
            ArchivedSource archived=await _archive.ArchiveAsync(batchId,sourceId,request.Path,cancellationToken).ConfigureAwait(false);
            // A blank expected hash skips the comparison. Otherwise the archived file must hash to
            // the expected value, compared case-insensitively.
            if(!string.IsNullOrWhiteSpace(request.ExpectedSha256)&&!string.Equals(request.ExpectedSha256,archived.Sha256,StringComparison.OrdinalIgnoreCase))
                throw new DomainValidationException(SR.Format("AppSvc.Freeze.FileChangedAfterPreview",archived.FileName));
            // The analysis reads the archive path, so page count and protection describe the
            // archived file whose hash was just checked.
            DocumentAnalysis analysis=await _analyzer.AnalyzeAsync(archived.ArchivePath,cancellationToken).ConfigureAwait(false);
            if(analysis.IsProtected) throw new DomainValidationException(SR.Format("AppSvc.Freeze.PasswordProtected",archived.FileName));
            SourceOriginEvidence? origin=request.Origin is null?null:await _archive.ArchiveOriginAsync(batchId,request.Origin,cancellationToken).ConfigureAwait(false);
            // When origin evidence exists, its page list must have exactly as many entries as the
            // analysis found pages.
            if(origin is not null&&origin.Pages.Count!=analysis.PageCount) throw new DomainValidationException(SR.Get("AppSvc.Freeze.PageManifestMismatch"));
            // The origin's path, when present, replaces the archived original path, and the
            // display name falls back to the archived file name.
            sources.Add(new PrintSource(sourceId,batchId,origin?.OriginalPath??archived.OriginalPath,archived.ArchivePath,request.DisplayName??archived.FileName,analysis.Format,analysis.PageCount,archived.Sha256,analysis.IsProtected,origin));
            planInputs.Add(new SourcePlanInput(sourceId,analysis.PageCount,request.Copies,request.Settings,request.ForceWholeDocument,request.Grouping));
        }
        IReadOnlyList<PrintChildJob> jobs=_splitPlanner.Plan(new SplitPlanRequest(batchId,planInputs,command.SelectedPrinterIds,availablePrinters,command.Policy));
        DateTimeOffset now=_timeProvider.GetUtcNow();
        // Printer ids are deduplicated and sorted ignoring case. The impression total throws
        // OverflowException instead of wrapping if it exceeds int. Capability hashes are kept only
        // for selected printers, and two available printers with the same id ignoring case make
        // ToDictionary throw.
        PrintBatch batch=new(batchId,command.Name.Trim(),BatchStatus.Frozen,now,now,command.SelectedPrinterIds.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray(),
            checked((int)jobs.Sum(j=>j.EstimatedImpressions)),planInputs.Sum(item=>item.Copies),availablePrinters.Where(item=>command.SelectedPrinterIds.Contains(item.PrinterId,StringComparer.OrdinalIgnoreCase))
                .ToDictionary(item=>item.PrinterId,item=>item.CapabilityHash,StringComparer.OrdinalIgnoreCase));
        FrozenBatchAggregate aggregate=new(batch,sources,jobs){ArrayReview=command.ArrayReview};
        // The aggregate is returned only after the save completes, and a save failure propagates
        // to the caller.
        await _store.SaveFrozenBatchAsync(aggregate,cancellationToken).ConfigureAwait(false); return aggregate;
    }
}
