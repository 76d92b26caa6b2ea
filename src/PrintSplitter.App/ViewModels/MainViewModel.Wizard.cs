/*
 * Drives the print wizard's steps, its status texts, the commands behind its buttons, the pickup
 * and assembly review, and saved print templates. Commands built in InitializeWizardCommands call
 * AdvanceWizardAsync, which checks the current step and moves _wizardStep forward; NotifyUiState
 * or NotifyWizardState then refresh the bound properties. The assembly side shares
 * _assemblyManifest and _assemblySelectionDirty: UpdateAssemblyView rebuilds them from a batch
 * snapshot, and the save and confirm commands send the manifest's fingerprint to
 * AssemblyReviewService before reloading the queue. Templates are read and written through
 * TaskTemplateStore under the app's root directory.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using PrintSplitter.App.Services;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Infrastructure;
namespace PrintSplitter.App.ViewModels;
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Steps 0 to 3 each have their own title; step 4 and any higher value fall to the last title.
    /// </summary>
    public string WizardTitle => _wizardStep switch
    {
        0 => SR.Get("Vm.Wizard.Title0"),
        1 => SR.Get("Vm.Wizard.Title1"),
        2 => SR.Get("Vm.Wizard.Title2"),
        3 => SR.Get("Vm.Wizard.Title3"),
        _ => SR.Get("Vm.Wizard.Title4")
    };

    /// <summary>
    /// The checks for step 2 run in order and the first match wins: quick settings with 0 copies
    /// shows the copies hint even when no printer can be selected. Sources[0] is read only after
    /// ShowQuickPdfSettings is true, because &amp;&amp; stops early.
    /// </summary>
    public string WizardHelp => _wizardStep switch
    {
        0 => ShowEmptyImport ? SR.Get("Vm.Wizard.Help0Empty") : (ShowQuickPdfEntry ? SR.Get("Vm.Wizard.Help0Quick") : SR.Get("Vm.Wizard.Help0Files")),
        1 => SR.Get("Vm.Wizard.Help1"),
        2 => ShowQuickPdfSettings && Sources[0].Copies < 1 ? SR.Get("Vm.Wizard.Help2CopiesMin")
            : (ShowQuickPdfSettings && Printers.All(printer => !printer.CanSelect) ? SR.Get("Vm.Wizard.Help2NoPrinter")
            : ShowQuickPdfSettings && QuickPdfPrinter is null ? SR.Get("Vm.Wizard.Help2PickPrinter")
            : HasQuickPdfPaperIssue ? SR.Get("Vm.Wizard.Help2PaperIssue")
            : ShowQuickPdfSettings ? SR.Get("Vm.Wizard.Help2Quick") : SR.Get("Vm.Wizard.Help2")),
        3 => ShowQuickPdfReview ? SR.Get("Vm.Wizard.Help3Quick")
            : _quickPdfFlow ? SR.Get("Vm.Wizard.Help3QuickDetailed")
            : SR.Get("Vm.Wizard.Help3"),
        _ => SR.Get("Vm.Wizard.Help4")
    };

    /// <summary>
    /// The sheet figure is the sum of EstimatedSheets over all child jobs; a stale or missing
    /// preview shows the no-preview text.
    /// </summary>
    public string PlanSummary => PreviewCurrent && _preview is not null
        ? SR.Format("Vm.Wizard.PlanSummary", _preview.Sources.Count, _preview.ChildJobs.Count, _preview.TotalPages, _preview.ChildJobs.Sum(j => j.EstimatedSheets))
        : SR.Get("Vm.Wizard.NoValidPreview");

    /// <summary>
    /// Builds one text: exactly one of the two blank-page sentences, then the separator and
    /// many-jobs notes only when they apply (101 or more child jobs), and always the candidate note
    /// at the end.
    /// </summary>
    public string PlanWarnings => PreviewCurrent && _preview is not null
        ? (_preview.ChildJobs.Any(j => j.Unit?.BlankPagesAfter > 0) ? SR.Get("Vm.Wizard.PlanWarnHasBlank") : SR.Get("Vm.Wizard.PlanWarnNoBlank")) +
          (_preview.ChildJobs.Any(j => j.SeparatorPageCount > 0) ? SR.Get("Vm.Wizard.PlanWarnSeparator") : "") +
          (_preview.ChildJobs.Count > 100 ? SR.Get("Vm.Wizard.PlanWarnManyJobs") : "") +
          SR.Get("Vm.Wizard.PlanWarnCandidateNote")
        : SR.Get("Vm.Wizard.PlanWarningsEmpty");

    public string AssemblyInstructions => _assemblyManifest?.Instructions ?? SR.Get("Vm.Wizard.AssemblyInstructionsDefault");
    /// <summary>
    /// Order sets precedence: no manifest, then unsaved ticks, then unresolved segments, then a
    /// review matching the current fingerprint, else completed.
    /// </summary>
    public string AssemblyStatus => _assemblyManifest is null ? SR.Get("Vm.Wizard.AssemblyStatusNoBatch")
        : _assemblySelectionDirty ? SR.Get("Vm.Wizard.AssemblyStatusDirty")
        : _assemblyManifest.HasUnresolvedSegments ? SR.Get("Vm.Wizard.AssemblyStatusUnresolved")
        : _hasCurrentPhysicalReview ? SR.Get("Vm.Wizard.AssemblyStatusReviewed")
        : SR.Get("Vm.Wizard.AssemblyStatusCompleted");

    /// <summary>
    /// Notifies wizard state on change so commands that need a non-blank reason re-check whether
    /// they can run.
    /// </summary>
    public string AssemblyReviewReason { get => _assemblyReviewReason; set { if (SetProperty(ref _assemblyReviewReason, value)) NotifyWizardState(); } }
    /// <summary>
    /// Needs a manifest with at least one row and no unresolved segments, no unsaved selection and
    /// a non-blank reason.
    /// </summary>
    public bool CanConfirmPhysicalAssembly => !UiAdmissionSealed && !IsBusy && !_assemblySelectionDirty && _assemblyManifest is { HasUnresolvedSegments: false, Rows.Count: > 0 } && !string.IsNullOrWhiteSpace(AssemblyReviewReason);
    public string TemplateName { get => _templateName; set { if (SetProperty(ref _templateName, value)) NotifyWizardState(); } }
    public PrintTaskTemplate? SelectedTemplate { get => _selectedTemplate; set { if (SetProperty(ref _selectedTemplate, value)) NotifyWizardState(); } }
    public string TemplateStatus { get => _templateStatus; private set => SetProperty(ref _templateStatus, value); }

    private void InitializeWizardCommands()
    {
        PreviewSeparatorCommand = new AsyncRelayCommand(() => RunDocumentAsync(ShowSeparatorPreviewAsync));
        // Sends the ids of ticked child jobs, the reason and the current manifest's fingerprint,
        // then clears local edits and reloads that batch.
        SaveAssemblySelectionCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            var manifest = _assemblyManifest ?? throw new DomainValidationException(SR.Get("Vm.Wizard.OpenPickupFirst"));
            await new PrintSplitter.Application.AssemblyReviewService(_store).SelectAsync(manifest.BatchId, AssemblyReviewService.Fingerprint(manifest), AssemblyChoices.Where(choice => choice.IsSelected).Select(choice => choice.Row.ChildJobId).ToArray(), AssemblyReviewReason);
            // Cleared before the refresh so UpdateAssemblyView rebuilds the choices from stored
            // data instead of keeping the local ticks.
            _assemblySelectionDirty = false;
            AssemblyReviewReason = string.Empty;
            await RefreshQueueAsync(manifest.BatchId);
        }), () => !IsBusy && _assemblyManifest is not null && !string.IsNullOrWhiteSpace(AssemblyReviewReason));
        NewPrintTaskCommand = new RelayCommand(StartNewPrintDraft, () => CanEditDraft);
        WizardNextCommand = new AsyncRelayCommand(AdvanceWizardAsync, () => CanWizardNext);
        // The quick path skips step 1, so Back from quick settings returns straight to step 0.
        WizardBackCommand = new RelayCommand(() => { if (!CanWizardBack) return; _wizardStep = ShowQuickPdfSettings ? 0 : _wizardStep - 1; NotifyWizardState(); }, () => CanWizardBack);
        // Quick PDF uses the first source and jumps straight to the settings step, skipping
        // grouping.
        QuickPdfCommand = new RelayCommand(() => { if (!CanEditDraft || !ShowQuickPdfEntry) return; SelectedSource = Sources[0]; _quickPdfFlow = true; _wizardStep = 2; NotifyWizardState(); }, () => CanEditDraft && ShowQuickPdfEntry);
        MoveSourceUpCommand = new RelayCommand(() => MoveSource(-1), () => CanEditDraft && SelectedSource is not null && Sources.IndexOf(SelectedSource) > 0);
        MoveSourceDownCommand = new RelayCommand(() => MoveSource(1), () => CanEditDraft && SelectedSource is not null && Sources.IndexOf(SelectedSource) < Sources.Count - 1);
        SaveTaskTemplateCommand = new AsyncRelayCommand(() => RunAsync(SaveTaskTemplateAsync), () => CanEditDraft && SelectedSource is not null && !string.IsNullOrWhiteSpace(TemplateName));
        ApplyTaskTemplateCommand = new AsyncRelayCommand(() => RunAsync(ApplyTaskTemplateAsync), () => CanEditDraft && SelectedSource is not null && SelectedTemplate is not null);
        OpenAssemblyCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            // A selected history entry is opened first, and the current assembly is then loaded
            // from it.
            if (SelectedHistory is not null)
            {
                await OpenSelectedHistoryAsync();
            }

            await OpenCurrentAssemblyAsync();
        }));
        OpenCurrentAssemblyCommand = new AsyncRelayCommand(() => RunAsync(OpenCurrentAssemblyAsync), () => CanOpenCurrentAssembly);
        // Runs alongside other UI work with its own catch; without a current batch id the thrown
        // error goes to HandleError.
        RefreshAssemblyCommand = new AsyncRelayCommand(() => RunConcurrentUiAsync(async () =>
        {
            try { await RefreshQueueAsync(_currentBatchId ?? throw new DomainValidationException(SR.Get("Vm.Wizard.OpenBatchFirst"))); await RefreshAssemblyGuidanceAsync(); }
            catch (Exception error) { HandleError(error); }
        }), () => !UiAdmissionSealed && _currentBatchId.HasValue);
        ConfirmPhysicalAssemblyCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            var manifest = _assemblyManifest ?? throw new DomainValidationException(SR.Get("Vm.Wizard.OpenPickupFirst"));
            // Declining the dialog leaves the reason and the stored review unchanged.
            if (!_dialogs.Confirm(SR.Get("Vm.Wizard.ConfirmPhysicalReviewTitle"), SR.Get("Vm.Wizard.ConfirmPhysicalReviewBody"))) return;
            await new PrintSplitter.Application.AssemblyReviewService(_store).ConfirmAsync(manifest.BatchId, AssemblyReviewService.Fingerprint(manifest), AssemblyReviewReason);
            AssemblyReviewReason = string.Empty;
            await RefreshQueueAsync(manifest.BatchId);
        }), () => CanConfirmPhysicalAssembly);
    }

    private void StartNewPrintDraft()
    {
        if (!CanEditDraft) return;
        // Asks only when there are files and the draft revision differs from the last saved one;
        // declining keeps the draft as is.
        if (HasSources && _draftRevision != _savedDraftRevision && !_dialogs.Confirm(SR.Get("Vm.Wizard.NewBatchTitle"), SR.Get("Vm.Wizard.NewBatchConfirm"))) return;
        _wizardStep = 0;
        _quickPdfFlow = false;
        _savedDraftRevision = null;
        AdvancedMode = false;
        IncludeSeparator = false;
        Sources.Clear();
        SelectedSource = null;
        _preview = null;
        _preparedCommand = null;
        PreviewJobs.Clear();
        PreviewDocuments.Clear();
        SelectedPreviewDocument = null;
        SelectedOrientation = OrientationOptions[0];
        SelectedFinishing = FinishingOptions[0];
        PaperSource = string.Empty;
        MediaType = string.Empty;
        Collate = true;
        // The default name carries the local time to the minute.
        BatchName = SR.Format("Vm.Wizard.DefaultBatchName", DateTime.Now.ToString("yyyy-MM-dd HHmm"));
        // Defaults are applied only after the draft is emptied, and the preview is then marked
        // stale.
        ApplyPrintDefaultsToEmptyDraft();
        MarkPreviewDirty();
        SelectedTabIndex = 0;
        StatusMessage = SR.Get("Vm.Wizard.AddNewTaskFiles");
    }

    public Task AdvanceWizardAsync() => RunDocumentAsync(AdvanceWizardCoreAsync);
    /// <summary>
    /// Each step throws DomainValidationException on a failed check, which leaves _wizardStep
    /// unchanged; only a passed check moves it.
    /// </summary>
    private async Task AdvanceWizardCoreAsync(CancellationToken cancellationToken)
    {
        // No new plan may be built while an execution is still running.
        if (_activeExecution is not null) throw new DomainValidationException(SR.Get("Vm.Wizard.NoNewPlanWhileRunning"));
        switch (WizardStep)
        {
            case 0:
                if (!HasSources) throw new DomainValidationException(SR.Get("Vm.Wizard.SelectFilesFirst"));
                // Leaving step 0 with Next always ends the quick path.
                _quickPdfFlow = false;
                SelectedSource ??= Sources.First();
                _wizardStep = 1;
                break;
            case 1:
                // A single source with 0 copies blocks the whole step.
                if (!HasSources || Sources.Any(s => s.Copies < 1)) throw new DomainValidationException(SR.Get("Vm.Wizard.CheckFilesAndCopies"));
                foreach (var source in Sources)
                {
                    var grouping = source.BuildGrouping();
                    // FixedPageSets needs at least one page per set, CustomPageSets needs range text,
                    // and ForceWholeDocument is allowed only with WholeDocument.
                    if (grouping.Mode == PrintGroupingMode.FixedPageSets && grouping.PagesPerSet < 1) throw new DomainValidationException(SR.Get("Vm.Wizard.PagesPerSetPositive"));
                    if (grouping.Mode == PrintGroupingMode.CustomPageSets && string.IsNullOrWhiteSpace(grouping.CustomRanges)) throw new DomainValidationException(SR.Get("Vm.Wizard.EnterCustomRanges"));
                    if (source.ForceWholeDocument && grouping.Mode != PrintGroupingMode.WholeDocument) throw new DomainValidationException(SR.Get("Vm.Wizard.WholeJobGroupingConflict"));
                }

                _wizardStep = 2;
                break;
            case 2:
                // The paper problem's own message becomes the error shown.
                if (QuickPdfPaperIssue is string paperIssue) throw new DomainValidationException(paperIssue);
                await PreviewAsync(cancellationToken);
                // Cancellation during the preview stops here, so the wizard stays on step 2.
                cancellationToken.ThrowIfCancellationRequested();
                _wizardStep = 3;
                // Notified before the first page loads so the review step shows while the page is
                // still loading.
                NotifyUiState();
                if (_previewProvider is not null && PreviewDocuments.Count > 0) await TryLoadQuickPdfFirstPageAsync(cancellationToken);
                break;
            case 3:
                // Step 3 needs a preview matching the current settings and an acknowledged
                // assembly.
                if (!PreviewCurrent || !AssemblyAcknowledged) throw new DomainValidationException(SR.Get("Vm.Wizard.VerifyGroupingFirst"));
                _wizardStep = 4;
                break;
            default:
                // Step 4 and beyond have no next step.
                throw new DomainValidationException(SR.Get("Vm.Wizard.FinishFinalReview"));
        }

        NotifyUiState();
    }

    private void ResetReviewAcknowledgments()
    {
        // Backing fields are set directly, so the change notices are raised by hand.
        _assemblyAcknowledged = false;
        _reviewAcknowledged = false;
        OnPropertyChanged(nameof(AssemblyAcknowledged));
        OnPropertyChanged(nameof(ReviewAcknowledged));
    }

    /// <summary>
    /// Rebuilds the pickup view from a snapshot, keeping unsaved ticks only while the manifest is
    /// unchanged.
    /// </summary>
    private void UpdateAssemblyView(BatchSnapshot snapshot)
    {
        var manifest = AssemblyManifestBuilder.Build(snapshot);
        var sameBatch = _assemblyManifest?.BatchId == manifest.BatchId;
        // Local ticks survive only if they are unsaved and the new manifest's fingerprint equals
        // the old one; any change to the manifest discards them.
        var preserveDirty = _assemblySelectionDirty && _assemblyManifest is not null && AssemblyReviewService.Fingerprint(_assemblyManifest) == AssemblyReviewService.Fingerprint(manifest);
        _assemblyManifest = manifest;
        AssemblyRows.Clear();
        // Opening a different batch clears the printer filter and the reason typed for the old
        // one.
        if (!sameBatch) { PickupPrinterFilter = null; AssemblyReviewReason = string.Empty; }
        // Counts as reviewed only when a PhysicalAssemblyConfirmed event carries this manifest's
        // fingerprint, so a confirmation of an earlier manifest no longer applies.
        _hasCurrentPhysicalReview = snapshot.Events.Any(item => item.EventType == "PhysicalAssemblyConfirmed" && item.Message == "AssemblySnapshot:" + AssemblyReviewService.Fingerprint(_assemblyManifest));
        foreach (var row in _assemblyManifest.Rows) AssemblyRows.Add(row);
        if (!preserveDirty)
        {
            AssemblyChoices.Clear();
            _assemblySelectionDirty = false;
            // Keeps for each child job only the attempt with the highest AttemptNumber.
            var attempts = snapshot.Attempts.GroupBy(attempt => attempt.ChildJobId).ToDictionary(group => group.Key, group => group.MaxBy(attempt => attempt.AttemptNumber));
            foreach (var row in _assemblyManifest.Rows)
            {
                var attempt = attempts.GetValueOrDefault(row.ChildJobId);
                // A printer is given to the choice only when that latest attempt has a Windows job
                // id.
                var choice = new AssemblyChoice(row, attempt?.WindowsJobId is not null ? attempt.PrinterId : null);
                // Any change to IsSelected marks the selection unsaved and refreshes status and
                // commands.
                choice.PropertyChanged += (_, e) => { if (e.PropertyName != nameof(AssemblyChoice.IsSelected)) return; _assemblySelectionDirty = true; OnPropertyChanged(nameof(AssemblyStatus)); NotifyWizardState(); };
                AssemblyChoices.Add(choice);
            }
            RefreshPickupFilters();
        }
        OnPropertyChanged(nameof(AssemblyInstructions));
        OnPropertyChanged(nameof(AssemblyStatus));
        OnPropertyChanged(nameof(HasPickupBatch));
        OnPropertyChanged(nameof(PickupBatchName));
        OnPropertyChanged(nameof(PickupSummary));
    }

    private async Task LoadTaskTemplatesAsync()
    {
        try
        {
            // The list is cleared only after a successful load, so on the caught errors it keeps
            // its old entries; other exceptions still propagate.
            IReadOnlyList<PrintTaskTemplate> templates = await new TaskTemplateStore(_paths.RootDirectory).LoadAsync();
            TaskTemplates.Clear();
            foreach (var template in templates) TaskTemplates.Add(template);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            TemplateStatus = SR.Get("Vm.Wizard.TemplateLoadFailed");
        }
    }

    private async Task SaveTaskTemplateAsync()
    {
        var source = SelectedSource ?? throw new DomainValidationException(SR.Get("Vm.Wizard.SelectFileToSaveTemplate"));
        // Each save gets a new id; the trimmed name, the current settings, and the selected
        // source's grouping and copies are stored.
        var template = new PrintTaskTemplate(Guid.NewGuid(), TemplateName.Trim(), BuildCurrentSettings(), source.BuildGrouping(), source.Copies);
        await new TaskTemplateStore(_paths.RootDirectory).SaveAsync(template);
        await LoadTaskTemplatesAsync();
        // Single requires exactly one template with this id after the reload.
        SelectedTemplate = TaskTemplates.Single(t => t.Id == template.Id);
        TemplateStatus = SR.Get("Vm.Wizard.TemplateSaved");
    }
}
