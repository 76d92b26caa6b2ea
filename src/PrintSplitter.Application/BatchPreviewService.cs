/*
 * Builds a batch preview from a freeze command, validating it before any file I/O. It first
 * resolves the selected printers from the capability provider, then analyzes and SHA-256 hashes
 * each source file one at a time. After all sources are collected it calls the split planner once
 * to produce the child jobs. One preview id links the plan request and the returned preview.
 */
using System.Linq;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Application;

/// <summary>What the freeze-state stops on: document analysis joined with the fleet snapshot and
/// the split math. No rendering.</summary>
public sealed record BatchPreview(
    Guid PreviewId,
    IReadOnlyList<PreviewSource> Sources,
    IReadOnlyList<PrintChildJob> ChildJobs,
    IReadOnlyList<PrinterCapabilityProfile> SelectedPrinters,
    int TotalPages,
    int TotalCopies);

/// <summary>Turns a batch of input files into something the operator can freeze at.
/// The concurrency shape is "sequential analysis plus one pure plan."</summary>
public sealed class BatchPreviewService(
    IDocumentAnalyzer analyzer,
    IPrinterCapabilityProvider capabilityProvider,
    ISplitPlanner splitPlanner)
{
    public async Task<BatchPreview> PreviewAsync(FreezeBatchCommand command, CancellationToken cancellationToken = default)
    {
        if (command.Sources.Count == 0)
            throw new DomainValidationException(SR.Get("AppSvc.Freeze.AtLeastOneFile"));

        command.Policy.Validate();

        var allPrinters = await capabilityProvider.GetPrintersAsync(cancellationToken).ConfigureAwait(false);
        // Ids match ignoring case, so a printer requested twice is still selected only once.
        var selected = allPrinters.Where(item => command.SelectedPrinterIds.Contains(item.PrinterId, StringComparer.OrdinalIgnoreCase)).ToArray();
        // Compares against distinct requested ids, so duplicates alone never fail. For example,
        // requests "A", "a", "B" give a count of 2; if the provider only knows A, 1 ≠ 2 and this
        // throws.
        if (selected.Length != command.SelectedPrinterIds.Distinct(StringComparer.OrdinalIgnoreCase).Count())
            throw new DomainValidationException(SR.Get("AppSvc.Preview.MissingQueueInPool"));

        var previewId = Guid.NewGuid();
        var sources = new List<PreviewSource>();
        foreach (var item in command.Sources)
        {
            var analysis = await analyzer.AnalyzeAsync(item.Path, cancellationToken).ConfigureAwait(false);
            // Protected or zero-page documents are rejected before the file is opened for hashing.
            if (analysis.IsProtected || analysis.PageCount <= 0)
                throw new DomainValidationException(SR.Format("AppSvc.Preview.FileUnsafeToParse", new object[] { Path.GetFileName(item.Path) }));

            // The `await using` disposes the stream at the end of each loop pass, so only one file
            // is held open at a time.
            await using var stream = new FileStream(
                item.Path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 128 * 1024,
                options: FileOptions.Asynchronous);
            // The hash is 64 uppercase hex characters from the file's full contents.
            var hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
            sources.Add(new PreviewSource(
                Guid.NewGuid(),
                item.Path,
                item.DisplayName ?? Path.GetFileName(item.Path),
                item.Copies,
                analysis,
                item.Settings,
                item.ForceWholeDocument,
                hash,
                item.Grouping));
        }

        // Each SourcePlanInput carries the source's id, which lets child jobs refer back to their
        // PreviewSource.
        var plan = splitPlanner.Plan(new SplitPlanRequest(
            previewId,
            sources.Select(item => new SourcePlanInput(
                item.Id,
                item.Analysis.PageCount,
                item.Copies,
                item.Settings,
                item.ForceWholeDocument,
                item.Grouping)).ToArray(),
            command.SelectedPrinterIds,
            selected,
            command.Policy));

        // The checked cast throws OverflowException if summed impressions exceed int range.
        // TotalCopies adds the requested copies per source, e.g. 3 and 2 give 5.
        return new BatchPreview(
            previewId,
            sources,
            plan,
            selected,
            checked((int)plan.Sum(j => j.EstimatedImpressions)),
            sources.Sum(item => item.Copies));
    }
}
