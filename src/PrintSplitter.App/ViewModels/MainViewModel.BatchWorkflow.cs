/*
 * Drives a batch from draft to preview, saved queue, execution and history, keeping the view
 * model's collections and status text in step with the store. Preview and freeze record
 * `_draftRevision` before their awaits and reject the result if the draft changed meanwhile.
 * Freezing sets `_currentBatchId`, which start, pause, cancel and queue refresh then read.
 * Execution chooses the simulated or Windows printing path from the batch's printer pool, and
 * subscribes to progress only while a `PrintExecutionService` is active. Queue refreshes rebuild
 * the rows and reset the impression-based progress baseline under `_progressSync`.
 */
using Microsoft.Win32;
using PrintSplitter.App.Localization;
using PrintSplitter.App.Services;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Infrastructure;
using PrintSplitter.Rendering;
using PrintSplitter.WindowsPrinting;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace PrintSplitter.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private async Task PreviewAsync(CancellationToken cancellationToken)
    {
        // Captured before any await and compared at the end, so edits made during Office
        // preparation or analysis cause the finished preview to be rejected rather than shown as
        // current.
        var reviewedRevision = _draftRevision;
        // The old preview is invalidated first, so a preview that throws or is cancelled leaves
        // nothing marked current.
        PreviewCurrent = false;
        ResetReviewAcknowledgments();
        ClearCanvasMismatchPrompt();
        ClearMixedWorkbookPrompt();
        var previewCommand = ReviewPrinterArray(BuildCommand(false));
        // The linked source is published in `_officePreparation` only while preparation runs; the
        // finally block clears it before `using` disposes it, so the field never holds a disposed
        // source.
        using var preparation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _officePreparation = preparation;
        NotifyOfficeState();
        BatchPreview preview;
        try
        {
            previewCommand = await PrepareOfficeSourcesAsync(previewCommand, preparation.Token).ConfigureAwait(true);
            // Cancellation is rechecked after each await, because the awaited call may finish
            // normally even after the token is cancelled.
            preparation.Token.ThrowIfCancellationRequested();
            preview = await new BatchPreviewService(_analyzer, CurrentCapabilities, _planner)
                .PreviewAsync(previewCommand, preparation.Token)
                .ConfigureAwait(true);
            preparation.Token.ThrowIfCancellationRequested();
            // When the command carries reviewed hashes, every selected printer must appear in them
            // with the same capability hash; for example, a printer reviewed with hash h1 but
            // previewed with h2, or not reviewed at all, rejects the preview.
            if (previewCommand.ReviewedPrinterHashes is { } reviewedHashes &&
                preview.SelectedPrinters.Any(printer =>
                    !reviewedHashes.TryGetValue(printer.PrinterId, out var reviewed) ||
                    reviewed != printer.CapabilityHash))
            {
                throw new DomainValidationException(SR.Get("Vm.Main.PreviewCapabilitiesChanged"));
            }
            if (reviewedRevision != _draftRevision)
            {
                throw new DomainValidationException(SR.Get("Vm.Main.PreviewSettingsChanged"));
            }
            // State is committed only after both checks pass, so a rejected preview leaves
            // `_preview` and `_preparedCommand` unchanged.
            _preview = preview;
            _preparedCommand = previewCommand;
            UpdatePreviewDocuments(preview, previewCommand);
            _previewRevision = reviewedRevision;
            // Acknowledgments are cleared again because any made while the preview was running
            // refer to the earlier result.
            ResetReviewAcknowledgments();
            PreviewJobs.Clear();
            // `ToDictionary` throws on duplicate source IDs, and the indexer below throws if a
            // child names a source that is not in this preview.
            var names = _preview.Sources.ToDictionary(item => item.Id, item => item.FileName);
            var plannedDevices = PlanPreviewDevices(preview);
            foreach (var child in _preview.ChildJobs)
            {
                // The copy range is inclusive: CopyStart 3 with CopyCount 2 shows "3-4". A null
                // unit or Whole mode gets the whole-document label, Independent gets the short
                // label, and any other mode shows its start and end pages per set.
                PreviewJobs.Add(new PreviewJobViewModel(
                    child.Sequence,
                    names[child.SourceId],
                    $"{child.PageStart}-{child.PageEnd}",
                    $"{child.CopyStart}-{child.CopyStart + child.CopyCount - 1}",
                    child.EstimatedImpressions,
                    string.Join("、", child.CandidatePrinterIds),
                    child.Settings.CapabilitySignature,
                    child.Unit is null || child.Unit.Mode == PrintGroupingMode.WholeDocument
                        ? SR.Get("Vm.Rows.WholeDocument")
                        : child.Unit.Mode == PrintGroupingMode.IndependentPages
                            ? SR.Get("Vm.Main.UnitIndependentShort")
                            : SR.Format("AppSvc.Assembly.UnitPagesPerSet", child.Unit.Start, child.Unit.End),
                    child.Unit?.BlankPagesAfter ?? 0,
                    child.EstimatedSheets,
                    child.SeparatorPageCount)
                { PlannedPrinter = plannedDevices[child.Id] });
            }
            PreviewCurrent = true;
            StatusMessage = SR.Format("Vm.Main.PreviewDone", _preview.ChildJobs.Count, _preview.TotalPages);
            NotifyUiState();
        }
        finally
        {
            _officePreparation = null;
            NotifyOfficeState();
        }
    }

    private async Task FreezeAsync(CancellationToken cancellationToken)
    {
        // Freezing needs both a reviewed, acknowledged draft and an existing preview.
        if (!CanFreezeReviewedDraft || _preview is null)
        {
            throw new DomainValidationException(SR.Get("Vm.Main.FreezeRequirePreviewAck"));
        }
        var reviewedRevision = _draftRevision;
        // The command is rebuilt from the current draft rather than reusing `_preparedCommand`;
        // the revision check below is what ties it to the reviewed state.
        var freezeCommand = BuildCommand(true);
        // The confirmation dialog appears only when `ShowQuickPdfReview` is off; declining returns
        // before anything is stored.
        if (!ShowQuickPdfReview && !_dialogs.Confirm(
            SR.Get("Vm.Main.ConfirmFreezeTitle"), SR.Format("Vm.Main.ConfirmFreezeBody", _preview.ChildJobs.Count)))
        {
            return;
        }
        // This check runs after the dialog closes, so a draft change made between the capture and
        // the confirmation blocks the save.
        if (reviewedRevision != _draftRevision)
        {
            throw new DomainValidationException(SR.Get("Vm.Main.FreezeSettingsChanged"));
        }

        cancellationToken.ThrowIfCancellationRequested();
        var aggregate = await new BatchFreezeService(_archive, _analyzer, CurrentCapabilities, _planner, _store).FreezeAsync(freezeCommand, cancellationToken).ConfigureAwait(true);
        cancellationToken.ThrowIfCancellationRequested();
        _currentBatchId = aggregate.Batch.Id;
        OnPropertyChanged(nameof(CurrentBatchDisplay));
        NotifyUiState();
        await RefreshQueueAsync(aggregate.Batch.Id).ConfigureAwait(true);
        await RefreshHistoryAsync().ConfigureAwait(true);
        SelectedTabIndex = 1;
        // The saved draft no longer counts as a current preview, and `_savedDraftRevision` records
        // that this revision has been saved.
        MarkPreviewDirty();
        _savedDraftRevision = _draftRevision;
        StatusMessage = SR.Format("Vm.Main.SavedToQueueStatus", aggregate.ChildJobs.Count, QueueStartLabel);
    }

    private async Task StartAsync()
    {
        if (_currentBatchId is not Guid batchId)
        {
            throw new DomainValidationException(SR.Get("Vm.Main.FreezeBatchFirst"));
        }

        // The batch is reloaded from the store, so the decision below uses the stored printer pool
        // rather than UI state.
        var snapshot = await _store.GetBatchAsync(batchId).ConfigureAwait(true)
            ?? throw new DomainValidationException(SR.Get("Infra.Common.BatchNotFound"));
        var isSimulation = IsSimulationBatch(snapshot);
        // In simulation-only mode, batches whose pool includes a non-simulated printer cannot
        // start.
        if (_simulationOnly && !isSimulation)
        {
            throw new DomainValidationException(SR.Get("Vm.Main.DevSmokeNoPhysicalBatch"));
        }

        var physicalConfirmed = false;
        var capabilities = isSimulation ? (IPrinterCapabilityProvider)_simulatedCapabilities : _windowsCapabilities;
        var gateway = isSimulation ? (IPrintGateway)_simulatedGateway : _windowsGateway;
        // Physical batches must pass saved-array validation and an explicit confirmation;
        // declining only sets a status message.
        if (!isSimulation)
        {
            await ValidateSavedArrayAsync(snapshot);
            physicalConfirmed = _dialogs.Confirm(
                SR.Get("Vm.Main.PhysicalConfirmTitle"),
                DescribePhysicalPrintConfirmation(snapshot));
            if (!physicalConfirmed)
            {
                StatusMessage = SR.Get("Vm.Main.PhysicalConfirmCancelled");
                return;
            }
        }
        // Checked after the dialog, so a shutdown that begins while the confirmation is open still
        // blocks the new execution.
        if (UiAdmissionSealed)
        {
            throw new DomainValidationException(SR.Get("Vm.Main.ShutdownNoNewExecution"));
        }

        ResetProgressBaseline(snapshot);
        _activeExecution = new PrintExecutionService(_store, _archive, _renderer, capabilities, gateway, _scheduler, submissionPolicy: _submissionPolicy);
        _activeExecution.ProgressChanged += OnExecutionProgress;
        NotifyUiState();
        try
        {
            // `PhysicalSubmissionAuthorized` is true only for a confirmed physical batch; simulated
            // batches always pass false.
            var command = new StartBatchCommand(batchId, PhysicalSubmissionAuthorized: physicalConfirmed);
            _activeExecutionTask = _activeExecution.StartAsync(command);
            var result = await _activeExecutionTask.ConfigureAwait(true);
            await RefreshQueueAsync(batchId).ConfigureAwait(true);
            await RefreshHistoryAsync().ConfigureAwait(true);
            StatusMessage = SR.Format("Vm.Main.BatchExecutionFinished", StatusLabels.Batch(result.Status));
        }
        finally
        {
            // Whether the run succeeds or throws, the handler is detached and the execution fields
            // are cleared, so pause and cancel become unavailable. The queue is refreshed again,
            // which means a successful run refreshes it twice.
            _activeExecution.ProgressChanged -= OnExecutionProgress;
            _activeExecution = null;
            _activeExecutionTask = null;
            await RefreshQueueAsync(batchId).ConfigureAwait(true);
            NotifyUiState();
        }
    }

    private async Task PauseAsync()
    {
        try
        {
            // Without a current batch and an active execution this is a silent no-op; failures are
            // shown through `HandleError` instead of propagating.
            if (_currentBatchId is Guid batchId && _activeExecution is not null)
            {
                await _activeExecution.PauseAsync(batchId).ConfigureAwait(true);
                StatusMessage = SR.Get("Vm.Main.PauseRequested");
                await RefreshQueueAsync(batchId).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            HandleError(ex);
        }
    }

    private async Task CancelPendingAsync()
    {
        try
        {
            // The confirmation is evaluated last, so the dialog appears only when there is
            // something to cancel.
            if (_currentBatchId is Guid batchId && _activeExecution is not null &&
                _dialogs.Confirm(SR.Get("Vm.Main.CancelPendingConfirmTitle"), SR.Get("Vm.Main.CancelPendingConfirmBody")))
            {
                await _activeExecution.CancelPendingAsync(batchId).ConfigureAwait(true);
                await RefreshQueueAsync(batchId).ConfigureAwait(true);
                await RefreshHistoryAsync().ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            HandleError(ex);
        }
    }

    private async Task ResolveUnknownAsync(UnknownResolution resolution)
    {
        try
        {
            var job = ResolutionTarget;
            // Only a selected unknown job that has a latest attempt qualifies; that attempt's ID
            // is passed so the resolution applies to that specific attempt.
            if (job is null || !job.IsUnknown || job.LatestAttempt is not { } attempt)
            {
                throw new DomainValidationException(SR.Get("Vm.Main.SelectUnknownJobFirst"));
            }

            var batchId = job.Job.BatchId;
            var service = new UnknownResolutionService(_store);
            await service.ResolveAsync(new ResolveUnknownCommand(batchId, job.Id, attempt.Id, resolution, ResolutionReason)).ConfigureAwait(true);
            // The reason text is cleared only after the service succeeds, so a failed resolution
            // keeps what the user typed.
            ResolutionReason = string.Empty;
            await RefreshQueueAsync(batchId).ConfigureAwait(true);
            await RefreshHistoryAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            HandleError(ex);
        }
    }

    private async Task ManualReprintAsync()
    {
        try
        {
            var job = ResolutionTarget;
            // `CanManualReprint` gates the request; the resolution reason is reused as the reprint
            // reason and cleared on success.
            if (job is null || !job.CanManualReprint)
            {
                throw new DomainValidationException(SR.Get("Vm.Main.SelectTerminalJobForReprint"));
            }

            var reprintService = new ReprintService(_store);
            await reprintService.CreateAsync(job.Job.BatchId, job.Id, ResolutionReason).ConfigureAwait(true);
            ResolutionReason = string.Empty;
            await RefreshQueueAsync(job.Job.BatchId).ConfigureAwait(true);
            StatusMessage = SR.Get("Vm.Main.ManualReprintCreated");
        }
        catch (Exception ex)
        {
            HandleError(ex);
        }
    }

    private async Task ExportAsync(ExportFormat format)
    {
        try
        {
            var history = SelectedHistory ?? throw new DomainValidationException(SR.Get("Vm.Main.SelectHistoryBatchFirst"));
            // `Json` maps to ".json"; every other format falls through to ".csv".
            var extension = format == ExportFormat.Json ? ".json" : ".csv";
            var filePath = _dialogs.PickExportPath(
                $"{SanitizeFileName(history.Name)}-{history.Id:N}",
                extension);
            if (filePath is null)
            {
                return;
            }

            var exporter = new HistoryExporter(_store);
            await exporter.ExportAsync(history.Id, filePath, format).ConfigureAwait(true);
            StatusMessage = SR.Format("Vm.Main.ExportedRecords", filePath);
        }
        catch (Exception ex)
        {
            HandleError(ex);
        }
    }

    private async Task ExportAssemblyAsync()
    {
        // Unlike the other export, this method has no catch block, so its exceptions propagate to
        // the caller.
        var history = SelectedHistory ?? throw new DomainValidationException(SR.Get("Vm.Main.SelectHistoryBatchFirst"));
        var filePath = _dialogs.PickExportPath(SR.Format("Vm.Main.ManifestFilenamePrefix", history.Id.ToString("N")), ".csv");
        if (filePath is null)
        {
            return;
        }

        // This uses the same "SIM-" prefix rule as `IsSimulationBatch`, so the manifest reads
        // capabilities from the same provider family the batch printed with.
        var simulation = history.Batch.PrinterPool.All(printer =>
            printer.StartsWith("SIM-", StringComparison.OrdinalIgnoreCase));
        IPrinterCapabilityProvider capabilities = simulation ? _simulatedCapabilities : _windowsCapabilities;
        var exporter = new AssemblyManifestExporter(_store, capabilities);
        await exporter.ExportAsync(history.Id, filePath).ConfigureAwait(true);
        StatusMessage = SR.Get("Vm.Main.ManifestExported");
    }

    private async Task RefreshHistoryAsync()
    {
        var batches = await _store.ListBatchesAsync().ConfigureAwait(true);
        // History is rebuilt completely from the store each time, not merged into the existing
        // rows.
        History.Clear();
        foreach (var batch in batches)
        {
            History.Add(new HistoryBatchViewModel(batch));
        }
        NotifyUiState();
    }

    public async Task OpenSelectedHistoryAsync()
    {
        // Opening another batch while one runs would repoint `_currentBatchId`, which pause and
        // cancel pair with the active execution.
        if (_activeExecution is not null)
        {
            throw new DomainValidationException(SR.Get("Vm.Main.WaitActiveExecutionBeforeOpen"));
        }
        var history = SelectedHistory ?? throw new DomainValidationException(SR.Get("Vm.Main.SelectHistoryBatchFirst"));
        _currentBatchId = history.Id;
        OnPropertyChanged(nameof(CurrentBatchDisplay));
        await RefreshQueueAsync(history.Id).ConfigureAwait(true);
        // Opens the attention tab (2) when any job needs attention, otherwise the queue tab (1).
        SelectedTabIndex = HasAttentionJobs ? 2 : 1;
        StatusMessage = SR.Get("Vm.Main.OpenedHistoryBatch");
    }

    private async Task RefreshQueueAsync(Guid batchId)
    {
        var snapshot = await _store.GetBatchAsync(batchId).ConfigureAwait(true)
            ?? throw new DomainValidationException(SR.Get("Infra.Common.BatchNotFound"));
        _currentBatchStatus = snapshot.Batch.Status;
        _currentQueueName = snapshot.Batch.Name;
        _currentQueueIsSimulation = IsSimulationBatch(snapshot);
        UpdateAssemblyView(snapshot);
        var sourceNames = snapshot.Sources.ToDictionary(item => item.Id, item => item.FileName);
        // Keeps only each child's highest-numbered attempt; a child with no attempts gets a null
        // latest attempt from `TryGetValue`.
        var attempts = snapshot.Attempts.GroupBy(item => item.ChildJobId)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.AttemptNumber).First());
        // Selections are remembered by ID because the rows are recreated; if a selected job is no
        // longer present, its selection becomes null.
        var selectedId = SelectedQueueJob?.Id;
        var attentionId = SelectedAttentionJob?.Id;
        QueueJobs.Clear();
        AttentionJobs.Clear();
        foreach (var child in snapshot.ChildJobs.OrderBy(item => item.Sequence))
        {
            attempts.TryGetValue(child.Id, out var latest);
            var row = new QueueJobViewModel(child, sourceNames[child.SourceId], latest);
            QueueJobs.Add(row);
            if (row.NeedsAttention)
            {
                // Attention rows are the same instances as the queue rows, not copies.
                AttentionJobs.Add(row);
            }
        }
        SelectedQueueJob = QueueJobs.FirstOrDefault(row =>
            row.Id == selectedId);
        SelectedAttentionJob = AttentionJobs.FirstOrDefault(row => row.Id == attentionId);
        ResetProgressBaseline(snapshot);
        NotifyUiState();
    }

    private void ResetProgressBaseline(BatchSnapshot snapshot)
    {
        bool percentChanged;
        bool textChanged;
        lock (_progressSync)
        {
            // Rebuilds progress from scratch. Succeeded jobs count as completed, and every other
            // job keeps its full estimate in `_remainingJobImpressions`; for example, jobs of 100,
            // 200 and 300 with only the first succeeded give completed 100 and two remaining
            // entries.
            _scheduledImpressions = snapshot.CountScheduledImpressions();
            _completedImpressions = 0;
            _remainingJobImpressions.Clear();
            foreach (var job in snapshot.ChildJobs)
            {
                if (job.Status == ChildJobStatus.CompletedReported)
                {
                    _completedImpressions += job.EstimatedImpressions;
                }
                else
                {
                    // `Add` throws if the snapshot repeats a child job ID.
                    _remainingJobImpressions.Add(job.Id, job.EstimatedImpressions);
                }
            }
            var percent = CalculateBatchPercent(_completedImpressions, _scheduledImpressions);
            var text = SR.Format("Vm.Main.ProgressImpressions", _completedImpressions, _scheduledImpressions);
            // `EqualityComparer<double>.Default` treats NaN as equal to NaN, so a repeated NaN
            // percentage raises no change.
            percentChanged = !EqualityComparer<double>.Default.Equals(_overallPercent, percent);
            if (percentChanged)
            {
                _overallPercent = percent;
            }
            textChanged = !string.Equals(_progressText, text, StringComparison.Ordinal);
            if (textChanged)
            {
                _progressText = text;
            }
        }
        // Change notifications are raised after the lock is released, so property-change handlers
        // never run while `_progressSync` is held.
        if (percentChanged)
        {
            OnPropertyChanged(nameof(OverallPercent));
        }
        if (textChanged)
        {
            OnPropertyChanged(nameof(ProgressText));
        }
    }

    /// <summary>
    /// A batch is simulated only if every printer ID starts with "SIM-" (case-insensitive); a mixed
    /// pool counts as physical, and an empty pool counts as simulated because `All` returns true
    /// for an empty sequence.
    /// </summary>
    private static bool IsSimulationBatch(BatchSnapshot snapshot) =>
        snapshot.Batch.PrinterPool.All(item => item.StartsWith("SIM-", StringComparison.OrdinalIgnoreCase));
}
