/*
 * The core of the main view model: the constructor that App.xaml.cs calls, the fields the partial
 * files read, and the shared helpers they call. The constructor builds the real printing parts
 * (the simulated and Windows gateways and capability providers, the split planner and the
 * scheduler) and the licence gate in front of physical submission, then runs every partial's
 * Initialize* method so each command exists before the window binds to it. Nothing is read from
 * disk here; InitializeAsync does that. Diagnostics, the feedback list and its commands, and the
 * status helpers (MarkPreviewDirty, NotifyUiState, HandleError, progress) live here too.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PrintSplitter.App.Services;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Infrastructure;
using PrintSplitter.WindowsPrinting;

namespace PrintSplitter.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>The official website address that the settings page opens.</summary>
    private const string OfficialWebsiteUrl = "https://printsplitter.example/";

    private readonly AppPaths _paths;
    private readonly IPrintStore _store;
    private readonly ISourceArchive _archive;
    private readonly IDocumentAnalyzer _analyzer;
    private readonly IDocumentRenderer _renderer;
    private readonly IAppDialogService _dialogs;
    private readonly bool _simulationOnly;
    private readonly Dispatcher? _uiDispatcher;
    private readonly SimulatedPrinterCapabilityProvider _simulatedCapabilities;
    private readonly WindowsPrinterCapabilityProvider _windowsCapabilities;
    private readonly SimulatedPrintGateway _simulatedGateway;
    private readonly WindowsPrintGateway _windowsGateway;
    private readonly ISplitPlanner _planner;
    private readonly IPrintScheduler _scheduler;
    private readonly ConsentSessionGate _consentSession;
    private readonly IPrintSubmissionPolicy _submissionPolicy;
    private bool _initialized;

    // Diagnostics: one runtime, created behind an activation configuration.
    private DiagnosticRuntime? _diagnostics;
    private bool _diagnosticVerificationConsent;
    private string _diagnosticVerificationStatus = string.Empty;

    // Draft.
    private string _batchName;
    private SourceItemViewModel? _selectedSource;
    private Choice<OperatorMode> _selectedMode;
    private string _selectedPaper;
    private Choice<PageOrientation> _selectedOrientation;
    private Choice<DuplexMode> _selectedDuplex;
    private Choice<PrintColorMode> _selectedColor;
    private string _paperSource = string.Empty;
    private string _mediaType = string.Empty;
    private Choice<FinishingMode> _selectedFinishing;
    private bool _collate = true;
    private bool _includeSeparator;
    private bool _advancedMode;
    private bool _assemblyAcknowledged;
    private bool _reviewAcknowledged;
    private bool _quickPdfFlow;
    private int _wizardStep;
    private long _draftRevision;
    private long _previewRevision = -1;
    private long? _savedDraftRevision;
    private BatchPreview? _preview;
    private FreezeBatchCommand? _preparedCommand;
    private bool _previewCurrent;
    private bool _distinctPrintersConfirmed;
    private bool _mixedModelConfirmed;
    private IReadOnlyList<string> _paperSourceOptions = [];
    private IReadOnlyList<string> _mediaTypeOptions = [];

    // Queue, execution and progress.
    private PrintExecutionService? _activeExecution;
    private Task<ExecutionResult>? _activeExecutionTask;
    private Task? _activePrintBackupTask;
    private Guid? _currentBatchId;
    private BatchStatus? _currentBatchStatus;
    private string? _currentQueueName;
    private bool _currentQueueIsSimulation;
    private QueueJobViewModel? _selectedQueueJob;
    private QueueJobViewModel? _selectedAttentionJob;
    private HistoryBatchViewModel? _selectedHistory;
    private string _resolutionReason = string.Empty;
    private readonly object _progressSync = new();
    private double _overallPercent;
    private string _progressText = string.Empty;
    private long _completedImpressions;
    private long _scheduledImpressions;
    private readonly Dictionary<Guid, long> _remainingJobImpressions = [];

    // Shell state and tracked UI operations.
    private bool _isBusy;
    private string _statusMessage = string.Empty;
    private int _selectedTabIndex;
    private CloseAdmissionLease? _closeAdmission;
    private long _closeAttemptGeneration;
    private long _uiOperationGeneration;
    private readonly List<UiOperation> _pendingUiOperations = [];
    private readonly List<UiOperation> _unsafeUiOperations = [];

    // Pickup and assembly, templates.
    private AssemblyManifest? _assemblyManifest;
    private bool _assemblySelectionDirty;
    private bool _hasCurrentPhysicalReview;
    private string _assemblyReviewReason = string.Empty;
    private IReadOnlyList<Choice<string>> _pickupPrinters = [];
    private Choice<string>? _pickupPrinterFilter;
    private AssemblyChoice? _selectedPickupSegment;
    private string _templateName = string.Empty;
    private PrintTaskTemplate? _selectedTemplate;
    private string _templateStatus = string.Empty;

    // Office preparation and page preview.
    private IDocumentNormalizer? _normalizer;
    private IOfficeEngineCatalog? _officeCatalog;
    private IDocumentPreviewProvider? _previewProvider;
    private IReadOnlyList<OfficeEngineDescriptor> _engines = [];
    private CancellationTokenSource? _officePreparation;
    private CancellationTokenSource? _previewLoading;
    private string _officeStatus = string.Empty;
    private Choice<OfficeEngineFamily>? _selectedOfficeEngine;
    private PreviewDocumentChoice? _selectedPreviewDocument;
    private int _previewPageNumber = 1;
    private ImageSource? _previewPageImage;
    private string _previewPageCaption = string.Empty;
    private SourceItemViewModel? _canvasMismatchSource;
    private PageOrientation? _canvasMismatchOrientation;
    private string _canvasMismatchMessage = string.Empty;
    private SourceItemViewModel? _mixedWorkbookSource;
    private string _mixedWorkbookMessage = string.Empty;

    // Calibration.
    private PrinterItemViewModel? _calibrationPrinter;
    private string _calibrationReason = string.Empty;
    private string _calibrationStatus = string.Empty;
    private Choice<OutputStackOrder>? _calibrationOrder;
    private Choice<OutputFace>? _calibrationFace;

    // Settings, storage and language.
    private string _defaultPaper;
    private Choice<DuplexMode> _defaultDuplex;
    private Choice<PrintColorMode> _defaultColor;
    private string _defaultPrinterId = string.Empty;
    private IReadOnlyList<Choice<string>> _defaultPrinterOptions = [];
    private string _settingsStatus = string.Empty;
    private string _batchStorageSummary = string.Empty;
    private string _batchCleanupStatus = string.Empty;
    private BatchStorageUsage? _batchStorageUsage;
    private IReadOnlyList<LanguageOption> _languageOptions;
    private string _selectedLanguageCode;
    private string _languageStatus = string.Empty;
    private bool _suppressLanguageChange;
    private PrintDefaults _printDefaults;
    private bool _printerOptionsLoaded;

    // Printer model catalogue.
    private PrinterModelCatalog _printerModels = PrinterModelCatalog.BuiltIn;
    private bool _autoUpdatePrinterModels;
    private DateTimeOffset? _lastPrinterModelCheck;
    private string? _printerModelUpdateStatus = SR.Get("Vm.Models.NotCheckedYet");
    private (PrinterModelCatalog Catalog, byte[] Package)? _pendingPrinterModelUpdate;
    private bool _checkingPrinterModels;

    // Print-record backups.
    private string? _printBackupInspectionStatus;
    private string? _printBackupInspectionPath;
    private string? _printBackupStatus;
    private string? _printBackupFilePath;

    // Feedback, follow-ups and controlled updates.
    private SqliteUserFeedbackOutbox _feedbackOutbox = null!;
    private SqliteUserFeedbackFollowupOutbox _followupOutbox = null!;
    private UserFeedbackUploader? _feedbackUploader;
    private UserFeedbackFollowupUploader? _followupUploader;
    private bool _feedbackInitialized;
    private bool _followupInitialized;
    private readonly SemaphoreSlim _feedbackGate = new(1, 1);
    private readonly CancellationTokenSource _feedbackLifetime = new();
    private CancellationTokenSource? _feedbackOperationCancellation;
    private bool _feedbackBusy;
    private long _feedbackHistoryGeneration;
    private FeedbackCandidate? _feedbackCandidate;
    private UserFeedbackFollowupBusiness? _confirmedFollowup;
    private bool _feedbackFollowupConfirmed;
    private string _feedbackTestedVersion = string.Empty;
    private FeedbackOutcomeOption _feedbackOutcome = null!;
    private string _feedbackStatus = string.Empty;
    private string _feedbackFollowupStatus = string.Empty;
    private FeedbackDisplayRow? _selectedFeedback;
    private long _updateCatalogGeneration;
    private UpdateCatalogResponse? _currentUpdateCatalog;
    private StagedUpdatePackage? _preparedUpdate;
    private bool _updateCleanupFailed;
    private bool _updatePreparationActive;

    // Field tests.
    private FieldTestUiConfiguration? _fieldConfiguration;
    private WindowsProtectedFieldTestConsentStore _fieldConsents = null!;
    private SqliteFieldTestOutbox _fieldOutbox = null!;
    private ProtectedFieldTestAuthorization? _fieldAuthorization;
    private FieldTestResultUploader? _fieldUploader;
    private FieldTestStageSession? _fieldStage;
    private bool _fieldStopped;
    private readonly CancellationTokenSource _fieldLifetime = new();
    private CancellationTokenSource? _fieldPlanRequest;
    private long _fieldStageEpoch;
    private string _fieldSelectedCase = string.Empty;
    private FieldTestOutcome _fieldOutcome;
    private long _fieldDuration;
    private bool _fieldResultConfirmed;
    private bool _fieldConsentChecked;
    private string _fieldPlanSummary = string.Empty;
    private string _fieldStatus = string.Empty;

    // MCP host.
    private McpHostService? _mcpHost;
    private bool _mcpEnabled;
    private bool _mcpAllowPhysicalPrintRequests;
    private string _mcpAllowedDirectoriesText = string.Empty;
    private string _mcpFeedbackText = string.Empty;

    /// <summary>
    /// Builds the view model on the UI thread. A simulation-only session offers only the simulated
    /// mode and switches physical submission off in the Windows gateway; in every session a
    /// physical batch also has to pass the licence gate, which needs a verified, device-bound lease.
    /// With runDeferredWork the loading that InitializeAsync does is started here as well.
    /// </summary>
    public MainViewModel(AppPaths paths, IPrintStore store, ISourceArchive archive, IDocumentAnalyzer analyzer,
        IDocumentRenderer renderer, IAppDialogService dialogs, bool simulationOnly = false,
        IDocumentNormalizer? normalizer = null, IOfficeEngineCatalog? officeCatalog = null,
        IDocumentPreviewProvider? previews = null, ActivationUiConfiguration? activationUi = null,
        FieldTestUiConfiguration? fieldTest = null, bool runDeferredWork = true)
    {
        _paths = paths;
        _store = store;
        _archive = archive;
        _analyzer = analyzer;
        _renderer = renderer;
        _dialogs = dialogs;
        _simulationOnly = simulationOnly;
        _uiDispatcher = Dispatcher.CurrentDispatcher;
        _simulatedCapabilities = new SimulatedPrinterCapabilityProvider();
        // Simulated jobs report completion a moment after submission, as a spooler would.
        _simulatedGateway = new SimulatedPrintGateway(autoCompleteAfter: TimeSpan.FromSeconds(2));
        _windowsCapabilities = new WindowsPrinterCapabilityProvider();
        _windowsGateway = new WindowsPrintGateway(physicalModeEnabled: !simulationOnly);
        _planner = new DeterministicSplitPlanner();
        _scheduler = new EstimatedFinishTimeScheduler();
        // The protected licence policy checks the stored lease on every physical batch; the
        // session gate in front of it also refuses while diagnostic consent is withdrawn, unless a
        // commercial or trial profile stands on its own.
        _consentSession = new ConsentSessionGate(
            new ProtectedBetaSubmissionPolicy(new WindowsDeviceIdentityStore(paths.RootDirectory),
                hash => new WindowsProtectedLicenseStore(paths.RootDirectory, hash),
                activationUi?.PublicKeys ?? ApprovedBetaKeys.PublicKeys),
            ReadIndependentTrialProfileAsync);
        _submissionPolicy = _consentSession;
        PrinterModelUpdateClient = PrinterModelHttp;

        ModeOptions = simulationOnly
            ? [new(SR.Get("Vm.Options.ModeSimulation"), OperatorMode.Simulation)]
            : [new(SR.Get("Vm.Options.ModeSimulation"), OperatorMode.Simulation),
               new(SR.Get("Vm.Options.ModeWindowsPrinters"), OperatorMode.WindowsPrinters)];
        OrientationOptions = [new(SR.Get("Vm.Preview.OrientationPortrait"), PageOrientation.Portrait),
            new(SR.Get("Vm.Preview.OrientationLandscape"), PageOrientation.Landscape)];
        DuplexOptions = [new(SR.Get("Vm.Options.DuplexOneSided"), DuplexMode.OneSided),
            new(SR.Get("Vm.Options.DuplexLongEdge"), DuplexMode.TwoSidedLongEdge),
            new(SR.Get("Vm.Options.DuplexShortEdge"), DuplexMode.TwoSidedShortEdge)];
        ColorOptions = [new(SR.Get("Vm.Options.ColorMonochrome"), PrintColorMode.Monochrome),
            new(SR.Get("Vm.Options.ColorColor"), PrintColorMode.Color)];
        FinishingOptions = [new(SR.Get("Vm.Options.FinishingNone"), FinishingMode.None),
            new(SR.Get("Vm.Options.FinishingStaple"), FinishingMode.Staple),
            new(SR.Get("Vm.Options.FinishingBooklet"), FinishingMode.Booklet),
            new(SR.Get("Vm.Options.FinishingSaddleStitch"), FinishingMode.SaddleStitch),
            new(SR.Get("Vm.Options.FinishingOther"), FinishingMode.Other)];
        // The papers the Office page-size inference recognises.
        PaperOptions = ["A4", "A3", "A5", "Letter", "Legal"];
        CalibrationOrderOptions = [new(SR.Get("Domain.OutputProfile.FirstPageOnTop"), OutputStackOrder.FirstPageOnTop),
            new(SR.Get("Domain.OutputProfile.LastPageOnTop"), OutputStackOrder.LastPageOnTop)];
        CalibrationFaceOptions = [new(SR.Get("Domain.OutputProfile.FaceUp"), OutputFace.FaceUp),
            new(SR.Get("Domain.OutputProfile.FaceDown"), OutputFace.FaceDown)];
        FeedbackOutcomeOptions = [new(SR.Get("Vm.Feedback.OutcomeResolved"), UserFeedbackFollowupOutcome.ConfirmedResolved),
            new(SR.Get("Vm.Feedback.OutcomeStillFailing"), UserFeedbackFollowupOutcome.StillFailing),
            new(SR.Get("Vm.Feedback.OutcomeUnable"), UserFeedbackFollowupOutcome.UnableToVerify)];
        FeedbackLocalFollowupEntries = [];
        McpRecentCalls = [];
        AssemblyChoices = [];
        TaskTemplates = [];
        AssemblyRows = [];
        FeedbackDraft = new UserFeedbackDraftViewModel(ClientVersion);

        // The draft starts in simulation with the first option of each list; saved print
        // defaults replace paper, duplex and colour once InitializeAsync has read them.
        _selectedMode = ModeOptions[0];
        _selectedPaper = PaperOptions[0];
        _selectedOrientation = OrientationOptions[0];
        _selectedDuplex = DuplexOptions[0];
        _selectedColor = ColorOptions[0];
        _selectedFinishing = FinishingOptions[0];
        _defaultPaper = PaperOptions[0];
        _defaultDuplex = DuplexOptions[0];
        _defaultColor = ColorOptions[0];
        _printDefaults = new PrintDefaults(PaperOptions[0], DuplexMode.OneSided, PrintColorMode.Monochrome, null);
        _batchName = SR.Format("Vm.Wizard.DefaultBatchName", DateTime.Now.ToString("yyyy-MM-dd HHmm"));
        _languageOptions = AppLocalization.GetSupportedLanguageOptions();
        _selectedLanguageCode = AppLocalization.CurrentPreference;
        _calibrationOrder = CalibrationOrderOptions[0];
        _calibrationFace = CalibrationFaceOptions[0];
        _feedbackFollowupStatus = SR.Get("Vm.Feedback.InitialFollowupStatus");

        OpenCalibrationPageCommand = new RelayCommand(() => SelectedTabIndex = 5);
        OpenActivationPageCommand = new RelayCommand(() => SelectedTabIndex = 6);
        OpenFeedbackPageCommand = new RelayCommand(() => SelectedTabIndex = 7);
        OpenFieldResultsPageCommand = new RelayCommand(() => SelectedTabIndex = 8);
        OpenBackupPageCommand = new RelayCommand(() => SelectedTabIndex = 9);
        AddFilesCommand = new RelayCommand(AddFiles, () => CanEditDraft);
        RemoveSourceCommand = new RelayCommand(RemoveSource, () => CanEditDraft && CanRemoveSource);
        RefreshPrintersCommand = new AsyncRelayCommand(() => RunAsync(() => LoadPrintersAsync(discover: true)), () => CanEditDraft);
        PreviewCommand = new AsyncRelayCommand(() => RunDocumentAsync(PreviewAsync), () => CanPreview);
        FreezeCommand = new AsyncRelayCommand(() => RunDocumentAsync(FreezeAsync), () => CanFreeze);
        StartCommand = new AsyncRelayCommand(() => RunAsync(StartAsync), () => CanStart);
        ResumeCommand = new AsyncRelayCommand(() => RunAsync(StartAsync), () => CanStart && _currentBatchStatus == BatchStatus.Paused);
        PauseCommand = new AsyncRelayCommand(PauseAsync, () => CanPause);
        CancelPendingCommand = new AsyncRelayCommand(CancelPendingAsync, () => CanCancelPending);
        RefreshHistoryCommand = new AsyncRelayCommand(() => RunAsync(RefreshHistoryAsync), () => !UiAdmissionSealed && !IsBusy);
        OpenHistoryCommand = new AsyncRelayCommand(() => RunAsync(OpenSelectedHistoryAsync), () => CanOpenHistory);
        ExportJsonCommand = new AsyncRelayCommand(() => RunAsync(() => ExportAsync(ExportFormat.Json)), () => CanExport);
        ExportCsvCommand = new AsyncRelayCommand(() => RunAsync(() => ExportAsync(ExportFormat.Csv)), () => CanExport);
        ExportAssemblyCommand = new AsyncRelayCommand(() => RunAsync(ExportAssemblyAsync), () => CanExport);
        MarkUnknownCompletedCommand = new AsyncRelayCommand(() => RunAsync(() => ResolveUnknownAsync(UnknownResolution.MarkCompleted)), () => CanResolveUnknown);
        ReprintUnknownCommand = new AsyncRelayCommand(() => RunAsync(() => ResolveUnknownAsync(UnknownResolution.Reprint)), () => CanResolveUnknown);
        SkipUnknownCommand = new AsyncRelayCommand(() => RunAsync(() => ResolveUnknownAsync(UnknownResolution.Skip)), () => CanResolveUnknown);
        ManualReprintCommand = new AsyncRelayCommand(() => RunAsync(ManualReprintAsync), () => CanManualReprint);
        RecordDiagnosticVerificationCommand = new AsyncRelayCommand(RecordDiagnosticVerificationAsync,
            () => DiagnosticVerificationConsentAccepted && _activationPolicy?.DiagnosticVerificationAvailable == true);

        // Activation comes first: the feedback, field-test and update parts read its client and keys.
        InitializeActivation(activationUi);
        InitializeCalibration();
        InitializeCapabilityCommands();
        InitializeFeedback();
        InitializeFieldTests(fieldTest);
        InitializeMcpCommands();
        InitializeOffice(normalizer!, officeCatalog!, previews!);
        InitializePrinterModelCommands();
        InitializeSettingsCommands();
        InitializeWizardCommands();
        if (runDeferredWork) _ = RunAsync(InitializeAsync);
    }

    public ICommand RecordDiagnosticVerificationCommand { get; }

    /// <summary>A tick is only an intention: RecordDiagnosticVerificationAsync still asks before saving.</summary>
    public bool DiagnosticVerificationConsentAccepted
    {
        get => _diagnosticVerificationConsent;
        set { if (SetProperty(ref _diagnosticVerificationConsent, value)) (RecordDiagnosticVerificationCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged(); }
    }

    public string DiagnosticVerificationStatus
    {
        get => _diagnosticVerificationStatus;
        private set => SetProperty(ref _diagnosticVerificationStatus, value);
    }

    /// <summary>
    /// Builds the diagnostic runtime once an activation configuration exists. It queues events only
    /// while stored consent reads as given, and it uploads only when the activation client can
    /// carry diagnostics.
    /// </summary>
    private async Task InitializeDiagnosticsAsync()
    {
        if (_activation is not { } activation) return;
        var outbox = new SqliteDiagnosticOutbox(_paths.RootDirectory);
        _diagnostics = new DiagnosticRuntime(outbox,
            () => activation.Client is IDiagnosticTransport transport
                ? new DiagnosticUploader(outbox, new WindowsDeviceIdentityStore(_paths.RootDirectory),
                    hash => new WindowsProtectedLicenseStore(_paths.RootDirectory, hash), transport, activation.PublicKeys)
                : null,
            ReadDiagnosticConsentAsync, activation.DiagnosticUploadInterval);
        await _diagnostics.StartAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Consent counts only while it is stored for a known disclosure, not denied by the server and
    /// not withdrawn in this session; state that cannot be read counts as refused.
    /// </summary>
    private async Task<bool> ReadDiagnosticConsentAsync(CancellationToken ct)
    {
        if (_consentSession.IsWithdrawn) return false;
        try
        {
            using var identity = await new WindowsDeviceIdentityStore(_paths.RootDirectory).LoadAsync(ct).ConfigureAwait(false);
            var state = await new WindowsProtectedLicenseStore(_paths.RootDirectory, identity.DeviceKeyHash).ReadAsync(ct).ConfigureAwait(false);
            return state.DiagnosticConsent && !state.ServerDenied && KnownStoredDisclosure(state.ConsentVersion)
                && !_consentSession.IsWithdrawn;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or DomainValidationException)
        {
            return false;
        }
    }

    /// <summary>Re-reads consent into the runtime, unless a withdrawal has moved its generation since.</summary>
    private async Task RefreshDiagnosticConsentAsync(long? expectedGeneration)
    {
        if (_diagnostics is not null) await _diagnostics.RefreshConsentAsync(CancellationToken.None, expectedGeneration).ConfigureAwait(true);
    }

    private PrintSplitter.Application.DiagnosticContext DiagnosticContext()
        => new(Version.Parse(ClientVersion), Environment.OSVersion.Version);

    /// <summary>Called by the crash hooks; the crash record gets two seconds before the process goes.</summary>
    public void RecordFatalDiagnostic(Exception error)
        => _diagnostics?.RecordCrashAsync(error, DiagnosticContext()).Wait(TimeSpan.FromSeconds(2));

    public void RecordUnhandledTaskDiagnostic(Exception error)
        => _diagnostics?.TryRecord(error, DiagnosticErrorCode.Unexpected, DiagnosticContext());

    public ObservableCollection<FeedbackDisplayRow> FeedbackEntries { get; } = [];
    public ObservableCollection<FeedbackFollowupDisplayRow> FeedbackFollowupEntries { get; } = [];
    public ICommand QueueFeedbackCommand { get; private set; } = null!;
    public ICommand SyncFeedbackCommand { get; private set; } = null!;
    public ICommand RefreshFeedbackCommand { get; private set; } = null!;
    public ICommand QueryFeedbackStatusCommand { get; private set; } = null!;
    public ICommand QueryFeedbackFollowupHistoryCommand { get; private set; } = null!;
    public string FeedbackStatus { get => _feedbackStatus; private set => SetProperty(ref _feedbackStatus, value); }
    public string FeedbackFollowupStatus { get => _feedbackFollowupStatus; private set => SetProperty(ref _feedbackFollowupStatus, value); }
    public FeedbackDisplayRow? SelectedFeedback
    {
        get => _selectedFeedback;
        set { if (SetProperty(ref _selectedFeedback, value)) NotifyFeedbackState(); }
    }
    /// <summary>The draft can be edited whenever no feedback operation is running.</summary>
    public bool CanEditFeedback => !_feedbackBusy;
    /// <summary>Feedback needs a finished start, no running operation and a client that carries feedback.</summary>
    public bool CanManageFeedback => _initialized && !_feedbackBusy && _activation?.Client is IUserFeedbackTransport;
    public bool CanQueueFeedback => CanManageFeedback && FeedbackDraft.CanPrepare;
    public bool CanQueryFeedbackStatus => CanManageFeedback && SelectedFeedback is not null
        && _activation?.Client is IUserFeedbackStatusTransport;
    public bool CanQueryFeedbackFollowupHistory => CanManageFeedback && SelectedFeedback is not null
        && _activation?.Client is IUserFeedbackFollowupTransport;

    /// <summary>
    /// Any edit makes the current preview stale: the draft revision moves on, so a preview or
    /// freeze that captured the old revision is rejected.
    /// </summary>
    private void MarkPreviewDirty()
    {
        _draftRevision++;
        PreviewCurrent = false;
        NotifyUiState();
    }

    /// <summary>
    /// The single refresh point after a state change: raises the derived properties and asks every
    /// command to re-query CanExecute.
    /// </summary>
    private void NotifyUiState()
    {
        foreach (var name in new[] { nameof(HasSources), nameof(HasSelectedPrinters), nameof(HasPreviewJobs), nameof(HasQueueJobs),
            nameof(HasAttentionJobs), nameof(HasHistory), nameof(CanRemoveSource), nameof(CanPreview), nameof(CanFreeze),
            nameof(CanStart), nameof(CanOpenHistory), nameof(CanPause), nameof(CanCancelPending), nameof(CanResolveUnknown),
            nameof(CanManualReprint), nameof(ManualReprintHint), nameof(CanExport), nameof(CanOpenCurrentAssembly),
            nameof(WorkflowSourceState), nameof(WorkflowPrinterState), nameof(WorkflowPreviewState), nameof(PrinterSelectionSummary),
            nameof(QueueSummary), nameof(AttentionSummary), nameof(QueueBatchName), nameof(QueueBatchStatus), nameof(QueueStartLabel),
            nameof(QueueOutputNotice), nameof(CurrentBatchDisplay), nameof(AssemblyAcknowledged), nameof(NeedsDistinctPrinterReview),
            nameof(NeedsMixedModelConfirmation), nameof(HasUnidentifiedPrinterSelection), nameof(ArrayPreviewSummary),
            nameof(CanConfigureMcpPhysical), nameof(CanAcceptFieldResultConsent), nameof(CanRecordFieldResult), nameof(PickupSummary) })
            OnPropertyChanged(name);
        foreach (var command in new[] { AddFilesCommand, RemoveSourceCommand, RefreshPrintersCommand, PreviewCommand, FreezeCommand,
            StartCommand, ResumeCommand, PauseCommand, CancelPendingCommand, RefreshHistoryCommand, OpenHistoryCommand, ExportJsonCommand,
            ExportCsvCommand, ExportAssemblyCommand, MarkUnknownCompletedCommand, ReprintUnknownCommand, SkipUnknownCommand,
            ManualReprintCommand, InspectWorksheetsCommand, UpdatePrinterModelsCommand, CreateCalibrationCommand,
            RegisterCalibrationCommand, RefreshOutputGuidanceCommand })
        {
            (command as RelayCommand)?.RaiseCanExecuteChanged();
            (command as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
        NotifyCapabilityState();
        NotifyOfficeState();
        NotifySettingsState();
        NotifyActivationState();
        NotifyFeedbackState();
        NotifyFieldTestState();
        NotifyWizardState();
    }

    /// <summary>
    /// Expected refusals and failures become the status line; the text itself carries the tone
    /// that StatusSeverity shows.
    /// </summary>
    private void HandleError(Exception exception) => StatusMessage = exception.Message;

    /// <summary>Zero scheduled impressions read as 0 percent; the result stays within 0 to 100.</summary>
    private static double CalculateBatchPercent(long completed, long scheduled)
        => scheduled <= 0 ? 0 : Math.Clamp(completed * 100.0 / scheduled, 0, 100);

    /// <summary>Execution progress arrives on worker threads; OnProgressChanged folds it under its lock.</summary>
    private void OnExecutionProgress(object? sender, ExecutionProgress progress) => OnProgressChanged(progress);

    /// <summary>Discovery reads the Windows queues afresh and keeps the current selection.</summary>
    private Task LoadPrintersAsync(bool discover = false)
    {
        if (discover) _windowsCapabilities.InvalidateCache();
        return RefreshPrintersAsync(preserveSelection: discover);
    }

    /// <summary>
    /// The preview command is built from the draft. The frozen one is the command that was
    /// reviewed, with Office sources already converted and each source pinned to the SHA-256 the
    /// preview read, so a file changed since the preview is refused.
    /// </summary>
    private FreezeBatchCommand BuildCommand(bool reviewed)
    {
        if (reviewed)
        {
            var prepared = _preparedCommand ?? throw new DomainValidationException(SR.Get("Vm.Main.FreezeRequirePreviewAck"));
            var hashes = _preview?.Sources.ToDictionary(source => source.Path, source => source.Sha256, StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, string>();
            return prepared with
            {
                Name = BatchName,
                Sources = prepared.Sources.Select(source => source with { ExpectedSha256 = hashes.GetValueOrDefault(source.Path) }).ToArray()
            };
        }
        var settings = BuildCurrentSettings();
        return new FreezeBatchCommand(BatchName,
            Sources.Select(source => new DraftSourceRequest(source.Path, source.Copies, settings, source.ForceWholeDocument,
                Grouping: source.BuildGrouping())).ToArray(),
            Printers.Where(printer => printer.IsSelected).Select(printer => printer.Id).ToArray(),
            new SplitPolicy(IncludeSeparator: IncludeSeparator));
    }

    /// <summary>The physical-print confirmation lists, per paper and tray, the sheets and how many printers can take them.</summary>
    private static string DescribePhysicalPrintConfirmation(BatchSnapshot snapshot)
        => ConfirmPaperAssignmentText(snapshot.ChildJobs, snapshot.Batch.PrinterPool.Count);

    /// <summary>Characters that Windows file names refuse become underscores.</summary>
    private static string SanitizeFileName(string name)
        => string.Concat(name.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));
}
