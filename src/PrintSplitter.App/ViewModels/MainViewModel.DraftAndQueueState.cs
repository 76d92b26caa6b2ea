/*
 * Holds the main window's draft print settings, source file list, printer pool, queue, attention
 * and history collections, and the commands the operator screens bind to. Every draft setter goes
 * through SetDraftProperty and then calls MarkPreviewDirty when the value actually changed, so any
 * edit to the name, paper, layout, color, finishing, collation, paper source or media type makes
 * the current preview stale. The many Can… properties combine UiAdmissionSealed, IsBusy, the
 * selections and the batch status to decide which commands are available. InitializeAsync must
 * complete once before the model is used: it prepares storage, runs recovery through a gateway
 * that routes between simulated and Windows printers, loads defaults, printers, history and
 * templates, and only then marks the model initialized. Progress values are read under the
 * _progressSync lock.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using PrintSplitter.App.Services;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Infrastructure;
using PrintSplitter.Rendering;
using PrintSplitter.WindowsPrinting;

namespace PrintSplitter.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Copies the pool assessment's suggested safe settings into the draft, but only when a
    /// suggestion exists and the draft is editable; otherwise nothing changes. The orientation,
    /// duplex, color and finishing choices are looked up with Single, so each suggested value must
    /// appear exactly once in its option list or an InvalidOperationException is thrown partway
    /// through.
    /// </summary>
    private void ApplyPoolSafeSettings()
    {
        PrintSettings? suggested = CurrentPoolCapabilityAssessment.SuggestedSafeSettings;
        if (suggested is null || !CanEditDraft) return;
        // The paper size is matched case-insensitively so the list's own spelling is used: a
        // suggested "a4" selects an option "A4". A size that is not in the list is kept exactly as
        // suggested.
        SelectedPaper = PaperOptions.FirstOrDefault(p => string.Equals(p, suggested.PaperSize, StringComparison.OrdinalIgnoreCase))
            ?? suggested.PaperSize;
        SelectedOrientation = OrientationOptions.Single(o => o.Value == suggested.Orientation);
        SelectedDuplex = DuplexOptions.Single(o => o.Value == suggested.Duplex);
        SelectedColor = ColorOptions.Single(o => o.Value == suggested.Color);
        SelectedFinishing = FinishingOptions.Single(o => o.Value == suggested.Finishing);
        Collate = suggested.Collate;
        // A null paper source or media type becomes an empty string, and the setters then pass it
        // through NormalizeOptionalCapabilityInput.
        PaperSource = suggested.PaperSource ?? string.Empty;
        MediaType = suggested.MediaType ?? string.Empty;
        StatusMessage = SR.Get("Vm.Cap.QuickAdaptedStatus");
        // The draft has just changed, so the capability feedback bindings and the apply command's
        // availability are refreshed.
        NotifyCapabilityState();
    }

    /// <summary>
    /// Raises change notifications for the capability feedback properties and asks the apply
    /// command to re-query CanExecute. The "as" cast means a command that is not a RelayCommand is
    /// skipped rather than throwing.
    /// </summary>
    private void NotifyCapabilityState()
    {
        OnPropertyChanged(nameof(HasPoolCapabilityFeedback));
        OnPropertyChanged(nameof(PoolCapabilitySeverity));
        OnPropertyChanged(nameof(PoolCapabilityHeadline));
        OnPropertyChanged(nameof(CanApplyPoolSafeSettings));
        (ApplyPoolSafeSettingsCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
    public UserFeedbackDraftViewModel FeedbackDraft { get; }
    public IPrintShutdownParticipant PrintShutdownParticipant => _windowsGateway;
    public ObservableCollection<SourceItemViewModel> Sources { get; } = [];
    public ObservableCollection<PrinterItemViewModel> Printers { get; } = [];
    public ObservableCollection<PreviewJobViewModel> PreviewJobs { get; } = [];
    public ObservableCollection<QueueJobViewModel> QueueJobs { get; } = [];
    public ObservableCollection<QueueJobViewModel> AttentionJobs { get; } = [];
    public ObservableCollection<HistoryBatchViewModel> History { get; } = [];
    public IReadOnlyList<Choice<OperatorMode>> ModeOptions { get; }
    public IReadOnlyList<Choice<PageOrientation>> OrientationOptions { get; }
    public IReadOnlyList<Choice<DuplexMode>> DuplexOptions { get; }
    public IReadOnlyList<Choice<PrintColorMode>> ColorOptions { get; }
    public IReadOnlyList<Choice<FinishingMode>> FinishingOptions { get; }
    public IReadOnlyList<string> PaperOptions { get; }
    public ICommand OpenCalibrationPageCommand { get; }
    public ICommand OpenActivationPageCommand { get; }
    public ICommand OpenFeedbackPageCommand { get; }
    public ICommand OpenFieldResultsPageCommand { get; }
    public ICommand OpenBackupPageCommand { get; }
    public ICommand AddFilesCommand { get; }
    public ICommand RemoveSourceCommand { get; }
    public ICommand RefreshPrintersCommand { get; }
    public ICommand PreviewCommand { get; }
    public ICommand FreezeCommand { get; }
    public ICommand StartCommand { get; }
    public ICommand PauseCommand { get; }
    public ICommand ResumeCommand { get; }
    public ICommand CancelPendingCommand { get; }
    public ICommand RefreshHistoryCommand { get; }
    public ICommand OpenHistoryCommand { get; }
    public ICommand ExportJsonCommand { get; }
    public ICommand ExportCsvCommand { get; }
    public ICommand ExportAssemblyCommand { get; }
    public ICommand MarkUnknownCompletedCommand { get; }
    public ICommand ReprintUnknownCommand { get; }
    public ICommand SkipUnknownCommand { get; }
    public ICommand ManualReprintCommand { get; }

    public string BatchName
    {
        get => _batchName;
        set
        {
            // Only a real change marks the preview dirty, so renaming the batch makes any existing
            // preview stale.
            if (SetDraftProperty(ref _batchName, value))
                MarkPreviewDirty();
        }
    }

    public SourceItemViewModel? SelectedSource
    {
        get => _selectedSource;
        set
        {
            if (SetProperty(ref _selectedSource, value))
                NotifyUiState();
        }
    }

    public QueueJobViewModel? SelectedQueueJob
    {
        get => _selectedQueueJob;
        set
        {
            if (SetProperty(ref _selectedQueueJob, value))
            {
                // Picking a queue job clears the attention selection, because ResolutionTarget
                // prefers SelectedAttentionJob. Clearing the queue selection leaves the attention
                // selection as it was, and picking an attention job does not clear the queue
                // selection.
                if (value is not null)
                    SelectedAttentionJob = null;
                NotifyUiState();
            }
        }
    }

    public QueueJobViewModel? SelectedAttentionJob
    {
        get => _selectedAttentionJob;
        set
        {
            if (SetProperty(ref _selectedAttentionJob, value))
                NotifyUiState();
        }
    }

    public HistoryBatchViewModel? SelectedHistory
    {
        get => _selectedHistory;
        set
        {
            if (SetProperty(ref _selectedHistory, value)) NotifyUiState();
        }
    }

    public string ResolutionReason
    {
        get => _resolutionReason;
        set
        {
            if (SetProperty(ref _resolutionReason, value)) NotifyUiState();
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value)) NotifyUiState();
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            // Keep the semantic tone beside the existing status line so every page gets consistent feedback.
            if (!SetProperty(ref _statusMessage, value)) return;
            // The severity is recomputed only when the text actually changes, and it is always
            // derived from the new text.
            StatusSeverity = InferStatusSeverity(value);
        }
    }

    public double OverallPercent
    {
        get
        {
            // The lock keeps this read consistent with whatever code updates the value under the
            // same lock.
            lock (_progressSync)
                return _overallPercent;
        }
    }

    public string ProgressText
    {
        get
        {
            lock (_progressSync)
                return _progressText;
        }
    }

    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            // Returning early on an unchanged value avoids raising notifications for the derived
            // navigation index and title.
            if (!SetProperty(ref _selectedTabIndex, value)) return;
            OnPropertyChanged(nameof(PrimaryNavigationIndex));
            OnPropertyChanged(nameof(WorkspaceTitle));
        }
    }

    public int PrimaryNavigationIndex
    {
        // Only tabs 0 to 4 belong to primary navigation. Any other tab reports -1, for example tab
        // 7 gives -1, so no primary item appears selected. Writes outside 0 to 4 are ignored.
        get => SelectedTabIndex is >= 0 and < 5 ? SelectedTabIndex : -1;
        set
        {
            if (value is >= 0 and < 5) SelectedTabIndex = value;
        }
    }

    /// <summary>
    /// Tabs 1 to 10 each have their own title. Tab 0 and any unlisted index fall through to the
    /// default title.
    /// </summary>
    public string WorkspaceTitle => SelectedTabIndex switch
    {
        1 => SR.Get("Xaml.S243"),
        2 => SR.Get("Xaml.S244"),
        3 => SR.Get("Xaml.S245"),
        4 => SR.Get("Xaml.S246"),
        5 => SR.Get("Xaml.S224"),
        6 => SR.Get("Xaml.S234"),
        7 => SR.Get("Xaml.S232"),
        8 => SR.Get("Xaml.S202"),
        9 => SR.Get("Xaml.S228"),
        10 => SR.Get("Xaml.S240"),
        _ => SR.Get("Xaml.S242")
    };
    public bool PreviewCurrent
    {
        get => _previewCurrent;
        private set
        {
            if (SetProperty(ref _previewCurrent, value)) NotifyUiState();
        }
    }

    public string CurrentBatchDisplay => _currentBatchId?.ToString("D") ?? SR.Get("Vm.Main.NoFrozenBatch");
    public string QueueBatchName => string.IsNullOrWhiteSpace(_currentQueueName)
        ? SR.Get("Vm.Main.NoSelectedBatch")
        : _currentQueueName;
    /// <summary>
    /// The verb depends only on Paused (resume) versus any other status (start), and the noun
    /// depends only on the simulation flag. A paused physical queue therefore gets the resume verb
    /// followed by the print noun.
    /// </summary>
    public string QueueStartLabel => (_currentBatchStatus == BatchStatus.Paused
        ? SR.Get("Vm.Main.ResumeVerb") : SR.Get("Vm.Main.StartVerb"))
            + (_currentQueueIsSimulation ? SR.Get("Vm.Main.SimulationNoun") : SR.Get("Vm.Main.PrintNoun"));
    public string QueueOutputNotice => _currentQueueIsSimulation
        ? SR.Get("Vm.Main.QueueNoticeSim")
        : SR.Get("Vm.Main.QueueNoticePhysical");
    /// <summary>
    /// Switch arms are tried in order, so the guarded Frozen arm must stay above the plain Frozen
    /// arm. With that order, a Frozen batch that has an active execution reads as starting, and
    /// otherwise it reads as saved.
    /// </summary>
    public string QueueBatchStatus => _currentBatchStatus switch
    {
        BatchStatus.Frozen when _activeExecution is not null => SR.Get("Vm.Main.QueueStarting"),
        BatchStatus.Frozen => _currentQueueIsSimulation
            ? SR.Get("Vm.Main.QueueSavedSim") : SR.Get("Vm.Main.QueueSavedPhysical"),
        BatchStatus.Running => _currentQueueIsSimulation
            ? SR.Get("Vm.Main.QueueRunningSim") : SR.Get("Vm.Main.QueueRunningPhysical"),
        BatchStatus.Paused => SR.Get("Vm.Main.QueuePaused"),
        BatchStatus.NeedsAttention => SR.Get("Vm.Main.QueueNeedsAttention"),
        BatchStatus.CompletedReported => _currentQueueIsSimulation
            ? SR.Get("Vm.Main.QueueCompletedSim") : SR.Get("Vm.Main.QueueCompletedPhysical"),
        BatchStatus.Cancelled => SR.Get("Vm.Main.QueueCancelled"),
        BatchStatus.Archived => SR.Get("Vm.Main.QueueArchived"),
        _ => SR.Get("Vm.Main.QueueEmptyHint")
    };
    public bool HasSources => Sources.Count > 0;
    public bool HasSelectedPrinters => Printers.Any(item => item.IsSelected);
    public bool HasPreviewJobs => PreviewJobs.Count > 0;
    public bool HasQueueJobs => QueueJobs.Count > 0;
    public bool HasAttentionJobs => AttentionJobs.Count > 0;
    public bool HasHistory => History.Count > 0;
    /// <summary>
    /// Editing and run commands all require that UI admission is not sealed and that nothing is
    /// busy.
    /// </summary>
    public bool CanRemoveSource => !UiAdmissionSealed && !IsBusy && SelectedSource is not null;
    public bool CanPreview => !UiAdmissionSealed && !IsBusy && HasSources && HasSelectedPrinters;
    public bool CanFreeze => !UiAdmissionSealed && !IsBusy && CanFreezeReviewedDraft;
    /// <summary>
    /// A batch can be started only if it has an id and is Frozen, Paused or NeedsAttention. The
    /// or-pattern applies to _currentBatchStatus alone.
    /// </summary>
    public bool CanStart => !UiAdmissionSealed && !IsBusy && _currentBatchId.HasValue
                         && _currentBatchStatus is BatchStatus.Frozen or BatchStatus.Paused or BatchStatus.NeedsAttention;
    public bool CanOpenHistory => !UiAdmissionSealed && !IsBusy && SelectedHistory is not null;
    /// <summary>
    /// Pause and cancel depend only on an active execution, so they stay available while IsBusy is
    /// set.
    /// </summary>
    public bool CanPause => _activeExecution is not null;
    public bool CanCancelPending => _activeExecution is not null;
    private QueueJobViewModel? ResolutionTarget
    {
        get
        {
            // The attention selection wins over the queue selection. The job must belong to the
            // current batch and still be in QueueJobs, so a stale selection from an earlier batch
            // or a removed row yields null.
            QueueJobViewModel? target = SelectedAttentionJob ?? SelectedQueueJob;
            return target is not null && target.Job.BatchId == _currentBatchId && QueueJobs.Contains(target)
                ? target : null;
        }
    }
    /// <summary>
    /// Resolving an unknown job also requires a reason that is not blank.
    /// </summary>
    public bool CanResolveUnknown => !UiAdmissionSealed && !IsBusy && ResolutionTarget?.IsUnknown == true
                                  && !string.IsNullOrWhiteSpace(ResolutionReason);
    /// <summary>
    /// A manual reprint is refused while the batch is Running or Archived, and it also needs a
    /// reason that is not blank.
    /// </summary>
    public bool CanManualReprint => !UiAdmissionSealed && !IsBusy && ResolutionTarget?.CanManualReprint == true
                                 && _currentBatchStatus is not BatchStatus.Running and not BatchStatus.Archived
                                 && !string.IsNullOrWhiteSpace(ResolutionReason);
    public string ManualReprintHint => ResolutionTarget is { CanManualReprint: true } target
        ? SR.Format("Vm.Main.ReprintSelected", target.Sequence, target.FileName, target.Pages)
        : SR.Get("Vm.Main.ReprintSelectHint");
    public bool CanExport => !UiAdmissionSealed && !IsBusy && SelectedHistory is not null;
    public string WorkflowSourceState => HasSources
        ? SR.Format("Vm.Main.ImportedFilesCount", Sources.Count)
        : SR.Get("Vm.Main.WaitingImportFiles");
    public string WorkflowPrinterState => HasSelectedPrinters
        ? SR.Format("Vm.Main.SelectedPrintersCount", Printers.Count(item => item.IsSelected), Printers.Count)
        : SR.Get("Vm.Main.WaitingSelectPrinters");
    public string WorkflowPreviewState => PreviewCurrent
        ? SR.Format("Vm.Main.PreviewValidCount", PreviewJobs.Count)
        : HasPreviewJobs
            ? SR.Get("Vm.Main.PreviewDirtyRefresh")
            : SR.Get("Vm.Main.WaitingPreview");
    /// <summary>
    /// The summary counts selected printers against selectable ones, for example 2 selected out of
    /// 5 that CanSelect. Printers that cannot be selected are left out of both counts.
    /// </summary>
    public string PrinterSelectionSummary => HasSelectedPrinters
        ? SR.Format("Vm.Main.PoolSummarySelected", Printers.Count(item => item.IsSelected), Printers.Count(item => item.CanSelect))
        : SR.Format("Vm.Main.PoolSummaryZero", Printers.Count(item => item.CanSelect));

    public string QueueSummary => HasQueueJobs
        ? SR.Format("Vm.Main.QueueSummaryCount", QueueJobs.Count, AttentionJobs.Count)
        : SR.Get("Vm.Main.QueueSummaryEmpty");

    public string AttentionSummary => HasAttentionJobs
        ? SR.Format("Vm.Main.AttentionCount", AttentionJobs.Count)
        : SR.Get("Vm.Main.AttentionNone");

    public string ModeSafetyText => SelectedMode.Value == OperatorMode.Simulation
        ? SR.Get("Vm.Main.ModeSafetySim")
        : SR.Get("Vm.Main.ModeSafetyPhysical");

    public Choice<OperatorMode> SelectedMode
    {
        get => _selectedMode;
        set
        {
            // A sealed UI silently ignores mode changes. A simulation-only session instead rejects
            // any non-simulation mode by throwing, and it does so before the field is touched.
            if (UiAdmissionSealed) return;
            if (_simulationOnly && value.Value != OperatorMode.Simulation)
                throw new DomainValidationException(SR.Get("Vm.Main.DevSmokeNoPhysical"));
            if (SetProperty(ref _selectedMode, value))
            {
                // A mode change invalidates the preview and reloads the printer list in the
                // background, because CurrentCapabilities and the available printers depend on the
                // mode.
                MarkPreviewDirty();
                OnPropertyChanged(nameof(ModeSafetyText));
                OnPropertyChanged(nameof(IsPhysicalPrintMode));
                RunAsync(() => LoadPrintersAsync());
            }
        }
    }

    public string SelectedPaper
    {
        get => _selectedPaper;
        set { if (SetDraftProperty(ref _selectedPaper, value)) MarkPreviewDirty(); }
    }

    public Choice<PageOrientation> SelectedOrientation
    {
        get => _selectedOrientation;
        set { if (SetDraftProperty(ref _selectedOrientation, value)) MarkPreviewDirty(); }
    }

    public Choice<DuplexMode> SelectedDuplex
    {
        get => _selectedDuplex;
        set { if (SetDraftProperty(ref _selectedDuplex, value)) MarkPreviewDirty(); }
    }

    public Choice<PrintColorMode> SelectedColor
    {
        get => _selectedColor;
        set { if (SetDraftProperty(ref _selectedColor, value)) MarkPreviewDirty(); }
    }

    public string PaperSource
    {
        get => _paperSource;
        // The value is normalized before the comparison, so an input that normalizes to the
        // current value neither raises a change nor marks the preview dirty.
        set { if (SetDraftProperty(ref _paperSource, NormalizeOptionalCapabilityInput(value))) MarkPreviewDirty(); }
    }

    public string MediaType
    {
        get => _mediaType;
        set { if (SetDraftProperty(ref _mediaType, NormalizeOptionalCapabilityInput(value))) MarkPreviewDirty(); }
    }

    public Choice<FinishingMode> SelectedFinishing
    {
        get => _selectedFinishing;
        set { if (SetDraftProperty(ref _selectedFinishing, value)) MarkPreviewDirty(); }
    }

    public bool Collate
    {
        get => _collate;
        set { if (SetDraftProperty(ref _collate, value)) MarkPreviewDirty(); }
    }

    public async Task InitializeAsync()
    {
        // The directories must exist before the store initializes. Recovery then runs before
        // history is loaded, so the history read afterwards includes jobs that recovery marked
        // unknown.
        _paths.EnsureDirectories();
        // ConfigureAwait(true) keeps every continuation on the UI thread, which this method needs
        // because it sets bound properties and fills observable collections.
        await _store.InitializeAsync().ConfigureAwait(true);
        RoutingPrintGateway gateway = new(_simulatedGateway, _windowsGateway);
        RecoveryReport recovery = await new RecoveryService(_store, gateway)
            .RecoverAsync().ConfigureAwait(true);
        await LoadPrintDefaultsAsync().ConfigureAwait(true);
        LoadPrinterModelSettings();
        await LoadPrintersAsync().ConfigureAwait(true);
        await RefreshHistoryAsync().ConfigureAwait(true);
        await LoadTaskTemplatesAsync().ConfigureAwait(true);
        await LoadOfficeEnginesAsync().ConfigureAwait(true);
        await InitializeDiagnosticsAsync().ConfigureAwait(true);
        await InitializeMcpHostAsync().ConfigureAwait(true);
        // If no jobs were examined, the plain ready message is shown. Otherwise a summary appears,
        // for example 3 examined with 1 marked unknown.
        StatusMessage = recovery.Examined == 0
            ? SR.Get("Vm.Main.ReadySimulation")
            : SR.Format("Vm.Main.StartupRecoverySummary", recovery.Examined, recovery.MarkedUnknown);
        // The && short-circuits, so diagnostic consent is read only when a renewal service exists.
        // When it does not, consent is false and the ?. call below does nothing.
        bool consent = _renewal is not null && await ReadDiagnosticConsentAsync(CancellationToken.None).ConfigureAwait(true);
        // The model is flagged initialized only after all loading has finished. Renewal and
        // printer model updates start after the UI state has been refreshed.
        _initialized = true;
        NotifyUiState();
        _renewal?.Start(consent);
        StartPrinterModelUpdates();
    }

    /// <summary>
    /// Every mode other than Simulation uses the Windows capability provider.
    /// </summary>
    private IPrinterCapabilityProvider CurrentCapabilities => SelectedMode.Value != OperatorMode.Simulation
        ? _windowsCapabilities
        : _simulatedCapabilities;

    private void AddFiles()
    {
        // The picker is not shown at all while the draft cannot be edited.
        if (!CanEditDraft) return;
        ImportFiles(_dialogs.PickSourceFiles());
    }

    internal bool CanDropSourceFiles => SelectedTabIndex == 0 && ShowSourceTable && CanEditDraft;
    internal void ImportDroppedSourceFiles(IReadOnlyList<string> paths)
    {
        if (!CanDropSourceFiles) return;
        // Drops are accepted only on tab 0 with the source table visible and the draft editable.
        // Paths with an unsupported type, or that no longer exist, are filtered out before import.
        string[] accepted = paths.Where(path => SourceFileTypes.Supports(path) && File.Exists(path)).ToArray();
        ImportFiles(accepted);
        int skipped = paths.Count - accepted.Length;
        // The skipped count replaces the import status. For example, dropping 5 paths where 2 are
        // unsupported imports 3, and the status then reports the total source count and 2 skipped.
        if (skipped > 0) StatusMessage = SR.Format("Vm.Main.ImportSkipped", Sources.Count, skipped);
    }
    private void ImportFiles(IReadOnlyList<string> paths)
    {
        if (!CanEditDraft || paths.Count == 0) return;
        // Duplicates are detected case-insensitively, both against existing sources and within the
        // incoming list, because existing.Add also records each newly added path.
        HashSet<string> existing = Sources.Select(source => source.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool changed = false;
        foreach (string path in paths)
        {
            if (!existing.Add(path)) continue;
            // Each source receives MarkPreviewDirty so that its own edits make the preview stale,
            // plus a callback that reports whether editing is still admitted.
            Sources.Add(new SourceItemViewModel(path, MarkPreviewDirty, () => !UiAdmissionSealed));
            changed = true;
        }
        // If every path was already listed, nothing is added, and the status says so without
        // touching the selection.
        if (!changed)
        {
            StatusMessage = SR.Get("Vm.Main.ImportAlreadyInList");
            return;
        }
        // The first source is selected only when nothing was selected before. The set of sources
        // changed, so the preview is marked dirty, as RemoveSource does.
        SelectedSource ??= Sources.First();
        MarkPreviewDirty();
        StatusMessage = SR.Format("Vm.Main.ImportDone", Sources.Count);
    }

    private void RemoveSource()
    {
        if (SelectedSource is null) return;
        // The selection is cleared after removal, and the preview is marked dirty because the set
        // of sources changed.
        Sources.Remove(SelectedSource);
        SelectedSource = null;
        MarkPreviewDirty();
        NotifyUiState();
    }
}
