/*
 * Manages the main window's Office preparation, preview, pickup listing and UI operation
 * lifecycle. Office sources are converted by the normalizer into fixed-page parts, each part gets
 * its own draft request, and paper size and orientation are inferred from page sizes when the
 * source isn't fitted to the selected paper. An inference failure sets a canvas-mismatch or
 * mixed-workbook prompt, and the prompt's command rerun resumes the wizard or preview. UI actions
 * run through tracked UiOperation records whose Completion tasks never fault. Shutdown seals
 * admission, cancels pending operations, drains them and rethrows the first recorded failure.
 */
using System.IO;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Infrastructure;

namespace PrintSplitter.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    public System.Windows.Input.ICommand OpenCurrentAssemblyCommand { get; private set; } = null!;
    /// <summary>
    /// Opening the current assembly needs an open close admission, an idle view model and a known
    /// batch id.
    /// </summary>
    public bool CanOpenCurrentAssembly => !UiAdmissionSealed && !IsBusy && _currentBatchId is not null;
    public bool HasPickupBatch => _assemblyManifest is not null;
    public string PickupBatchName => _assemblyManifest?.BatchName ?? SR.Get("Vm.Pickup.NoBatchOpen");

    public string PickupSummary
    {
        get
        {
            if (_assemblyManifest is null) return SR.Get("Vm.Pickup.EmptyHint");
            if (_currentQueueIsSimulation)
                return SR.Get("Vm.Pickup.SimulatedNotice");
            // A segment with no pickup printer counts as unresolved and is reported as its own
            // number in the summary.
            var unresolved = AssemblyChoices.Count(choice => choice.PickupPrinter is null);
            // "全部打印机"和"未指定"不应被计入打印机数量；否则单打印机批次会被
            // 误报为两台打印机。
            var printerCount = _pickupPrinters.Count - 1 - (unresolved > 0 ? 1 : 0);
            return SR.Format("Vm.Pickup.SummaryFormat", AssemblyChoices.Count, printerCount, unresolved);
        }
    }

    public IReadOnlyList<Choice<string>> PickupPrinters => _pickupPrinters;

    /// <summary>
    /// A null filter or a filter whose value is null shows every segment, an empty value shows only
    /// segments with no pickup printer, and any other value shows segments for that exact printer.
    /// </summary>
    public IReadOnlyList<AssemblyChoice> VisiblePickupSegments =>
        _pickupPrinterFilter?.Value switch
        {
            null => AssemblyChoices,
            "" => AssemblyChoices.Where(choice => choice.PickupPrinter is null).ToArray(),
            var printer => AssemblyChoices.Where(choice => choice.PickupPrinter == printer).ToArray()
        };

    public Choice<string>? PickupPrinterFilter
    {
        get => _pickupPrinterFilter;
        set
        {
            // An unchanged value returns early, so redundant sets don't clear the current
            // selection or refresh the list.
            if (!SetProperty(ref _pickupPrinterFilter, value))
            {
                return;
            }

            // 筛选后的虚拟列表发生复用；清除 WPF 的单项选择快照，避免刷新
            // ItemsSource 时由不可见项覆盖当前选择态。
            SelectedPickupSegment = null;
            OnPropertyChanged(nameof(VisiblePickupSegments));
        }
    }
    public AssemblyChoice? SelectedPickupSegment { get => _selectedPickupSegment; set => SetProperty(ref _selectedPickupSegment, value); }

    private async Task LoadOfficeEnginesAsync()
    {
        if (_officeCatalog is null) return;
        // Replaces the whole engine list; PrepareOfficeSourcesAsync later looks up family and
        // document kind in this list.
        _engines = await _officeCatalog.GetInstalledAsync();
        OfficeEngineChoices.Clear();
        // One choice is added per distinct family, not per engine, and any family other than WPS
        // gets the Microsoft Office label.
        foreach (var family in _engines.Select(engine => engine.Family).Distinct())
            OfficeEngineChoices.Add(new(family == OfficeEngineFamily.Wps ? SR.Get("Vm.Office.EngineWps") : SR.Get("Vm.Office.EngineMsOffice"), family));
        OfficeStatus = _engines.Count == 0 ? SR.Get("Vm.Office.NoEngineFound") : SR.Get("Vm.Office.EnginesDetected");
    }

    private async Task<FreezeBatchCommand> PrepareOfficeSourcesAsync(FreezeBatchCommand command, CancellationToken cancellationToken)
    {
        var prepared = new List<DraftSourceRequest>();
        foreach (var draft in command.Sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Single requires exactly one source view model with the draft's path and throws on
            // none or duplicates.
            var source = Sources.Single(s => s.Path == draft.Path);
            // Non-Office drafts pass through unchanged and keep their position in the output
            // order.
            if (!source.IsOffice) { prepared.Add(draft); continue; }
            if (_normalizer is null || SelectedOfficeEngine is null) throw new DomainValidationException(SR.Get("Vm.Office.SelectEngineFirst"));
            // Only .docx and .xlsx are checked explicitly, so every other Office extension is
            // treated as PowerPoint.
            var kind = Path.GetExtension(source.Path).ToLowerInvariant() switch { ".docx" => OfficeDocumentKind.Docx, ".xlsx" => OfficeDocumentKind.Xlsx, _ => OfficeDocumentKind.Pptx };
            // The engine must match both the selected family and the document kind; a family with
            // no component for this kind fails the whole preparation.
            var engine = _engines.FirstOrDefault(e => e.Family == SelectedOfficeEngine.Value && e.Kind == kind) ?? throw new DomainValidationException(SR.Get("Vm.Office.EngineMissingComponent"));
            // Any non-null block reason rejects the conversion, whatever the text of that reason.
            if (engine.ConversionBlockReason is not null) throw new DomainValidationException(SR.Get("Vm.Office.WpsPptBlocked"));
            if (source.ForceWholeDocument && source.SeparateWorksheets)
                throw new DomainValidationException(SR.Get("Vm.Office.WholeAndSeparateConflict"));
            OfficeStatus = SR.Get("Vm.Office.ConvertingIsolated");
            NormalizedDocument normalized;
            try
            {
                // Each call gets a fresh Guid and writes under the Preparation folder of the
                // application root.
                normalized = await _normalizer.NormalizeAsync(new NormalizeRequest(System.Guid.NewGuid(), source.Path,
                    Path.Combine(_paths.RootDirectory, "Preparation"), engine, source.BuildNormalizeOptions()),
                    cancellationToken);
            }
            catch (OperationCanceledException exception)
                when (cancellationToken.IsCancellationRequested && exception is not IOfficeCleanupUnconfirmed)
            {
                throw new OperationCanceledException(SR.Get("Render.Office.Canceled"), exception,
                    cancellationToken);
            }
            // Checked again after the conversion returns, so a cancel that lands just after
            // conversion stops the loop before any parts are added.
            cancellationToken.ThrowIfCancellationRequested();
            // Every normalized part becomes a separate draft that shares the source's provenance
            // but carries only its own page origins.
            foreach (var part in normalized.Parts)
            {
                var evidence = normalized.Provenance;
                var origin = new SourceOriginEvidence(evidence.OriginalPath, evidence.OriginalSnapshotPath,
                    evidence.OriginalSha256, evidence.EngineFamily.ToString(), evidence.EngineExecutable,
                    evidence.EngineVersion, System.Text.Json.JsonSerializer.Serialize(evidence.Options),
                    evidence.NormalizedAtUtc,
                    part.Pages.Select(page => new SourcePageOrigin(page.OutputPage, page.Worksheet,
                        page.WorksheetPage, page.WidthDip, page.HeightDip)).ToArray(),
                    source.FitOfficeToSelectedPaper);
                // A fitted source keeps the user's settings; otherwise paper and orientation come
                // from the converted pages, which can throw and leave a prompt set.
                var preparedSettings = source.FitOfficeToSelectedPaper
                    ? draft.Settings
                    : InferOriginalPageSetupForSource(source, part.Pages, draft.Settings);
                // A part name is appended only when conversion produced more than one part, for
                // example "Book.xlsx / Sheet2".
                var displayName = normalized.Parts.Count == 1 ? source.FileName : $"{source.FileName} / {part.Name}";
                prepared.Add(draft with { Path = part.FixedDocumentPath, Origin = origin,
                    DisplayName = displayName, Settings = preparedSettings });
            }
        }
        // The original command is copied with only its sources replaced, so all other batch fields
        // stay as they were.
        return command with { Sources = prepared };
    }

    /// <summary>
    /// Wraps InferOriginalPageSetup and turns two known failures into UI prompts while still
    /// rethrowing them, so preparation fails either way.
    /// </summary>
    private PrintSplitter.Domain.PrintSettings InferOriginalPageSetupForSource(
        SourceItemViewModel source,
        IReadOnlyList<PageDescriptor> pages,
        PrintSplitter.Domain.PrintSettings settings)
    {
        try
        {
            return InferOriginalPageSetup(pages, settings);
        }
        catch (DomainValidationException exception)
            when (exception.Message == SR.Get("Vm.Office.CanvasNotSupported"))
        {
            // The first page's shape picks the suggestion: a 1123 by 794 page suggests landscape,
            // and an empty page list gives no suggestion.
            PageOrientation? suggested = pages.Count <= 0
                ? null
                : pages[0].WidthDip > pages[0].HeightDip
                    ? PageOrientation.Landscape
                    : PageOrientation.Portrait;
            SetCanvasMismatchPrompt(source, suggested);
            throw;
        }
        catch (DomainValidationException exception)
            when (exception.Message == SR.Get("Vm.Office.MixedOrientationInSource")
            && source.IsWorkbook
            && !source.ForceWholeDocument)
        {
            SetMixedWorkbookPrompt(source);
            throw;
        }
    }

    private void SetMixedWorkbookPrompt(SourceItemViewModel source)
    {
        _mixedWorkbookSource = source;
        MixedWorkbookMessage = SR.Format("Vm.Office.MixedWorkbookMsg", source.FileName);
        NotifyOfficeState();
    }

    private void ClearMixedWorkbookPrompt()
    {
        // Returns early when nothing is set, so clearing twice raises no extra change
        // notifications.
        if (_mixedWorkbookSource is null && string.IsNullOrEmpty(_mixedWorkbookMessage)) return;
        _mixedWorkbookSource = null;
        MixedWorkbookMessage = string.Empty;
        NotifyOfficeState();
    }

    private async Task SeparateWorksheetsAndRefreshPreviewAsync(CancellationToken cancellationToken)
    {
        // The pending source is read from the field because ClearMixedWorkbookPrompt below nulls
        // it.
        var source = _mixedWorkbookSource;
        // The source must still be in the list; a source removed after the prompt appeared is
        // rejected.
        if (source is null || !Sources.Contains(source))
            throw new DomainValidationException(SR.Get("Vm.Office.NoPendingMixedWorkbook"));
        SelectedSource = source;
        source.SeparateWorksheets = true;
        // Cleared before the rerun, so a new failure in that rerun can set a fresh prompt.
        ClearMixedWorkbookPrompt();
        // In simple mode on wizard step 2 the wizard advances, which prepares again; otherwise
        // only the preview is rebuilt.
        if (!AdvancedMode && WizardStep == 2)
            await AdvanceWizardCoreAsync(cancellationToken).ConfigureAwait(true);
        else
            await PreviewAsync(cancellationToken).ConfigureAwait(true);
    }

    private async Task SelectQuickOfficeEngineAsync(CancellationToken cancellationToken)
    {
        // The quick choice works only when exactly one engine family was detected; zero or several
        // need a manual choice.
        if (OfficeEngineChoices.Count != 1)
            throw new DomainValidationException(SR.Get("Vm.Office.ChooseEngineManually"));

        SelectedOfficeEngine = OfficeEngineChoices[0];
        NotifyOfficeState();

        // The wizard advances on its own only if printers are already chosen; otherwise the engine
        // is just selected.
        if (!AdvancedMode && WizardStep == 2 && HasSelectedPrinters)
            await AdvanceWizardCoreAsync(cancellationToken).ConfigureAwait(true);
    }

    private void SetCanvasMismatchPrompt(SourceItemViewModel source, PageOrientation? suggestedOrientation = null)
    {
        _canvasMismatchSource = source;
        _canvasMismatchOrientation = suggestedOrientation;
        // No suggested orientation leaves the hint empty, so the message shows only the file and
        // selected paper.
        var orientationHint = suggestedOrientation == PageOrientation.Landscape
            ? SR.Get("Vm.Office.LandscapeHint")
            : suggestedOrientation == PageOrientation.Portrait
                ? SR.Get("Vm.Office.PortraitHint")
                : string.Empty;
        CanvasMismatchMessage = SR.Format("Vm.Office.CanvasMismatchMsg", source.FileName, SelectedPaper, orientationHint);
        NotifyOfficeState();
    }

    private void ClearCanvasMismatchPrompt()
    {
        // Returns early when no prompt state is set, avoiding needless notifications.
        if (_canvasMismatchSource is null && _canvasMismatchOrientation is null && string.IsNullOrEmpty(_canvasMismatchMessage)) return;
        _canvasMismatchSource = null;
        _canvasMismatchOrientation = null;
        CanvasMismatchMessage = string.Empty;
        NotifyOfficeState();
    }

    private async Task EnableFitAndRefreshPreviewAsync(CancellationToken cancellationToken)
    {
        // Both values are captured first because ClearCanvasMismatchPrompt resets them.
        var source = _canvasMismatchSource;
        var suggestedOrientation = _canvasMismatchOrientation;
        if (source is null || !Sources.Contains(source))
            throw new DomainValidationException(SR.Get("Vm.Office.NoPendingCanvasMismatch"));

        SelectedSource = source;
        // With fitting on, the next preparation keeps the draft settings and skips page-size
        // inference for this source.
        source.FitOfficeToSelectedPaper = true;
        if (suggestedOrientation is not null)
        {
            // The suggested orientation is applied only if a matching option exists; otherwise the
            // current orientation stays.
            var suggestedOption = OrientationOptions.FirstOrDefault(o => o.Value == suggestedOrientation);
            if (suggestedOption is not null)
                SelectedOrientation = suggestedOption;
        }

        ClearCanvasMismatchPrompt();
        if (!AdvancedMode && WizardStep == 2)
            await AdvanceWizardCoreAsync(cancellationToken).ConfigureAwait(true);
        else
            await PreviewAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// 从转换后的逐页页面尺寸（DIP，1/96 英寸）反推原文档的纸张大小和方向。
    /// 所有页面尺寸必须一致，且须在 3 DIP 误差内匹配一种受支持的纸张。
    ///
    /// 纸张页面基准：A4=793.7007874, A3=1122.5196850, A5=559.3700787。
    /// </summary>
    internal static PrintSplitter.Domain.PrintSettings InferOriginalPageSetup(
        IReadOnlyList<PageDescriptor> pages,
        PrintSplitter.Domain.PrintSettings settings)
    {
        if (pages.Count == 0)
            throw new DomainValidationException(SR.Get("Vm.Office.ConvertedZeroPages"));

        var first = pages[0];
        // Any page more than 2 DIP off the first page in width or height rejects the source, so
        // sizes as well as orientations must agree.
        var mixedOrientation = pages.Any(p => Math.Abs(p.WidthDip - first.WidthDip) > 2 || Math.Abs(p.HeightDip - first.HeightDip) > 2);
        if (mixedOrientation)
            throw new DomainValidationException(SR.Get("Vm.Office.MixedOrientationInSource"));

        // Paper is matched on short and long sides, so portrait and landscape pages of the same
        // paper both match.
        var shortSide = Math.Min(first.WidthDip, first.HeightDip);
        var longSide = Math.Max(first.WidthDip, first.HeightDip);
        (string Size, double ShortUnit, double LongUnit)[] supportedPaperUnits =
        [
            ("A4", 793.7007874015749, 1122.5196850393702),
            ("A3", 1122.5196850393702, 1587.4015748031497),
            ("A5", 559.3700787401575, 793.7007874015749),
            ("Letter", 816.0, 1056.0),
            ("Legal", 816.0, 1344.0)
        ];

        (string Size, double ShortUnit, double LongUnit)? matched =
            supportedPaperUnits.FirstOrDefault(paper =>
                Math.Abs(paper.ShortUnit - shortSide) < 3.0 && Math.Abs(paper.LongUnit - longSide) < 3.0);

        // With no match FirstOrDefault yields the default tuple whose Size is null, so the
        // nullable wrapper always has a value and Size is what marks a miss.
        if (matched.Value.Size is null)
            throw new DomainValidationException(SR.Get("Vm.Office.CanvasNotSupported"));

        return settings with { PaperSize = matched.Value.Size, Orientation = first.WidthDip > first.HeightDip ? PrintSplitter.Domain.PageOrientation.Landscape : PrintSplitter.Domain.PageOrientation.Portrait };
    }

    private void UpdatePreviewDocuments(BatchPreview preview, FreezeBatchCommand command)
    {
        PreviewDocuments.Clear();
        // Each preview source is paired with its command draft by path to attach the Office
        // origin; Single throws unless exactly one draft has that path.
        foreach (var source in preview.Sources)
            PreviewDocuments.Add(new(source.FileName, source.Path, source.Analysis.PageCount,
                command.Sources.Single(s => s.Path == source.Path).Origin));
        // The first document becomes the selection, and the old page image is dropped so a stale
        // page isn't shown.
        SelectedPreviewDocument = PreviewDocuments.FirstOrDefault()!;
        PreviewPageImage = null;
        PreviewPageCaption = SR.Get("Vm.Office.PreviewEnterPageHint");
    }

    private async Task TryLoadQuickPdfFirstPageAsync(CancellationToken cancellationToken)
    {
        // Only cancellation from the caller's token is swallowed; validation failures and other
        // errors still reach the operation runner.
        try
        {
            await LoadPreviewPageAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }

    private void NotifyOfficeState()
    {
        OnPropertyChanged(nameof(HasOfficeSources));
        (OpenOfficeCleanupRecoveryCommand as RelayCommand)?.RaiseCanExecuteChanged();
        // When the preview is no longer current, any in-flight page render is cancelled and its
        // image dropped before commands requery.
        if (!PreviewCurrent) { _previewLoading?.Cancel(); PreviewPageImage = null; }
        (InspectWorksheetsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (LoadPreviewPageCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanCancelPreparation));
        (CancelPreparationCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CancelPreviewPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(HasCanvasMismatchPrompt));
        OnPropertyChanged(nameof(CanEnableFitAndRefreshPreview));
        (EnableFitAndRefreshPreviewCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(HasMixedWorkbookPrompt));
        OnPropertyChanged(nameof(CanSeparateWorksheetsAndRefreshPreview));
        (SeparateWorksheetsAndRefreshPreviewCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(HasQuickOfficeEnginePrompt));
        OnPropertyChanged(nameof(QuickOfficeEngineMessage));
        OnPropertyChanged(nameof(QuickOfficeEngineButtonLabel));
        (SelectQuickOfficeEngineCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        // Page-preview state is raised last so the badge and open command reflect the image change
        // above.
        NotifyPagePreviewState();
    }

    private void NotifyPagePreviewState()
    {
        OnPropertyChanged(nameof(PreviewPageOrientationBadge));
        OnPropertyChanged(nameof(CanOpenPagePreview));
        (OpenPagePreviewCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Admission stays sealed once a close lease exists; nothing in this class resets it.
    /// </summary>
    internal bool UiAdmissionSealed => _closeAdmission is not null;
    internal UiOperation? LastUiOperation { get; private set; }

    /// <summary>
    /// After sealing, draft edits are ignored and report no change, so bound controls can't alter
    /// the batch during shutdown.
    /// </summary>
    private bool SetDraftProperty<T>(ref T field, T value,
        [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => !UiAdmissionSealed && SetProperty(ref field, value, name);

    internal CloseAdmissionLease SealUiForShutdown()
    {
        // Sealing twice throws, so each close attempt holds one lease with its own generation
        // number.
        if (_closeAdmission is not null) throw new InvalidOperationException("CLOSE_ADMISSION_ALREADY_SEALED");
        _closeAdmission = new(this, ++_closeAttemptGeneration);
        // Operations already running are marked observed so their outcome is collected by the
        // close path.
        foreach (var operation in _pendingUiOperations) operation.ObservedForClose = true;
        return _closeAdmission;
    }

    /// <summary>
    /// Document work receives the operation's cancellation token and holds the busy flag.
    /// </summary>
    private Task RunDocumentAsync(Func<CancellationToken, Task> action)
        => RunUiOperationAsync(action, true, true);

    /// <summary>
    /// Concurrent UI actions neither check nor set the busy flag and ignore the token, so they can
    /// run while document work is busy.
    /// </summary>
    private Task RunConcurrentUiAsync(Func<Task> action)
        => RunUiOperationAsync(_ => action(), false, false);

    private Task RunAsync(Func<Task> action)
        => RunUiOperationAsync(_ => action(), false, true);

    private Task RunUiOperationAsync(Func<CancellationToken, Task> action, bool documentWork,
        bool ownsBusy = true)
    {
        // Refused requests return a completed task and never run the action, so callers can't tell
        // a refusal from a quick success.
        if (UiAdmissionSealed || (ownsBusy && IsBusy)) return Task.CompletedTask;
        var operation = new UiOperation(++_uiOperationGeneration, documentWork);
        _pendingUiOperations.Add(operation);
        LastUiOperation = operation;
        // The consumer isn't awaited here; callers wait on Completion, which gets a result and
        // never faults, while failures are kept on the operation.
        _ = RunUiOperationAsync(operation, action, ownsBusy);
        return operation.Completion.Task;
    }

    private UiOperation[] CaptureShutdownOperations()
    {
        // Running operations and finished ones with broken cleanup are both collected, each only
        // once.
        var operations = _pendingUiOperations.Concat(_unsafeUiOperations).Distinct().ToArray();
        foreach (var operation in operations)
        {
            operation.ObservedForClose = true;
            // Cancel is requested at most once and only while the operation still owns a live
            // source and hasn't completed.
            if (operation.Cancellation is not null && !operation.Completion.Task.IsCompleted
                && !operation.CancellationRequested)
            {
                operation.CancellationRequested = true;
                try { operation.Cancellation.Cancel(); }
                catch (Exception exception)
                {
                    // An error thrown by Cancel is kept; if the operation finished meanwhile, its
                    // consumer's bookkeeping has already run, so it is added to the unsafe list
                    // here.
                    operation.CancellationFailure = exception;
                    if (operation.Completion.Task.IsCompleted && !_unsafeUiOperations.Contains(operation))
                        _unsafeUiOperations.Add(operation);
                }
            }
        }
        return operations;
    }

    private static async Task ConsumeShutdownOperationsAsync(UiOperation[] operations)
    {
        // All completions are awaited before any error is raised, so no operation is still running
        // when shutdown rethrows.
        foreach (var operation in operations)
            await operation.Completion.Task.ConfigureAwait(true);
        foreach (var operation in operations)
        {
            // A failure that isn't a clean cancellation wins; otherwise a consumption or
            // cancellation error is used.
            var failure = operation.Failure is not null && !operation.IsCleanCancellation
                ? operation.Failure
                : operation.ConsumptionFailure ?? operation.CancellationFailure;
            // Rethrows the first such error in list order with its original stack trace; later
            // errors are not raised.
            if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
