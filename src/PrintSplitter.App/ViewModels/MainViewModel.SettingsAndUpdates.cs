/*
 * Handles the settings page, batch storage cleanup, update checking and preparation, the pause
 * before shutdown, and the drag-and-drop and wizard display state of the main view model.
 * InitializeSettingsCommands and InitializeUpdateCatalog create the commands. These route work
 * through RunAsync or FeedbackOperation and are enabled through the Can* properties. Print
 * defaults flow from a JSON file into _printDefaults, then into the Default* picker properties and
 * the Selected* draft properties. An update check stores a catalog tagged with
 * _updateCatalogGeneration, and preparation keeps a downloaded package only while that generation
 * and the license binding are unchanged. Storage usage is cached in _batchStorageUsage and
 * re-inspected before and after each cleanup.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Infrastructure;
using PrintSplitter.Rendering;
using PrintSplitter.WindowsPrinting;

namespace PrintSplitter.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// After a language switch, re-raises change notifications for every localized property so
    /// bindings read their text again from SR. The flag stays set for the whole refresh, and the
    /// finally clears it even if a notification handler throws.
    /// </summary>
    private void RefreshLocalizedSettingsOptions()
    {
        _suppressLanguageChange = true;
        try
        {
            var preference = Domain.Localization.AppLocalization.CurrentPreference;
            LanguageOptions = Domain.Localization.AppLocalization.GetSupportedLanguageOptions();
            // Writes the backing field rather than the property, so SelectedLanguageCode's setter
            // logic is bypassed. The notification on the next line still moves the picker to the
            // current preference.
            _selectedLanguageCode = preference;
            OnPropertyChanged(nameof(SelectedLanguageCode));

            OnPropertyChanged(nameof(WorkspaceTitle));
            OnPropertyChanged(nameof(WizardTitle));
            OnPropertyChanged(nameof(WizardHelp));
            OnPropertyChanged(nameof(WizardNextLabel));
            OnPropertyChanged(nameof(WizardStepBadge));
            OnPropertyChanged(nameof(DragDropHeadline));
            OnPropertyChanged(nameof(DragDropSubtext));
            OnPropertyChanged(nameof(ModeSafetyText));
            OnPropertyChanged(nameof(WorkflowSourceState));
            OnPropertyChanged(nameof(WorkflowPrinterState));
            OnPropertyChanged(nameof(WorkflowPreviewState));
            OnPropertyChanged(nameof(PrinterSelectionSummary));
            OnPropertyChanged(nameof(QueueBatchName));
            OnPropertyChanged(nameof(QueueBatchStatus));
            OnPropertyChanged(nameof(QueueStartLabel));
            OnPropertyChanged(nameof(QueueOutputNotice));
            OnPropertyChanged(nameof(QueueSummary));
            OnPropertyChanged(nameof(AttentionSummary));
            OnPropertyChanged(nameof(PickupBatchName));
            OnPropertyChanged(nameof(PickupSummary));
            OnPropertyChanged(nameof(PlanSummary));
            OnPropertyChanged(nameof(PlanWarnings));
            OnPropertyChanged(nameof(AssemblyInstructions));
            OnPropertyChanged(nameof(AssemblyStatus));
            OnPropertyChanged(nameof(PrinterModelVersion));
            OnPropertyChanged(nameof(PrinterModelLastCheck));
            OnPropertyChanged(nameof(ProductVersionLabel));
            OnPropertyChanged(nameof(ProductBuildLabel));
            NotifyCapabilityState();
            RefreshMcpLocalizedText();
        }
        finally { _suppressLanguageChange = false; }
    }

    #region Default Settings

    /// <summary>
    /// Duplex and color start at the first option so the pickers are never empty.
    /// LoadPrintDefaultsAsync overwrites them only when a saved file passes validation.
    /// </summary>
    private void InitializeSettingsCommands()
    {
        DefaultDuplex = DuplexOptions[0];
        DefaultColor = ColorOptions[0];
        OpenSettingsPageCommand = new RelayCommand(() =>
        {
            SelectedTabIndex = 10;
            // Load the printer list lazily the first time the page is opened.
            if (!_printerOptionsLoaded && ReadDefaultPrinterOptionsCommand.CanExecute(null))
            {
                // The return means a first opening only reads printers. Storage usage is inspected
                // on a later opening if _batchStorageUsage is still null.
                ReadDefaultPrinterOptionsCommand.Execute(null);
                return;
            }
            // ApplyBatchStorageUsage fills this cache, so once any inspection has run, opening the
            // page no longer re-inspects storage.
            if (_batchStorageUsage is null && RefreshBatchStorageCommand.CanExecute(null))
            {
                RefreshBatchStorageCommand.Execute(null);
            }
        });
        OpenOfficialWebsiteCommand = new RelayCommand(() => OpenShellTarget(
            OfficialWebsiteUrl, Domain.Localization.SR.Get("Vm.Settings.OpenWebsiteFailed")));
        // Save and read are gated on CanEditDraft, refresh on the UI not being sealed or busy, and
        // cleanup on CanCleanupCompletedBatches. NotifySettingsState re-raises CanExecuteChanged
        // for all four.
        SavePrintDefaultsCommand = new AsyncRelayCommand(() => RunAsync(SavePrintDefaultsAsync), () => CanEditDraft);
        ReadDefaultPrinterOptionsCommand = new AsyncRelayCommand(() => RunAsync(ReadDefaultPrinterOptionsAsync), () => CanEditDraft);
        OpenDataDirectoryCommand = new RelayCommand(OpenDataDirectory);
        RefreshBatchStorageCommand = new AsyncRelayCommand(
            () => RunAsync(RefreshBatchStorageAsync), () => !UiAdmissionSealed && !IsBusy);
        CleanupCompletedBatchesCommand = new AsyncRelayCommand(
            () => RunAsync(CleanupCompletedBatchesAsync), () => CanCleanupCompletedBatches);
    }

    /// <summary>
    /// A missing file is silently ignored and the first-option defaults stay in place. A file over
    /// 16 * 1024 = 16384 bytes is not parsed and counts as invalid, like a null result or values
    /// outside the option lists. Every such failure only sets the load-failed status.
    /// </summary>
    private async Task LoadPrintDefaultsAsync()
    {
        try
        {
            await using var file = File.OpenRead(PrintDefaultsPath);
            var loaded = file.Length <= 16 * 1024
                ? await JsonSerializer.DeserializeAsync<PrintDefaults>(file)
                : null;
            // Validation runs before any field is assigned, so a rejected file changes nothing.
            // The Single calls below cannot fail for lack of a match, because ValidPrintDefaults
            // has found one.
            if (loaded is null || !ValidPrintDefaults(loaded))
            {
                throw new InvalidDataException();
            }
            _printDefaults = loaded;
            DefaultPaper = loaded.Paper;
            DefaultDuplex = DuplexOptions.Single(option => option.Value == loaded.Duplex);
            DefaultColor = ColorOptions.Single(option => option.Value == loaded.Color);
            DefaultPrinterId = loaded.PrinterId ?? "";
            // Seed the saved id immediately so the picker never shows an unset value before
            // the physical printer list has been read.
            SetDefaultPrinterOptions(Array.Empty<Choice<string>>());
            ApplyPrintDefaults();
        }
        catch (FileNotFoundException) { }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or JsonException)
        {
            SettingsStatus = Domain.Localization.SR.Get("Vm.Settings.LoadDefaultsFailed");
        }
    }

    /// <summary>
    /// Load and save share this check, so a file written by save also passes on reload. Paper must
    /// be in PaperOptions, and duplex and color must match an option value. The printer id must be
    /// null or at most 512 characters, so an id of 513 characters fails.
    /// </summary>
    private bool ValidPrintDefaults(PrintDefaults defaults)
    {
        return PaperOptions.Contains(defaults.Paper)
            && DuplexOptions.Any(option => option.Value == defaults.Duplex)
            && ColorOptions.Any(option => option.Value == defaults.Color)
            && (defaults.PrinterId?.Length ?? 0) <= 512;
    }

    /// <summary>
    /// An empty DefaultPrinterId is stored as null, matching load, which maps null back to "".
    /// Invalid values throw before any file is touched.
    /// </summary>
    private async Task SavePrintDefaultsAsync()
    {
        var defaults = new PrintDefaults(DefaultPaper, DefaultDuplex.Value, DefaultColor.Value,
            string.IsNullOrEmpty(DefaultPrinterId) ? null : DefaultPrinterId);
        if (!ValidPrintDefaults(defaults))
        {
            throw new InvalidDataException(Domain.Localization.SR.Get("Vm.Settings.InvalidDefaults"));
        }
        // The data is written to a uniquely named temp file beside the target and then moved over
        // it, so a failed write leaves the previous defaults file intact. CreateNew makes a clash
        // with an existing name fail instead of overwriting it.
        var temporary = PrintDefaultsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(file, defaults);
                // Flushed inside the using block so all bytes are written and the handle is closed
                // before File.Move runs.
                await file.FlushAsync();
            }
            File.Move(temporary, PrintDefaultsPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temp name no longer exists. This delete only removes a
            // leftover from a failed write or move.
            if (File.Exists(temporary)) { File.Delete(temporary); }
        }
        // The in-memory defaults change only after the file is in place. If anything above throws,
        // _printDefaults keeps its old values.
        _printDefaults = defaults;
        // New defaults reach the draft only when no sources are loaded, so a job in progress keeps
        // its paper, duplex, color and printer choices.
        if (!HasSources) { ApplyPrintDefaultsToEmptyDraft(); }
        SettingsStatus = Domain.Localization.SR.Get("Vm.Settings.DefaultsSaved");
    }

    /// <summary>
    /// Copies the saved paper, duplex and color into the draft. Printer selection is left to
    /// ApplyPrintDefaultsToEmptyDraft.
    /// </summary>
    private void ApplyPrintDefaults()
    {
        SelectedPaper = _printDefaults.Paper;
        SelectedDuplex = DuplexOptions.Single(option => option.Value == _printDefaults.Duplex);
        SelectedColor = ColorOptions.Single(option => option.Value == _printDefaults.Color);
    }

    private void ApplyPrintDefaultsToEmptyDraft()
    {
        ApplyPrintDefaults();
        var preferredPrinterId = PreferredPrinterIdForMode;
        foreach (var printer in Printers)
        {
            // Without a preferred id, every printer is selected in Simulation mode and none in
            // other modes. With one, only printers whose id matches ignoring case are selected;
            // for example, preferred "abc" selects a printer whose id is "ABC".
            printer.IsSelected = preferredPrinterId is null
                ? SelectedMode.Value == OperatorMode.Simulation
                : MatchesPrinter(printer.Id, preferredPrinterId);
        }
    }

    /// <summary>
    /// Returns the saved printer id only in simulation-only operation or in WindowsPrinters mode.
    /// In any other mode it returns null, which ApplyPrintDefaultsToEmptyDraft treats as having no
    /// preference.
    /// </summary>
    private string? PreferredPrinterIdForMode
    {
        get
        {
            if (!_simulationOnly && SelectedMode.Value != OperatorMode.WindowsPrinters) { return null; }
            return _printDefaults.PrinterId;
        }
    }

    private static bool MatchesPrinter(string id, string preferredId)
    {
        return string.Equals(id, preferredId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Queries the simulated or the Windows capability provider, depending on _simulationOnly. It
    /// drops virtual printers and appends the offline suffix to the labels of offline ones. The
    /// loaded flag is set even for an empty list, so opening the page does not read the printers
    /// again.
    /// </summary>
    private async Task ReadDefaultPrinterOptionsAsync()
    {
        IPrinterCapabilityProvider provider = _simulationOnly ? _simulatedCapabilities : _windowsCapabilities;
        var printers = await provider.GetPrintersAsync();
        // The manual choice is added first by SetDefaultPrinterOptions.
        SetDefaultPrinterOptions(printers
            .Where(printer => !printer.IsVirtual)
            .Select(printer => new Choice<string>(printer.DisplayName + (printer.IsOnline ? "" : Domain.Localization.SR.Get("Vm.Settings.OfflineSuffix")), printer.PrinterId)));
        _printerOptionsLoaded = true;
        // The warning appears when no non-virtual printer is online, including when none was found
        // at all.
        if (!printers.Any(printer => !printer.IsVirtual && printer.IsOnline))
        {
            SettingsStatus = Domain.Localization.SR.Get("Vm.Settings.NoOnlinePrinters");
        }
    }

    private void SetDefaultPrinterOptions(IEnumerable<Choice<string>> printers)
    {
        // Keep the manual choice first, then replace the list in one assignment.
        // This is called both when lazy printer probing completes and when saved defaults
        // are loaded, so the same combo box can repopulate without duplicate VM plumbing.
        var currentId = DefaultPrinterId;
        var list = new List<Choice<string>> { new(Domain.Localization.SR.Get("Vm.Settings.ManualPrinterChoice"), "") };
        list.AddRange(printers);
        // This comparison is ordinal, unlike MatchesPrinter, so a saved id that differs from a
        // detected one only by case gets its own not-detected entry.
        if (!string.IsNullOrEmpty(currentId)
            && !list.Any(option => option.Value == currentId))
        {
            // Keeps an undetected saved id selectable instead of leaving the combo box blank.
            list.Add(new Choice<string>(Domain.Localization.SR.Format("Vm.Settings.NotDetectedSuffix", currentId), currentId));
        }
        DefaultPrinterOptions = list;
        // Raised after the list is replaced, so the binding matches the current id against the new
        // options.
        OnPropertyChanged(nameof(DefaultPrinterId));
    }

    private void OpenDataDirectory()
    {
        // Checks that the folder exists first, so a missing folder gets a specific message instead
        // of a shell error.
        if (!Directory.Exists(DataDirectory))
        {
            _dialogs.ShowError(Domain.Localization.SR.Get("Vm.Settings.OpenDataDirFailedTitle"),
                Domain.Localization.SR.Get("Vm.Settings.DataDirUnavailable"));
            return;
        }
        OpenShellTarget(DataDirectory, Domain.Localization.SR.Get("Vm.Settings.OpenDataDirFailedTitle"));
    }

    /// <summary>
    /// Opens a path or URL through shell execution with the "open" verb. Launch failures of the
    /// three listed kinds show errorTitle with the exception text, and any other exception
    /// propagates. The returned process object is only disposed.
    /// </summary>
    private void OpenShellTarget(string target, string errorTitle)
    {
        try
        {
            using var process = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true, Verb = "open" });
        }
        catch (Exception exception) when (exception is IOException or System.ComponentModel.Win32Exception
            or InvalidOperationException)
        {
            _dialogs.ShowError(errorTitle, exception.Message);
        }
    }

    private async Task RefreshBatchStorageAsync()
    {
        var cleanup = new BatchStorageCleanupService(_paths, _store);
        // The current batch id is passed as retained only while an execution is active; otherwise
        // null is passed.
        var retainedBatchId = _activeExecution is null ? null : _currentBatchId;
        var usage = await cleanup.InspectAsync(retainedBatchId);
        ApplyBatchStorageUsage(usage);
    }

    /// <summary>
    /// Refuses while an execution runs. It then shows the current usage, stops with a status if
    /// nothing is reclaimable, and asks for confirmation with the batch count and size. After
    /// cleanup it re-inspects, so the summary reflects the disk rather than subtracted totals.
    /// </summary>
    private async Task CleanupCompletedBatchesAsync()
    {
        if (_activeExecution is not null)
        {
            throw new DomainValidationException(Domain.Localization.SR.Get("Vm.Settings.CleanupBlockedWhileRunning"));
        }
        var cleanup = new BatchStorageCleanupService(_paths, _store);
        // No batch is retained here, because the check above has already ruled out an active
        // execution.
        var before = await cleanup.InspectAsync();
        ApplyBatchStorageUsage(before);
        if (before.ReclaimableBatchCount == 0)
        {
            BatchCleanupStatus = Domain.Localization.SR.Get("Vm.Settings.CleanupNoneAvailable");
            return;
        }
        var message = Domain.Localization.SR.Format("Vm.Settings.CleanupConfirmMsg",
            before.ReclaimableBatchCount,
            BatchStorageCleanupService.FormatBytes(before.ReclaimableBytes));
        if (!_dialogs.Confirm(Domain.Localization.SR.Get("Vm.Settings.CleanupConfirmTitle"), message))
        {
            BatchCleanupStatus = Domain.Localization.SR.Get("Vm.Settings.CleanupCancelled");
            return;
        }
        var result = await cleanup.CleanupCompletedBatchesAsync();
        var after = await cleanup.InspectAsync();
        ApplyBatchStorageUsage(after);
        var status = Domain.Localization.SR.Format("Vm.Settings.CleanupDone",
            result.CleanedBatchCount,
            BatchStorageCleanupService.FormatBytes(result.FreedBytes));
        // Suffixes are appended only for non-zero counts. For example, 3 batches cleaned with 1
        // locked batch gives the done text followed by the skipped-locked text.
        if (result.SkippedLockedCount > 0)
        {
            status += Domain.Localization.SR.Format("Vm.Settings.CleanupSkippedLocked", result.SkippedLockedCount);
        }
        if (result.ProtectedBatchCount > 0)
        {
            status += Domain.Localization.SR.Format("Vm.Settings.CleanupProtected", result.ProtectedBatchCount);
        }
        BatchCleanupStatus = status;
        // The same text goes to both the settings page status and the general StatusMessage.
        StatusMessage = status;
    }

    /// <summary>
    /// Caching the usage also stops the settings page from re-inspecting on later openings. Zero
    /// batch directories shows the empty text instead of a summary of zeros.
    /// </summary>
    private void ApplyBatchStorageUsage(BatchStorageUsage usage)
    {
        _batchStorageUsage = usage;
        BatchStorageSummary = usage.TotalBatchDirectories == 0
            ? Domain.Localization.SR.Get("Vm.Settings.StorageEmpty")
            : Domain.Localization.SR.Format("Vm.Settings.StorageSummary",
                BatchStorageCleanupService.FormatBytes(usage.TotalBytes),
                usage.TotalBatchDirectories,
                BatchStorageCleanupService.FormatBytes(usage.ReclaimableBytes),
                usage.ReclaimableBatchCount,
                usage.ProtectedBatchCount);
        NotifySettingsState();
    }

    /// <summary>
    /// Each as-cast skips a command that is still null or is not an AsyncRelayCommand.
    /// </summary>
    private void NotifySettingsState()
    {
        OnPropertyChanged(nameof(CanCleanupCompletedBatches));
        (SavePrintDefaultsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ReadDefaultPrinterOptionsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (RefreshBatchStorageCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (CleanupCompletedBatchesCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        NotifyMcpState();
    }

    /// <summary>
    /// The active execution, its task, the backup task, the batch id and the pending operations are
    /// copied into locals first. Field changes during the awaits therefore do not change which work
    /// is paused and awaited. Pausing happens only when both a batch id and an execution exist.
    /// </summary>
    public async Task PauseForShutdownAsync()
    {
        var execution = _activeExecution;
        var executionTask = _activeExecutionTask;
        var printBackupTask = _activePrintBackupTask;
        var batchId = _currentBatchId;
        var operations = CaptureShutdownOperations();
        await PrintSplitter.App.Services.PrintShutdownCoordinator.AwaitBusinessCheckpointAsync(
            () => batchId is { } id && execution is not null
                ? execution.PauseAsync(id)
                : Task.CompletedTask,
            executionTask);
        // The backup task and the captured operations are awaited after the checkpoint and in that
        // order. ConfigureAwait(true) resumes on the UI context before StatusMessage is set.
        if (printBackupTask is not null) { await printBackupTask.ConfigureAwait(true); }
        await ConsumeShutdownOperationsAsync(operations).ConfigureAwait(true);
        StatusMessage = Domain.Localization.SR.Get("Vm.Shutdown.Starting");
    }

    /// <summary>
    /// These three setters let the shutdown caller report its waiting, blocked and returned states;
    /// each changes only StatusMessage.
    /// </summary>
    public void ReportShutdownWaiting()
    {
        StatusMessage = Domain.Localization.SR.Get("Vm.Shutdown.Waiting");
    }

    public void ReportShutdownBlocked()
    {
        StatusMessage = Domain.Localization.SR.Get("Vm.Shutdown.Blocked");
    }

    public void ReportShutdownReturned()
    {
        StatusMessage = Domain.Localization.SR.Get("Vm.Shutdown.Returned");
    }
    #endregion

    #region Product version, update and print-defaults state

    /// <summary>
    /// The operator's download consent. CanPrepareUpdate requires it, and ClearUpdateCatalog resets
    /// it.
    /// </summary>
    private bool _updateDownloadConfirmed;
    private string _updateCatalogStatus = Domain.Localization.SR.Get("Vm.Updates.NotChecked");

    public bool UpdateDownloadConfirmed
    {
        get => _updateDownloadConfirmed;
        set
        {
            // SetProperty returns false when the value is unchanged, so re-assigning the same
            // value neither cancels nor notifies. The Cancel call is guarded because the
            // cancellation source may already be disposed.
            if (!SetProperty(ref _updateDownloadConfirmed, value)) { return; }
            // Withdrawing the explicit download consent cancels a preparation that is still running.
            if (!value && _updatePreparationActive)
            {
                try { _feedbackOperationCancellation?.Cancel(); }
                catch (ObjectDisposedException) { }
            }
            NotifyUpdatePreparation();
        }
    }

    public string UpdateCatalogStatus
    {
        get => _updateCatalogStatus;
        private set => SetProperty(ref _updateCatalogStatus, value);
    }

    public ICommand CheckUpdatesCommand { get; private set; } = null!;
    public ICommand PrepareUpdateCommand { get; private set; } = null!;

    /// <summary>
    /// Checking is offered only when the activation client implements the catalog transport.
    /// </summary>
    public bool CanCheckUpdates =>
        CanManageFeedback && _activation?.Client is IControlledUpdateCatalogTransport;

    /// <summary>
    /// Every condition must hold: feedback management is allowed, no staging cleanup has failed,
    /// consent is given, and nothing is prepared yet. There must also be an unexpired catalog with
    /// an offer, a download-capable client, and a signer pin of exactly 40 hex characters, so 39
    /// characters or a 'g' fail. The expiry test reads the clock, so the result can turn false
    /// without any property change.
    /// </summary>
    public bool CanPrepareUpdate =>
        CanManageFeedback &&
        !_updateCleanupFailed && UpdateDownloadConfirmed && _preparedUpdate is null &&
        _currentUpdateCatalog?.Offer is not null &&
        _currentUpdateCatalog.ExpiresAtUtc > DateTimeOffset.UtcNow &&
        _activation?.Client is IControlledUpdateDownloadTransport &&
        _activation.UpdateSignerThumbprint is { Length: 40 } pin &&
        pin.All(Uri.IsHexDigit);

    private void NotifyUpdatePreparation()
    {
        OnPropertyChanged(nameof(CanPrepareUpdate));
        (PrepareUpdateCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Incrementing the generation makes an in-flight check or preparation discard its result when
    /// it compares generations. The staged package is detached from the field before disposal, so a
    /// dispose that throws never leaves it recorded as prepared.
    /// </summary>
    private void ClearUpdateCatalog()
    {
        _updateCatalogGeneration++;
        _currentUpdateCatalog = null;
        // Clearing consent here also cancels a running preparation through the setter.
        UpdateDownloadConfirmed = false;
        var staged = _preparedUpdate;
        _preparedUpdate = null;
        DisposeUpdatePackage(staged);
        NotifyUpdatePreparation();
        UpdateCatalogStatus = _updateCleanupFailed
            ? Domain.Localization.SR.Get("Vm.Updates.CleanupFailed")
            : Domain.Localization.SR.Get("Vm.Updates.RecheckPrompt");
    }

    /// <summary>
    /// Only IO and access errors are caught and recorded; other exceptions propagate.
    /// </summary>
    private void DisposeUpdatePackage(StagedUpdatePackage? package)
    {
        try { package?.Dispose(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A staging folder that is still locked or read-only is a condition the operator
            // can act on and which they need to know about before downloading again.
            _updateCleanupFailed = true;
            UpdateCatalogStatus = Domain.Localization.SR.Get("Vm.Updates.CleanupFailed");
            NotifyUpdatePreparation();
        }
    }

    /// <summary>
    /// InitializePrintBackup runs first. The view model then watches its own LicenseStatus and
    /// LicenseConsentAccepted, and any change to either discards the catalog and any prepared
    /// package.
    /// </summary>
    private void InitializeUpdateCatalog()
    {
        InitializePrintBackup();
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(LicenseStatus) or nameof(LicenseConsentAccepted))
            {
                ClearUpdateCatalog();
            }
        };
        PrepareUpdateCommand = new AsyncRelayCommand(PrepareUpdateAsync, () => CanPrepareUpdate);
        CheckUpdatesCommand = new AsyncRelayCommand(() => FeedbackOperation(async ct =>
        {
            // Clearing first bumps the generation; the new value is captured right after as the
            // tag for this check.
            ClearUpdateCatalog();
            var generation = _updateCatalogGeneration;
            // Set before any awaited work, so an early return or exception leaves the incomplete
            // text showing.
            UpdateCatalogStatus = Domain.Localization.SR.Get("Vm.Updates.CheckIncomplete");
            if (_activation?.Client is not IControlledUpdateCatalogTransport transport) { return; }
            var binding = await FeedbackBinding(ct);
            using var identity = await new WindowsDeviceIdentityStore(_paths.RootDirectory).LoadAsync(ct);
            // Compare the durable device hash with the bound one before asking for the catalog.
            UpdateCatalogResponse result;
            // A device hash that differs from the bound one stops the check before the catalog is
            // requested.
            if (identity.DeviceKeyHash != binding.DeviceKeyHash)
            {
                throw new DomainValidationException("UPDATE_ACCOUNT_CHANGED");
            }
            result = await transport.QueryUpdateCatalogAsync(identity, binding.GrantId, ClientVersion, ct);
            // Check for unsettled print work before accepting an offer so the operator is
            // warned while the decision is still theirs to make.
            var hasUnsettledPrintWork = await _store.HasUnsettledPrintWorkAsync(ct);
            // After the awaits, a changed binding or a newer generation means the license or
            // catalog moved on meanwhile. The result is then dropped without a status change.
            ct.ThrowIfCancellationRequested();
            if (await FeedbackBinding(ct) != binding || generation != _updateCatalogGeneration) { return; }
            // An already expired catalog is rejected instead of stored, since CanPrepareUpdate
            // could never accept it.
            if (result.ExpiresAtUtc <= DateTimeOffset.UtcNow)
            {
                throw new DomainValidationException("UPDATE_CATALOG_EXPIRED");
            }
            // The catalog is stored before the status is written, so CanPrepareUpdate re-evaluates
            // against it at once.
            _currentUpdateCatalog = result;
            NotifyUpdatePreparation();
            var offer = result.Offer;
            UpdateCatalogStatus = offer is null
                ? Domain.Localization.SR.Format("Vm.Updates.NoUpdateFound", ClientVersion)
                : Domain.Localization.SR.Format("Vm.Updates.OfferFound",
                    ClientVersion, offer.Version, result.ExpiresAtUtc.ToLocalTime().ToString("HH:mm:ss"));
            if (offer is not null)
            {
                // The print-work note is added only when there is an offer to decide on.
                UpdateCatalogStatus += hasUnsettledPrintWork
                    ? Domain.Localization.SR.Get("Vm.Updates.ActiveJobsWarning")
                    : Domain.Localization.SR.Get("Vm.Updates.NoActiveJobsNote");
            }
        }), () => CanCheckUpdates);
    }

    /// <summary>
    /// The download and its checks run in DownloadUpdateAsync inside a feedback operation, so
    /// withdrawing the download consent cancels them through that operation's token.
    /// </summary>
    private async Task PrepareUpdateAsync()
    {
        if (!CanPrepareUpdate) { return; }
        await FeedbackOperation(DownloadUpdateAsync);
    }
    #endregion

    #region UX (swap page, drop, wizard, safety)

    public static string AutoOptionLabel => Domain.Localization.SR.Get("Vm.Ux.AutoOptionLabel");
    /// <summary>
    /// True only in WindowsPrinters mode.
    /// </summary>
    public bool IsPhysicalPrintMode => SelectedMode.Value == OperatorMode.WindowsPrinters;

    private bool _isDragOver;
    /// <summary>
    /// The headline and subtext are computed from this flag, so their notifications are raised only
    /// when the value actually changes.
    /// </summary>
    public bool IsDragOver
    {
        get => _isDragOver;
        set
        {
            if (SetProperty(ref _isDragOver, value))
            {
                OnPropertyChanged(nameof(DragDropHeadline));
                OnPropertyChanged(nameof(DragDropSubtext));
            }
        }
    }

    public string DragDropHeadline => IsDragOver
        ? Domain.Localization.SR.Get("Vm.Ux.DragOverHeadline")
        : Domain.Localization.SR.Get("Vm.Ux.DragIdleHeadline");

    public string DragDropSubtext => IsDragOver
        ? Domain.Localization.SR.Get("Vm.Ux.DragOverSub")
        : Domain.Localization.SR.Get("Vm.Ux.DragIdleSub");

    private StatusSeverity _statusSeverity = StatusSeverity.Info;
    public StatusSeverity StatusSeverity
    {
        get => _statusSeverity;
        private set => SetProperty(ref _statusSeverity, value);
    }

    /// <summary>
    /// Wizard progress is hidden in advanced mode.
    /// </summary>
    public bool ShowWizardProgress => !AdvancedMode;
    public int WizardStepNumber => WizardStep + 1;   // 1-based
    public int WizardTotalSteps => 5;
    /// <summary>
    /// WizardStep is zero-based: step 0 gives (0 + 1) * 100 / 5 = 20 percent, and step 4 gives 100
    /// percent.
    /// </summary>
    public double WizardProgressPercent => (WizardStep + 1) * 100.0 / WizardTotalSteps;
    /// <summary>
    /// Uses the one-based step number, so step 0 shows as 1 of 5.
    /// </summary>
    public string WizardStepBadge => Domain.Localization.SR.Format("Vm.Ux.StepBadge", WizardStepNumber, WizardTotalSteps);
    #endregion

}
