/*
 * Turns one batch request into an ordered list of child print jobs. For each source it checks the
 * input and keeps the selected printers whose profile reports the settings as compatible. It then
 * takes one of four paths: merged independent-page chunks, one job per grouped range and copy
 * slice, one job per whole-document copy slice, or page-range chunks capped by the soft page
 * limit. One sequence counter runs across all sources. Each job id is hashed from the batch id and
 * the job's fields, so the same request always yields the same ids.
 */
using System.Security.Cryptography;
using System.Text;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Domain;

public sealed record SourcePlanInput(
    Guid SourceId,
    int PageCount,
    int Copies,
    PrintSettings Settings,
    bool ForceWholeDocument = false,
    PrintGrouping? Grouping = null);

public sealed record SplitPlanRequest(
    Guid BatchId,
    IReadOnlyList<SourcePlanInput> Sources,
    IReadOnlyList<string> SelectedPrinterIds,
    IReadOnlyList<PrinterCapabilityProfile> PrinterProfiles,
    SplitPolicy Policy);

public sealed class DeterministicSplitPlanner : ISplitPlanner
{
    public IReadOnlyList<PrintChildJob> Plan(SplitPlanRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Policy.Validate();
        if (request.Sources.Count == 0) throw new DomainValidationException(SR.Get("Domain.SplitPlanner.AtLeastOneSource"));
        // Case-insensitive dedupe plus sorting makes candidate order independent of request order,
        // e.g. ["B","a","A"] becomes ["a","B"].
        var selected = request.SelectedPrinterIds.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();
        if (selected.Length == 0) throw new DomainValidationException(SR.Get("Domain.SplitPlanner.AtLeastOnePrinter"));
        // Profiles for unselected printers are dropped; a selected printer with no profile can
        // never become a candidate below. Two profiles whose ids differ only by case make
        // ToDictionary throw.
        var profiles = request.PrinterProfiles.Where(profile => selected.Contains(profile.PrinterId, StringComparer.OrdinalIgnoreCase))
            .ToDictionary(profile => profile.PrinterId, StringComparer.OrdinalIgnoreCase);
        var output = new List<PrintChildJob>();
        // Shared by all sources, so a source's sequence numbers, and therefore its ids, depend on
        // the sources before it.
        var sequence = 1;
        foreach (var source in request.Sources)
        {
            ValidateSource(source);
            if (request.Policy.IncludeSeparator) SeparatorContent.Validate(source.Settings, source.Copies);
            var candidates = selected.Where(id => profiles.TryGetValue(id, out var profile) && profile.Check(source.Settings).IsCompatible).ToArray();
            if (candidates.Length == 0) throw new DomainValidationException(SR.Format("Domain.SplitPlanner.NoCompatiblePrinterForSource", source.SourceId));
            var grouping = source.Grouping ?? new PrintGrouping(PrintGroupingMode.WholeDocument, 1, null, false, true);
            var logicalRanges = grouping.Resolve(source.PageCount);
            if (source.ForceWholeDocument && grouping.Mode != PrintGroupingMode.WholeDocument)
                throw new DomainValidationException(SR.Get("Domain.SplitPlanner.WholeSubmissionAndGroupingConflict"));
            if (grouping.Mode != PrintGroupingMode.WholeDocument)
            {
                if (source.Settings.Finishing is FinishingMode.Booklet or FinishingMode.SaddleStitch)
                    throw new DomainValidationException(SR.Get("Domain.SplitPlanner.BookletNoGrouping"));
                // Independent pages are merged only when nothing ties pages together: one copy,
                // one-sided, no finishing.
                var compatibleIndependentPages = grouping.Mode == PrintGroupingMode.IndependentPages
                    && source.Copies == 1
                    && source.Settings.Duplex == DuplexMode.OneSided
                    && source.Settings.Finishing == FinishingMode.None;
                if (compatibleIndependentPages)
                {
                    // Chunks count resolved ranges, not pages; ten single-page ranges with a limit
                    // of 4 give jobs 1-4, 5-8 and 9-10.
                    foreach (var segment in logicalRanges.Chunk(request.Policy.SoftMaxPagesPerChild))
                    {
                        var start = segment[0].Start;
                        var end = segment[^1].End;
                        output.Add(CreateJob(request.BatchId, source, sequence++, start, end, 1, 1, candidates, new PrintUnit(
                            $"pages:{start}-{end}", grouping.Mode, start, end, 0, false)));
                    }
                    continue;
                }
                foreach (var logical in logicalRanges)
                {
                    // A two-sided range with an odd page count, e.g. 1-3, ends mid-sheet, so one
                    // blank page is added and the grouping must allow a fresh sheet per unit.
                    var needsFreshSheet = source.Settings.Duplex != DuplexMode.OneSided && logical.Count % 2 != 0;
                    if (needsFreshSheet && !grouping.FreshSheetPerUnit)
                        throw new DomainValidationException(SR.Get("Domain.SplitPlanner.OddDuplexRequiresFreshSheet"));
                    for (var copyStart = 1; copyStart <= source.Copies; copyStart += request.Policy.MaxCopiesPerChild)
                    {
                        // With 5 copies and a limit of 2, copyStart runs 1, 3, 5 with counts 2, 2,
                        // 1.
                        var copyCount = Math.Min(request.Policy.MaxCopiesPerChild, source.Copies - copyStart + 1);
                        output.Add(CreateJob(request.BatchId, source, sequence++, logical.Start, logical.End, copyStart, copyCount, candidates, new PrintUnit(
                            $"set:{logical.Start}-{logical.End}", grouping.Mode, logical.Start, logical.End,
                            needsFreshSheet ? 1 : 0, false)));
                    }
                }
                continue;
            }
            // Multiple copies also force this path, so a multi-copy document is split by copies,
            // never by pages.
            if (source.ForceWholeDocument || source.Settings.RequiresWholeDocument || source.Copies > 1)
            {
                for (var copyStart = 1; copyStart <= source.Copies; copyStart += request.Policy.MaxCopiesPerChild)
                {
                    var copyCount = Math.Min(request.Policy.MaxCopiesPerChild, source.Copies - copyStart + 1);
                    // Pads an odd two-sided document to a whole sheet so the next copy starts on a
                    // fresh front.
                    var blanks = source.Settings.Duplex != DuplexMode.OneSided && source.PageCount % 2 != 0 ? 1 : 0;
                    output.Add(CreateJob(request.BatchId, source, sequence++, 1, source.PageCount, copyStart, copyCount, candidates, new PrintUnit(
                        "document", PrintGroupingMode.WholeDocument, 1, source.PageCount, blanks, false)));
                }
                continue;
            }
            var pageStart = 1;
            while (pageStart <= source.PageCount)
            {
                var pageEnd = Math.Min(pageStart + request.Policy.SoftMaxPagesPerChild - 1, source.PageCount);
                // A non-final two-sided chunk with an odd count is shortened by one so the next
                // chunk starts on a sheet front. With 12 pages and a limit of 5, this gives 1-4,
                // 5-8 and 9-12.
                if (source.Settings.Duplex != DuplexMode.OneSided && pageEnd < source.PageCount && (pageEnd - pageStart + 1) % 2 != 0) pageEnd--;
                // Only the last chunk can end odd, and only then is a blank added.
                var blanks = source.Settings.Duplex != DuplexMode.OneSided && pageEnd == source.PageCount && (pageEnd - pageStart + 1) % 2 != 0 ? 1 : 0;
                // The unit always spans the whole document, while the job's own range is just this
                // chunk.
                output.Add(CreateJob(request.BatchId, source, sequence++, pageStart, pageEnd, 1, 1, candidates, new PrintUnit(
                    "document", PrintGroupingMode.WholeDocument, 1, source.PageCount, blanks, false)));
                pageStart = pageEnd + 1;
            }
        }
        // Separator jobs are re-keyed from their first id with a fixed suffix, so a plan with
        // separators never shares ids with the same plan without them.
        return !request.Policy.IncludeSeparator ? output : [.. output.Select(j => j with { Id = DeterministicGuid.Create(j.Id, "separator-v1"), Unit = j.Unit with { IncludeSeparator = true } })];
    }

    private static void ValidateSource(SourcePlanInput source)
    {
        if (source.PageCount <= 0) throw new DomainValidationException(SR.Get("Domain.SplitPlanner.PagesPositive"));
        if (source.Copies <= 0) throw new DomainValidationException(SR.Get("Domain.SplitPlanner.CopiesPositive"));
        source.Settings.Validate();
    }

    private static PrintChildJob CreateJob(Guid batchId, SourcePlanInput source, int sequence, int pageStart, int pageEnd, int copyStart, int copyCount,
        IReadOnlyList<string> candidates, PrintUnit? unit = null)
    {
        // The signature holds every field that tells jobs apart; null unit parts join as empty
        // text.
        var signature = string.Join(':', source.SourceId, sequence, pageStart, pageEnd, copyStart, copyCount, source.Settings.CapabilitySignature,
            unit?.Key, unit?.Mode, unit?.BlankPagesAfter);
        return new PrintChildJob(DeterministicGuid.Create(batchId, signature), batchId, source.SourceId, sequence, pageStart, pageEnd, copyStart, copyCount,
            source.Settings, candidates, null, ChildJobStatus.Pending, unit);
    }
}

internal static class DeterministicGuid
{
    /// <summary>
    /// Joins the namespace Guid's bytes with the UTF-8 value, hashes them with SHA-256 and keeps
    /// the first 16 bytes as the Guid, so equal inputs always give equal ids.
    /// </summary>
    public static Guid Create(Guid namespaceId, string value)
    {
        var namespaceBytes = namespaceId.ToByteArray();
        var valueBytes = Encoding.UTF8.GetBytes(value);
        var buffer = new byte[namespaceBytes.Length + valueBytes.Length];
        Buffer.BlockCopy(namespaceBytes, 0, buffer, 0, namespaceBytes.Length);
        Buffer.BlockCopy(valueBytes, 0, buffer, namespaceBytes.Length, valueBytes.Length);
        var hash = SHA256.HashData(buffer).AsSpan(0, 16);
        return new Guid(hash);
    }
}
