using System.Globalization;
using PrintSplitter.App.Services;
using PrintSplitter.App.ViewModels;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Infrastructure;
using PrintSplitter.Tests.Application;
using PrintSplitter.WindowsPrinting;

namespace PrintSplitter.Tests.App;

/// <summary>
/// The start, the language and data directory settings and the wizard's rows, joined as App.xaml.cs
/// and MainViewModel join them; the window and the view model themselves are WPF and do not load here.
/// </summary>
public sealed class JobStartTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "PrintSplitter.Smoke", Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task A_smoke_start_holds_the_data_root_opens_an_empty_store_and_shuts_out_a_second_start()
    {
        var launch = ClientLaunchProfile.Parse(["--smoke-data-root", _root]);
        Assert.Equal((true, true, false), (launch.SmokeTest, launch.SimulationOnly, launch.VisibleAcceptance));
        Assert.Equal((_root, Path.Combine(_root, "Data", "printsplitter.db")), (launch.Paths.RootDirectory, launch.Paths.DatabasePath));
        using (new SingleInstanceLease(launch.Paths.RootDirectory))
        {
            Assert.ThrowsAny<IOException>(() => new SingleInstanceLease(launch.Paths.RootDirectory));
            // MainViewModel.InitializeAsync: directories, store, then recovery over both gateways.
            var store = new SqlitePrintStore(launch.Paths.DatabasePath);
            launch.Paths.EnsureDirectories();
            await store.InitializeAsync();
            var recovery = await new RecoveryService(store, new RoutingPrintGateway(
                new SimulatedPrintGateway(), new WindowsPrintGateway(physicalModeEnabled: !launch.SimulationOnly))).RecoverAsync();
            Assert.Equal(0, recovery.Examined);
            Assert.True(File.Exists(launch.Paths.DatabasePath));
        }

        // Released at exit, so the next start gets it, unless a restore is pending.
        new SingleInstanceLease(_root).Dispose();
        File.WriteAllText(Path.Combine(_root, OfflineRecoveryGuard.MarkerFileName), "{}");
        Assert.ThrowsAny<IOException>(() => new SingleInstanceLease(_root));
    }

    [Fact]
    public async Task A_language_chosen_in_settings_is_the_language_of_the_next_start()
    {
        var paths = ClientLaunchProfile.Parse(["--smoke-data-root", _root]).Paths;
        var chinese = CultureInfo.GetCultureInfo("zh-CN");
        try
        {
            // Settings: MainViewModel applies the choice and saves it beside the database.
            AppLocalization.ApplyLanguage("en-US");
            await LanguagePreferenceStore.SaveAsync(Path.GetDirectoryName(paths.DatabasePath)!, "en-US");

            // Next start on a Chinese system: App.xaml.cs reads the folder of the database.
            AppLocalization.InitializeFromSystem(chinese);
            Assert.Equal("zh-CN", AppLocalization.CurrentCulture.Name);
            AppLocalization.InitializeFromDirectory(Path.GetDirectoryName(paths.DatabasePath)!, chinese);
            Assert.Equal(("en-US", "en-US"), (AppLocalization.CurrentPreference, AppLocalization.CurrentCulture.Name));
            Assert.Equal(SR.GetForCulture("Xaml.S240", CultureInfo.GetCultureInfo("en-US")), SR.Get("Xaml.S240"));
            Assert.NotEqual(SR.GetForCulture("Xaml.S240", chinese), SR.Get("Xaml.S240"));
        }
        finally
        {
            AppLocalization.ResetToDefaultForTests();
        }
    }

    [Fact]
    public async Task The_wizard_rows_grouping_reaches_the_plan_and_a_sealed_row_takes_no_edit()
    {
        var input = Directory.CreateDirectory(_root).FullName;
        var dirty = 0;
        var sealedUi = false;
        // As MainViewModel.ImportFiles adds rows and step 1 edits them.
        var whole = new SourceItemViewModel(Fixtures.Pdf(input, "a.pdf", 3), () => dirty++, () => !sealedUi);
        var sets = new SourceItemViewModel(Fixtures.Pdf(input, "b.pdf", 4), () => dirty++, () => !sealedUi);
        sets.GroupingMode = SourceItemViewModel.GroupingOptions.Single(option => option.Value == PrintGroupingMode.FixedPageSets);
        sets.PagesPerSet = 2;
        Assert.Equal(2, dirty);

        // MainViewModel.BuildCommand(false), previewed on the simulated printers.
        var command = new FreezeBatchCommand("wizard",
            new[] { whole, sets }.Select(row => new DraftSourceRequest(row.Path, row.Copies, PrintSettings.DefaultA4, row.ForceWholeDocument,
                Grouping: row.BuildGrouping())).ToArray(),
            ["SIM-A", "SIM-B"], new SplitPolicy());
        var preview = await new BatchPreviewService(new PdfPages(), new SimulatedPrinterCapabilityProvider(), new DeterministicSplitPlanner())
            .PreviewAsync(command);
        var setsId = preview.Sources.Single(source => source.Path == sets.Path).Id;
        Assert.Equal([(1, 2), (3, 4)], preview.ChildJobs.Where(job => job.SourceId == setsId)
            .Select(job => (job.PageStart, job.PageEnd)).Distinct().Order());

        sealedUi = true;
        sets.GroupingMode = SourceItemViewModel.GroupingOptions[0];
        sets.Copies = 5;
        Assert.Equal((PrintGroupingMode.FixedPageSets, 1, 2), (sets.GroupingMode.Value, sets.Copies, dirty));
    }

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }
}
