/*
 * Turns a grouping setting and a page count into an ordered list of page ranges that runs from
 * page 1 to the last page with no gaps or overlaps. Whole-document and single-page modes build the
 * list directly, fixed sets step through the pages in equal chunks, and custom mode parses typed
 * ranges and checks them in order. Any invalid setting or range throws DomainValidationException
 * with a localized message.
 */
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Domain;

public sealed record PrintGrouping(
    PrintGroupingMode Mode = PrintGroupingMode.WholeDocument,
    int PagesPerSet = 1,
    string? CustomRanges = null,
    bool AllowIncompleteLastSet = false,
    bool FreshSheetPerUnit = true)
{
    public IReadOnlyList<PageRange> Resolve(int pageCount)
    {
        // Enum.IsDefined rejects mode values cast from undefined integers.
        if (pageCount <= 0 || !Enum.IsDefined(Mode)) throw new DomainValidationException(SR.Get("Domain.Grouping.InvalidModeOrPages"));
        if (Mode == PrintGroupingMode.WholeDocument) return [new PageRange(1, pageCount)];
        if (Mode == PrintGroupingMode.IndependentPages) return Enumerable.Range(1, pageCount).Select(p => new PageRange(p, p)).ToArray();
        if (Mode == PrintGroupingMode.FixedPageSets)
        {
            if (PagesPerSet < 1 || PagesPerSet > pageCount) throw new DomainValidationException(SR.Get("Domain.Grouping.PagesPerSetRange"));
            if (pageCount % PagesPerSet != 0 && !AllowIncompleteLastSet) throw new DomainValidationException(SR.Get("Domain.Grouping.NotDivisible"));
            var result = new List<PageRange>();
            // Long arithmetic keeps start plus PagesPerSet from overflowing near int.MaxValue; for
            // example, 10 pages at 4 per set with an incomplete last set allowed gives 1-4, 5-8,
            // 9-10.
            for (var start = 1; start <= pageCount; start = (int)Math.Min(start + (long)PagesPerSet, (long)pageCount + 1)) result.Add(new PageRange(start, (int)Math.Min(start + (long)PagesPerSet - 1, pageCount)));
            return result;
        }

        if (string.IsNullOrWhiteSpace(CustomRanges) || CustomRanges.Length > 65536) throw new DomainValidationException(SR.Get("Domain.Grouping.CustomRangesRequired"));
        var ranges = new List<PageRange>();
        var next = 1L;
        // The fullwidth semicolon is mapped to ';' so either separator is accepted.
        foreach (var raw in CustomRanges.Replace('；', ';').Split(';'))
        {
            var parts = raw.Trim().Split('-');
            // A single number is a one-page range and "a-b" is a span; more than one dash fails.
            if (parts.Length is < 1 or > 2 || !int.TryParse(parts[0], out var start)) throw new DomainValidationException(SR.Get("Domain.Grouping.InvalidRangeFormat"));
            var end = start;
            if (parts.Length == 2 && !int.TryParse(parts[1], out end)) throw new DomainValidationException(SR.Get("Domain.Grouping.InvalidRangeFormat"));
            // Each range must start exactly after the previous one; with 6 pages, "1-2;3;4-6"
            // passes but "1-2;4-6" fails at 4.
            if (start != next || end < start || end > pageCount) throw new DomainValidationException(SR.Get("Domain.Grouping.RangeCoverageRule"));
            ranges.Add(new PageRange(start, end));
            next = end + 1L;
        }

        // Rejects input whose last range ends before pageCount.
        return next == pageCount + 1L ? ranges : throw new DomainValidationException(SR.Get("Domain.Grouping.CustomRangesIncomplete"));
    }
}

public sealed record PrintUnit(string Key, PrintGroupingMode Mode, int Start, int End, int BlankPagesAfter = 0, bool IncludeSeparator = false);
