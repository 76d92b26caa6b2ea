/*
 * Builds printer rows for Windows-printers mode and checks that a multi-printer selection is one
 * technology on distinct devices, both when a batch is frozen and when a saved batch is reopened.
 * A row either shows a model matched by _printerModels or offers model and technology-only
 * choices, and ResolveRowTechnology turns that into the technology that ValidateArraySelection
 * judges. ReviewPrinterArray stamps the frozen command with capability hashes and a JSON
 * ArrayReview, which ValidateSavedArrayAsync later reads back and compares against live profiles.
 * PlanPreviewDevices runs the scheduler over preview jobs without reserving anything real. The
 * rest backs the settings page: draft print defaults, storage cleanup state and a language choice
 * that is applied and then persisted.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using PrintSplitter.App.Services;
using PrintSplitter.Domain;
using PrintSplitter.Infrastructure;
using PrintSplitter.Application;
using PrintSplitter.Domain.Localization;
using PrintSplitter.WindowsPrinting;

namespace PrintSplitter.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The first callback runs whenever the row changes: it clears both array confirmations and
    /// dirties the preview, so any change to the selection must be confirmed again. The second lets
    /// the row ask whether the draft is still editable.
    /// </summary>
    private PrinterItemViewModel CreatePrinterRow(PrinterCapabilityProfile profile, bool selected)
    {
        var view = new PrinterItemViewModel(profile, selected, () =>
        {
            _distinctPrintersConfirmed = false;
            _mixedModelConfirmed = false;
            OnPropertyChanged(nameof(DistinctPrintersConfirmed));
            OnPropertyChanged(nameof(MixedModelConfirmed));
            MarkPreviewDirty();
        }, () => CanEditDraft);
        // Detection runs only for selectable rows in Windows-printers mode; other rows get no
        // model label and no choices.
        if (SelectedMode.Value != OperatorMode.WindowsPrinters || !view.CanSelect) return view;
        var detected = _printerModels.Match(profile);
        // A match renders as "Name · technology label" plus a face suffix, which is empty for
        // faces other than FaceUp and FaceDown.
        view.DetectedModel = detected is null
            ? PrintSplitter.Domain.Localization.SR.Get("Vm.Models.ModelPendingCheck")
            : $"{detected.DisplayName} · {TechnologyLabel(detected.Technology)}{OutputFaceSuffix(detected.OutputFace)}";
        view.NeedsModelReview = detected is null;
        // Known models come first, then one technology-only option per technology except Unknown;
        // both kinds carry the technology name as Value, which ResolveRowTechnology parses back.
        if (view.NeedsModelReview)
            view.ModelChoices = _printerModels.Models
                .Select(model => new Choice<string>($"{model.DisplayName} · {TechnologyLabel(model.Technology)}", model.Technology.ToString()))
                .Concat(Enum.GetValues<PrinterTechnology>().Where(type => type != PrinterTechnology.Unknown)
                    .Select(type => new Choice<string>(PrintSplitter.Domain.Localization.SR.Format("Vm.Models.ConfirmTechOnly", TechnologyLabel(type)), type.ToString())))
                .ToArray();
        return view;
    }

    /// <summary>
    /// Unknown and any unlisted value fall to the unknown label.
    /// </summary>
    private static string TechnologyLabel(PrinterTechnology technology) => technology switch
    {
        PrinterTechnology.Laser     => PrintSplitter.Domain.Localization.SR.Get("Vm.Models.TechLaser"),
        PrinterTechnology.Inkjet    => PrintSplitter.Domain.Localization.SR.Get("Vm.Models.TechInkjet"),
        PrinterTechnology.DotMatrix => PrintSplitter.Domain.Localization.SR.Get("Vm.Models.TechDotMatrix"),
        PrinterTechnology.Thermal   => PrintSplitter.Domain.Localization.SR.Get("Vm.Models.TechThermal"),
        _                           => PrintSplitter.Domain.Localization.SR.Get("Vm.Models.TechUnknown")
    };

    private static string OutputFaceSuffix(OutputFace face) => face switch
    {
        OutputFace.FaceUp   => PrintSplitter.Domain.Localization.SR.Get("Vm.Models.FaceUpSuffix"),
        OutputFace.FaceDown => PrintSplitter.Domain.Localization.SR.Get("Vm.Models.FaceDownSuffix"),
        _                          => string.Empty
    };

    /// <summary>
    /// Skipped outside Windows-printers mode or with fewer than two rows. Otherwise
    /// ValidateArraySelection throws DomainValidationException before anything is added to the
    /// command.
    /// </summary>
    private FreezeBatchCommand ReviewPrinterArray(FreezeBatchCommand command)
    {
        if (SelectedMode.Value != OperatorMode.WindowsPrinters) return command;
        var rows = SelectedArrayRows();
        if (rows.Length < 2) return command;
        // Endpoints are grouped ignoring case; rows without an endpoint are left out, so they
        // never count as duplicates.
        var duplicateEndpoint = rows
            .Where(row => row.Profile.PhysicalEndpoint is not null)
            .GroupBy(row => row.Profile.PhysicalEndpoint!, StringComparer.OrdinalIgnoreCase)
            .Any(group => group.Count() > 1);
        // Kept in row order, because the ArrayDevice projection below reads it by index.
        var technologies = rows.Select(ResolveRowTechnology).ToArray();
        ValidateArraySelection(technologies, duplicateEndpoint, NeedsDistinctPrinterReview, DistinctPrintersConfirmed,
            NeedsMixedModelConfirmation, MixedModelConfirmed);
        // The serialized shape (catalog version, then queue, hash, endpoint, hardware id,
        // technology and model label per device) is what ValidateSavedArrayAsync deserializes and
        // checks.
        return command with
        {
            ReviewedPrinterHashes = rows.ToDictionary(row => row.Id, row => row.Profile.CapabilityHash,
                StringComparer.OrdinalIgnoreCase),
            ArrayReview = JsonSerializer.Serialize(new ArrayReview(_printerModels.Version, rows.Select((row, index) => new ArrayDevice(
                    row.Id, row.Profile.CapabilityHash, row.Profile.PhysicalEndpoint, row.Profile.DriverHardwareId,
                    technologies[index], row.ModelChoice?.Label ?? row.DetectedModel)).ToArray()))
        };
    }

    /// <summary>
    /// A catalog match always wins. Otherwise the operator's choice counts only if it is still
    /// among the row's offered choices and its Value parses; anything else yields Unknown, which
    /// ValidateArraySelection rejects.
    /// </summary>
    private PrinterTechnology ResolveRowTechnology(PrinterItemViewModel row)
    {
        var detected = _printerModels.Match(row.Profile);
        if (detected is not null) return detected.Technology;
        var selected = row.ModelChoice;
        return selected is not null
               && row.ModelChoices.Contains(selected)
               && Enum.TryParse<PrinterTechnology>(selected.Value, out var confirmed)
            ? confirmed
            : PrinterTechnology.Unknown;
    }

    /// <summary>
    /// Returns null for no choice, a choice no longer offered, or a technology-only choice
    /// recognized by its localized prefix. For a model choice "Name · Laser" it returns the text
    /// before the first " · ", "Name"; a label without the separator, or starting with it, is
    /// returned whole.
    /// </summary>
    private string ResolveModelIdentity(PrinterItemViewModel row)
    {
        var detected = _printerModels.Match(row.Profile);
        if (detected is not null) return detected.DisplayName;
        var selected = row.ModelChoice;
        if (selected is null || !row.ModelChoices.Contains(selected)
            || selected.Label.StartsWith(PrintSplitter.Domain.Localization.SR.Get("Vm.Models.ConfirmTechOnlyPrefix"), StringComparison.Ordinal))
            return null;
        var separatorIndex = selected.Label.IndexOf(" · ", StringComparison.Ordinal);
        return separatorIndex <= 0 ? selected.Label : selected.Label[..separatorIndex];
    }

    /// <summary>
    /// The order decides which message the operator sees: shared endpoint, then conflicting known
    /// technologies, then any Unknown, then missing confirmations. For [Laser, Inkjet, Unknown] the
    /// technology conflict is reported first. The defaults make the mixed-model check pass when
    /// callers omit it.
    /// </summary>
    internal static void ValidateArraySelection(PrinterTechnology[] technologies, bool duplicateEndpoint,
        bool needsPhysicalConfirmation, bool physicalConfirmation,
        bool needsMixedModelConfirmation = false, bool mixedModelConfirmation = true)
    {
        if (duplicateEndpoint) throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("Vm.Models.SamePhysicalPort"));
        if (technologies.Where(type => type != PrinterTechnology.Unknown).Distinct().Count() > 1)
            throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("Vm.Models.DifferentTech"));
        if (technologies.Contains(PrinterTechnology.Unknown)) throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("Vm.Models.VerifyModelByLabel"));
        if (needsPhysicalConfirmation && !physicalConfirmation) throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("Vm.Models.ConfirmDistinctPrinters"));
        if (needsMixedModelConfirmation && !mixedModelConfirmation) throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("Vm.Models.ConfirmMixedModels"));
    }

    /// <summary>
    /// Nothing to check when no child job is Ready or Pending, or when the pool has fewer than two
    /// printers.
    /// </summary>
    private async Task ValidateSavedArrayAsync(BatchSnapshot snapshot)
    {
        if (!snapshot.ChildJobs.Any(job => job.Status is ChildJobStatus.Ready or ChildJobStatus.Pending)
            || snapshot.Batch.PrinterPool.Count < 2) return;
        var profiles = await _windowsCapabilities.GetPrintersAsync();
        // Only the first PrinterArrayReviewed event is consulted.
        var review = snapshot.Events.FirstOrDefault(item => item.EventType == "PrinterArrayReviewed");
        // Without a record, every pool queue must match a current profile that is physical, online
        // and unchanged from its frozen hash, and the technologies are then taken from live
        // catalog matches.
        if (review is null)
        {
            var selected = snapshot.Batch.PrinterPool.Select(queue => profiles
                .FirstOrDefault(profile => StringComparer.OrdinalIgnoreCase.Equals(profile.PrinterId, queue))).ToArray();
            if (selected.Any(profile => profile is null || profile.IsVirtual || !profile.IsOnline
                || !snapshot.Batch.FrozenCapabilityHashes.TryGetValue(profile.PrinterId, out var frozen)
                || frozen != profile.CapabilityHash))
                throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("Vm.Models.HistoricalArrayUnverifiable"));
            var selectedEndpoints = selected.Select(profile => profile.PhysicalEndpoint).ToArray();
            // Any pool printer without an endpoint sets the physical-confirmation requirement
            // while the confirmation is passed as false, so such a pool fails with the
            // distinct-printers message; the mixed-model check is switched off.
            ValidateArraySelection(selected.Select(profile =>
                    _printerModels.Match(profile)?.Technology ?? PrinterTechnology.Unknown).ToArray(),
                selectedEndpoints.OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).Count() != selectedEndpoints.OfType<string>().Count(),
                selectedEndpoints.Contains(null), false, false, true);
            return;
        }
        ArrayReview recorded;
        try
        {
            // Malformed JSON gives the same invalid-record error as the structural checks below.
            recorded = JsonSerializer.Deserialize<ArrayReview>(review.Message);
        }
        catch (JsonException)
        {
            throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("Vm.Models.ArrayRecordInvalid"));
        }
        // The record must have a positive version, exactly one device per pool queue with the same
        // queue set ignoring case, and every technology defined, not Unknown and identical across
        // devices.
        if (recorded is null || recorded.Version <= 0 || recorded.Devices is null
            || recorded.Devices.Length != snapshot.Batch.PrinterPool.Count
            || recorded.Devices.Any(row => row is null)
            || !recorded.Devices.Select(row => row.Queue).ToHashSet(StringComparer.OrdinalIgnoreCase)
                .SetEquals(snapshot.Batch.PrinterPool)
            || recorded.Devices.Any(row => row.Technology == PrinterTechnology.Unknown
                || !Enum.IsDefined(row.Technology))
            || recorded.Devices.Select(row => row.Technology).Distinct().Count() != 1)
            throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("Vm.Models.ArrayRecordInvalid"));
        // Only printers currently online are compared; offline or missing ones pass. A changed
        // hash, an endpoint differing by ordinal comparison, or a hardware id differing ignoring
        // case means the device changed since freezing.
        foreach (var row in recorded.Devices)
        {
            var profile = profiles.FirstOrDefault(profile => StringComparer.OrdinalIgnoreCase.Equals(
                profile.PrinterId, row.Queue));
            if (profile is { IsOnline: true } && (profile.CapabilityHash != row.Capability
                || profile.PhysicalEndpoint != row.Endpoint
                || !StringComparer.OrdinalIgnoreCase.Equals(profile.DriverHardwareId, row.HardwareId)))
                throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("Vm.Models.ArrayChanged"));
        }
    }

    /// <summary>
    /// Every selected printer starts at zero reserved impressions with a neutral metric, so the
    /// preview reflects load only from this batch.
    /// </summary>
    private IReadOnlyDictionary<Guid, string> PlanPreviewDevices(BatchPreview preview)
    {
        var printers = preview.SelectedPrinters.ToDictionary(printer => printer.PrinterId, printer => new
        PrinterSchedulingSnapshot(printer.PrinterId, printer.IsOnline, 0, 0, new PrinterMetric(printer.PrinterId, 0, PrinterMetric.DefaultRate, null), 0),
            StringComparer.OrdinalIgnoreCase);
        var assignments = new Dictionary<Guid, string>();
        // Jobs sharing source, copy range and unit key form one group and are all placed on one
        // printer.
        foreach (var range in preview.ChildJobs.GroupBy(job => (job.SourceId, job.CopyStart, job.CopyCount, job.Unit?.Key)))
        {
            var representative = range.First();
            var cost = range.Sum(job => job.EstimatedImpressions);
            // The scheduler sees only the representative, so each candidate's load is raised by
            // the rest of the group. Example: jobs of 10, 20 and 30 impressions with the 10 as
            // representative give cost 60 and +50 per candidate; checked throws OverflowException
            // instead of wrapping.
            var assignment = _scheduler.SelectPrinter(representative, printers.Values.Select(printer => printer with
            {
                ReservedImpressions = checked(printer.ReservedImpressions + cost - representative.EstimatedImpressions)
            }).ToArray());
            // The full cost is then added to the chosen printer's running total, so later groups
            // see it. A PrinterId outside the selection would throw KeyNotFoundException here.
            var selected = printers[assignment.PrinterId];
            printers[selected.PrinterId] = selected with { ReservedImpressions = checked(selected.ReservedImpressions + cost) };
            // Add throws if a job id appears twice.
            foreach (var job in range) assignments.Add(job.Id, selected.PrinterId);
        }
        return assignments;
    }

    public string DataDirectory => _paths.RootDirectory;
    public string ProductVersion => ClientVersion;
    public string ProductVersionLabel => PrintSplitter.Domain.Localization.SR.Get("Xaml.Bind.VersionPrefix") + ProductVersion;
    public string OfficialWebsite => OfficialWebsiteUrl;
    /// <summary>
    /// Falls back to ProductVersion when the assembly has no file version attribute.
    /// </summary>
    public string ProductBuild => typeof(MainViewModel).Assembly
        .GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>()?.Version ?? ProductVersion;
    public string ProductBuildLabel => PrintSplitter.Domain.Localization.SR.Get("Xaml.Bind.BuildPrefix") + ProductBuild;
    public string DefaultPaper
    {
        get => _defaultPaper;
        set => SetDraftProperty(ref _defaultPaper, value, nameof(DefaultPaper));
    }
    public Choice<DuplexMode> DefaultDuplex
    {
        get => _defaultDuplex;
        set => SetDraftProperty(ref _defaultDuplex, value, nameof(DefaultDuplex));
    }
    public Choice<PrintColorMode> DefaultColor
    {
        get => _defaultColor;
        set => SetDraftProperty(ref _defaultColor, value, nameof(DefaultColor));
    }
    public string DefaultPrinterId
    {
        get => _defaultPrinterId;
        set
        {
            // Null is ignored, keeping the current default printer when a binding clears the
            // value.
            if (value is not null) SetDraftProperty(ref _defaultPrinterId, value, nameof(DefaultPrinterId));
        }
    }
    public string SettingsStatus
    {
        get => _settingsStatus;
        private set => SetProperty(ref _settingsStatus, value);
    }
    public string BatchStorageSummary
    {
        get => _batchStorageSummary;
        private set => SetProperty(ref _batchStorageSummary, value);
    }
    public string BatchCleanupStatus
    {
        get => _batchCleanupStatus;
        private set => SetProperty(ref _batchCleanupStatus, value);
    }
    public IReadOnlyList<LanguageOption> LanguageOptions
    {
        get => _languageOptions;
        private set => SetProperty(ref _languageOptions, value);
    }
    public string SelectedLanguageCode
    {
        get => _selectedLanguageCode;
        set
        {
            // Blank values are ignored. The value is normalized before comparison, so an
            // equivalent spelling of the current code does nothing; a real change is applied
            // unless suppressed, and the task is not awaited.
            if (string.IsNullOrWhiteSpace(value)) return;
            var normalized = AppLocalization.NormalizePreference(value);
            if (!SetProperty(ref _selectedLanguageCode, normalized) || _suppressLanguageChange) return;
            _ = ApplyLanguageSelectionAsync(normalized);
        }
    }
    public string LanguageStatus
    {
        get => _languageStatus;
        private set => SetProperty(ref _languageStatus, value);
    }
    /// <summary>
    /// Allowed while editable and either usage is not yet known (null) or at least one batch is
    /// reclaimable.
    /// </summary>
    public bool CanCleanupCompletedBatches
        => CanEditDraft && _batchStorageUsage is null or { ReclaimableBatchCount: > 0 };
    public IReadOnlyList<Choice<string>> DefaultPrinterOptions
    {
        get => _defaultPrinterOptions;
        private set => SetProperty(ref _defaultPrinterOptions, value);
    }
    public ICommand OpenSettingsPageCommand { get; private set; }
    public ICommand OpenOfficialWebsiteCommand { get; private set; }
    public ICommand SavePrintDefaultsCommand { get; private set; }
    public ICommand ReadDefaultPrinterOptionsCommand { get; private set; }
    public ICommand OpenDataDirectoryCommand { get; private set; }
    public ICommand RefreshBatchStorageCommand { get; private set; }
    public ICommand CleanupCompletedBatchesCommand { get; private set; }
    /// <summary>
    /// Both locations sit beside the database file.
    /// </summary>
    private string PrintDefaultsPath => Path.Combine(Path.GetDirectoryName(_paths.DatabasePath)!, "print-defaults.json");
    private string LanguagePreferenceDirectory => Path.GetDirectoryName(_paths.DatabasePath)!;

    /// <summary>
    /// The language is applied and options relabelled before saving, so the interface switches even
    /// if saving fails; the display name comes from the refreshed options, else the raw code. Only
    /// IO and access errors are reported in LanguageStatus, others fault the discarded task.
    /// </summary>
    private async Task ApplyLanguageSelectionAsync(string preference)
    {
        AppLocalization.ApplyLanguage(preference);
        RefreshLocalizedSettingsOptions();
        var displayName = LanguageOptions.FirstOrDefault(x => string.Equals(x.Code, preference, StringComparison.OrdinalIgnoreCase))?.DisplayName
                          ?? preference;
        try
        {
            // ConfigureAwait(true) resumes on the captured UI context before LanguageStatus is
            // set.
            await LanguagePreferenceStore.SaveAsync(LanguagePreferenceDirectory, preference).ConfigureAwait(true);
            LanguageStatus = PrintSplitter.Domain.Localization.SR.Format("Settings.LanguageSaved", displayName);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LanguageStatus = PrintSplitter.Domain.Localization.SR.Format("Settings.LanguageSaveFailed", exception.Message);
        }
    }

}
