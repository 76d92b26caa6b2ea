using System.Globalization;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Tests.Application;

namespace PrintSplitter.Tests.Domain;

public class SplitPlannerTests
{
    private static readonly Guid BatchId = Guid.Parse("11111111-2222-3333-4444-555555555555");

    private static PrinterCapabilityProfile Printer(string id, bool online = true) => Printers.Profile(id, twoSided: true) with { IsOnline = online };

    private static IReadOnlyList<PrintChildJob> Plan(SplitPolicy policy, params SourcePlanInput[] sources) =>
        new DeterministicSplitPlanner().Plan(new SplitPlanRequest(BatchId, sources, ["B", "a", "A"], [Printer("A"), Printer("B")], policy));

    private static SourcePlanInput Source(int pages, int copies = 1, PrintSettings? settings = null, PrintGrouping? grouping = null, bool whole = false) =>
        new(Guid.NewGuid(), pages, copies, settings ?? PrintSettings.DefaultA4, whole, grouping);

    private static string Ranges(IEnumerable<PrintChildJob> jobs) =>
        string.Join(",", jobs.Select(j => $"{j.PageStart}-{j.PageEnd}x{j.CopyStart}+{j.CopyCount}"));

    [Fact]
    public void Whole_document_is_chunked_by_the_soft_page_limit_and_two_sided_chunks_end_on_a_sheet()
    {
        var oneSided = Plan(new SplitPolicy(SoftMaxPagesPerChild: 100), Source(250));
        Assert.Equal("1-100x1+1,101-200x1+1,201-250x1+1", Ranges(oneSided));
        Assert.Equal([1, 2, 3], oneSided.Select(j => j.Sequence));
        Assert.All(oneSided, j => Assert.Equal(["a", "B"], j.CandidatePrinterIds));

        var twoSided = PrintSettings.DefaultA4 with { Duplex = DuplexMode.TwoSidedLongEdge };
        var jobs = Plan(new SplitPolicy(SoftMaxPagesPerChild: 101), Source(203, settings: twoSided));
        Assert.Equal("1-100x1+1,101-200x1+1,201-203x1+1", Ranges(jobs));
        Assert.Equal(1, jobs[^1].Unit!.BlankPagesAfter);
    }

    [Fact]
    public void Copies_split_by_the_copy_limit_and_never_by_pages()
    {
        var jobs = Plan(new SplitPolicy(MaxCopiesPerChild: 20), Source(300, copies: 45));
        Assert.Equal("1-300x1+20,1-300x21+20,1-300x41+5", Ranges(jobs));
    }

    [Fact]
    public void Grouping_modes_give_one_job_per_set_or_merge_independent_pages()
    {
        var fixedSets = Plan(new SplitPolicy(), Source(6, copies: 2, grouping: new PrintGrouping(PrintGroupingMode.FixedPageSets, 3)));
        Assert.Equal("1-3x1+2,4-6x1+2", Ranges(fixedSets));

        var independent = Plan(new SplitPolicy(SoftMaxPagesPerChild: 100), Source(250, grouping: new PrintGrouping(PrintGroupingMode.IndependentPages)));
        Assert.Equal("1-100x1+1,101-200x1+1,201-250x1+1", Ranges(independent));

        var custom = Plan(new SplitPolicy(), Source(5, grouping: new PrintGrouping(PrintGroupingMode.CustomPageSets, CustomRanges: "1-2；3-5")));
        Assert.Equal("1-2x1+1,3-5x1+1", Ranges(custom));
    }

    [Fact]
    public void Plans_are_deterministic_and_separators_get_other_ids()
    {
        var source = Source(10);
        var first = Plan(new SplitPolicy(), source);
        var again = Plan(new SplitPolicy(), source);
        var separated = Plan(new SplitPolicy(IncludeSeparator: true), source);
        Assert.Equal(first.Select(j => j.Id), again.Select(j => j.Id));
        Assert.NotEqual(first[0].Id, separated[0].Id);
        Assert.True(separated[0].Unit!.IncludeSeparator);
    }

    [Fact]
    public void Planner_refuses_invalid_requests()
    {
        var twoSided = PrintSettings.DefaultA4 with { Duplex = DuplexMode.TwoSidedLongEdge };
        var planner = new DeterministicSplitPlanner();
        Assert.Throws<DomainValidationException>(() => Plan(new SplitPolicy(MaxCopiesPerChild: 10), Source(1)));
        Assert.Throws<DomainValidationException>(() => Plan(new SplitPolicy()));
        Assert.Throws<DomainValidationException>(() => Plan(new SplitPolicy(), Source(0)));
        Assert.Throws<DomainValidationException>(() => Plan(new SplitPolicy(), Source(3, grouping: new PrintGrouping(PrintGroupingMode.FixedPageSets, 1), whole: true)));
        Assert.Throws<DomainValidationException>(() => Plan(new SplitPolicy(), Source(4, settings: PrintSettings.DefaultA4 with { Finishing = FinishingMode.Booklet }, grouping: new PrintGrouping(PrintGroupingMode.FixedPageSets, 2))));
        Assert.Throws<DomainValidationException>(() => Plan(new SplitPolicy(), Source(6, settings: twoSided, grouping: new PrintGrouping(PrintGroupingMode.FixedPageSets, 3, FreshSheetPerUnit: false))));
        Assert.Throws<DomainValidationException>(() => Plan(new SplitPolicy(), Source(3, settings: PrintSettings.DefaultA4 with { Color = PrintColorMode.Color })));
        Assert.Throws<DomainValidationException>(() => planner.Plan(new SplitPlanRequest(BatchId, [Source(3)], [], [Printer("A")], new SplitPolicy())));
        Assert.Throws<DomainValidationException>(() => planner.Plan(new SplitPlanRequest(BatchId, [Source(3)], ["A"], [Printer("A", online: false)], new SplitPolicy())));
    }
}

public class StateTransitionGuardTests
{
    [Fact]
    public void Allowed_moves_pass_and_refused_moves_throw()
    {
        StateTransitionGuard.Ensure(BatchStatus.Frozen, BatchStatus.Running);
        StateTransitionGuard.Ensure(ChildJobStatus.Unknown, ChildJobStatus.SkippedByUser);
        StateTransitionGuard.Ensure(AttemptStatus.Prepared, AttemptStatus.Submitting);

        Assert.Throws<InvalidStateTransitionException>(() => StateTransitionGuard.Ensure(BatchStatus.Draft, BatchStatus.Running));
        Assert.Throws<InvalidStateTransitionException>(() => StateTransitionGuard.Ensure(BatchStatus.Running, BatchStatus.Running));
        Assert.Throws<InvalidStateTransitionException>(() => StateTransitionGuard.Ensure(BatchStatus.Archived, BatchStatus.Running));
        Assert.Throws<InvalidStateTransitionException>(() => StateTransitionGuard.Ensure(ChildJobStatus.Unknown, ChildJobStatus.Ready));
        Assert.Throws<InvalidStateTransitionException>(() => StateTransitionGuard.Ensure(AttemptStatus.Unknown, AttemptStatus.CompletedReported));
        Assert.Throws<InvalidStateTransitionException>(() => StateTransitionGuard.Ensure(AttemptStatus.Prepared, AttemptStatus.CancelledConfirmed));
    }
}

public class PrintGroupingTests
{
    [Fact]
    public void Resolve_covers_every_page_in_order()
    {
        Assert.Equal([new PageRange(1, 4), new PageRange(5, 8), new PageRange(9, 10)],
            new PrintGrouping(PrintGroupingMode.FixedPageSets, 4, AllowIncompleteLastSet: true).Resolve(10));
        Assert.Equal([new PageRange(1, 2), new PageRange(3, 3), new PageRange(4, 6)],
            new PrintGrouping(PrintGroupingMode.CustomPageSets, CustomRanges: "1-2; 3 ;4-6").Resolve(6));
        Assert.Equal(3, new PrintGrouping(PrintGroupingMode.IndependentPages).Resolve(3).Count);
        Assert.Equal(6, new PageRange(5, 10).Count);
    }

    [Theory]
    [InlineData(PrintGroupingMode.FixedPageSets, 4, null, 10)]
    [InlineData(PrintGroupingMode.FixedPageSets, 11, null, 10)]
    [InlineData(PrintGroupingMode.CustomPageSets, 1, "", 6)]
    [InlineData(PrintGroupingMode.CustomPageSets, 1, "1-2;4-6", 6)]
    [InlineData(PrintGroupingMode.CustomPageSets, 1, "1-2;3-4", 6)]
    [InlineData(PrintGroupingMode.CustomPageSets, 1, "1-2-3", 6)]
    [InlineData(PrintGroupingMode.CustomPageSets, 1, "1-x", 6)]
    [InlineData(PrintGroupingMode.WholeDocument, 1, null, 0)]
    [InlineData((PrintGroupingMode)99, 1, null, 5)]
    public void Resolve_refuses_bad_settings(PrintGroupingMode mode, int perSet, string? ranges, int pages)
    {
        Assert.Throws<DomainValidationException>(() => new PrintGrouping(mode, perSet, ranges).Resolve(pages));
    }
}

public class LocalizationTests
{
    [Fact]
    public void Preferences_normalize_and_resolve_to_a_culture()
    {
        Assert.Equal("en-US", AppLocalization.NormalizePreference(" EN-gb "));
        Assert.Equal("zh-CN", AppLocalization.NormalizePreference("zh-TW"));
        Assert.Equal("auto", AppLocalization.NormalizePreference("fr"));
        Assert.Equal("auto", AppLocalization.NormalizePreference(null));
        Assert.Equal("en-US", AppLocalization.ResolveCulture("auto", CultureInfo.GetCultureInfo("en-AU")).Name);
        Assert.Equal("zh-CN", AppLocalization.ResolveCulture("auto", CultureInfo.GetCultureInfo("de-DE")).Name);
        Assert.Equal("zh-CN", AppLocalization.ResolveCulture("zh-CN", CultureInfo.GetCultureInfo("en-US")).Name);
    }

    [Fact]
    public void SR_falls_back_to_the_key()
    {
        Assert.Equal("No.Such.Key", SR.Get("No.Such.Key"));
        Assert.Equal("No.Such.Key", SR.Format("No.Such.Key", 1));
        Assert.Throws<ArgumentException>(() => SR.Get(""));
    }

    [Fact]
    public async Task Language_preference_round_trips_and_bad_files_read_as_auto()
    {
        var directory = Directory.CreateTempSubdirectory("ps-lang-").FullName;
        try
        {
            Assert.Equal("auto", LanguagePreferenceStore.Load(directory));
            await LanguagePreferenceStore.SaveAsync(directory, "en-gb");
            Assert.Equal("en-US", LanguagePreferenceStore.Load(directory));
            Assert.Single(Directory.GetFiles(directory));

            await File.WriteAllTextAsync(LanguagePreferenceStore.GetPath(directory), "{not json");
            Assert.Equal("auto", LanguagePreferenceStore.Load(directory));
            await File.WriteAllTextAsync(LanguagePreferenceStore.GetPath(directory), new string(' ', 5000));
            Assert.Equal("auto", LanguagePreferenceStore.Load(directory));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
