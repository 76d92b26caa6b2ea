/*
 * Coordinates the view model's long-running actions: withdrawing and clearing stored feedback and
 * follow-ups, saving a confirmed diagnostic check, loading one preview page as a bitmap,
 * rebuilding the printer list, and stopping a field test stage. RunUiOperationAsync wraps an
 * action with the busy flag, error reporting and bookkeeping. That bookkeeping always drops the
 * operation from the pending set and may add it to the unsafe set. Shared fields such as
 * _feedbackGate, _draftRevision and _previewLoading let one call wait for another or notice that
 * its result has become stale.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Infrastructure;

namespace PrintSplitter.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Local state, the confirmation and the status change before the first await, so the panel
    /// shows the stopping state at once; the outboxes are cleared only after both withdrawals
    /// finish.
    /// </summary>
    private async Task ClearFeedbackAndLocalFollowupsAsync()
    {
        // Cancellation first releases the submitter; the async exchanges then
        // durably withdraw on the host service before local rows/cache vanish.
        ClearUpdateCatalog();
        ClearFeedbackFollowupHistory();
        InvalidateFeedbackCandidate();
        FeedbackDraft.Confirmed = false;
        FeedbackStatus = SR.Get("Vm.Feedback.StoppingAndClearing");
        // Cancel throws ObjectDisposedException if the source was already disposed; that case is
        // swallowed so clearing still goes on.
        try { _feedbackOperationCancellation?.Cancel(); } catch (ObjectDisposedException) { }
        // Either uploader may be null. Withdrawals use CancellationToken.None so the cancel just
        // above cannot abort them, and they run one after the other, feedback first.
        var feedbackWithdrawal = _feedbackUploader?.WithdrawAsync(CancellationToken.None);
        if (feedbackWithdrawal is not null) await feedbackWithdrawal;
        var followupWithdrawal = _followupUploader?.WithdrawAsync(CancellationToken.None);
        if (followupWithdrawal is not null) await followupWithdrawal;

        // The wait takes no token, so clearing waits until any other holder of the gate releases
        // it.
        await _feedbackGate.WaitAsync();
        try
        {
            // An outbox is opened only to be cleared, and only if it was already opened this
            // session or its storage exists on disk; otherwise nothing new is created.
            if (_feedbackInitialized || Directory.Exists(Path.Combine(_paths.RootDirectory, "UserFeedback")))
            {
                await _feedbackOutbox.InitializeAsync();
                _feedbackInitialized = true;
                // If clearing throws, the flag stays true and the lists below keep their entries,
                // but the finally still releases the gate and notifies.
                await _feedbackOutbox.DisableAndClearAsync();
            }
            if (_followupInitialized
                || File.Exists(Path.Combine(_paths.RootDirectory, "UserFeedback", "followup-outbox.db")))
            {
                await _followupOutbox.InitializeAsync();
                _followupInitialized = true;
                await _followupOutbox.DisableAndClearAsync();
            }
            FeedbackLocalFollowupEntries.Clear();
            SelectedFeedback = null;
            FeedbackEntries.Clear();
            FeedbackStatus = SR.Get("Vm.Feedback.Cleared");
        }
        finally
        {
            _feedbackGate.Release();
            NotifyFeedbackState();
        }
    }

    /// <summary>
    /// Saves only when the checkbox is ticked, the policy reports availability (a null policy
    /// counts as unavailable) and the user confirms. If any of these is missing, nothing changes
    /// and the checkbox stays ticked.
    /// </summary>
    private async Task RecordDiagnosticVerificationAsync()
    {
        // The checkbox is only a transient button intention. The confirmation
        // dialog is deliberately mandatory even if a stale posture predicate
        // still permits the browser action.
        try
        {
            if (DiagnosticVerificationConsentAccepted
                && _activationPolicy?.DiagnosticVerificationAvailable == true
                && _dialogs.Confirm(SR.Get("Vm.Diag.ConfirmTitle"), SR.Get("Vm.Diag.ConfirmBody")))
            {
                var evidenceId = await _diagnostics!.RecordConnectivityVerificationAsync(
                        DiagnosticContext(), confirmed: true, CancellationToken.None);
                // The checkbox resets after a save and after a failure, so each save needs a fresh
                // tick.
                DiagnosticVerificationConsentAccepted = false;
                DiagnosticVerificationStatus = SR.Format("Vm.Diag.SavedLocally", evidenceId.ToString("D"));
            }
        }
        catch (Exception exception) when (exception is not (OutOfMemoryException or StackOverflowException or AccessViolationException))
        {
            // Every exception except the three excluded ones ends here as an unconfirmed status
            // instead of propagating.
            DiagnosticVerificationConsentAccepted = false;
            DiagnosticVerificationStatus = SR.Get("Vm.Diag.SaveUnconfirmed");
        }
    }

    /// <summary>
    /// The finally always removes the operation from the pending set and completes Completion, even
    /// if the action, the error handler or the IsBusy reset throws. ownsBusy decides whether this
    /// call sets and clears IsBusy.
    /// </summary>
    private async Task RunUiOperationAsync(UiOperation operation, Func<CancellationToken, Task> action, bool ownsBusy)
    {
        try
        {
            try
            {
                if (ownsBusy) IsBusy = true;
                var token = operation.Cancellation?.Token ?? CancellationToken.None;
                // A token already cancelled skips the action and is recorded as a failure, like
                // any other exception.
                token.ThrowIfCancellationRequested();
                await action(token).ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                operation.Failure = exception;
                try
                {
                    // During shutdown, a clean cancellation of an operation watched for close only
                    // sets a status instead of going through HandleError.
                    if (UiAdmissionSealed && operation.ObservedForClose && operation.IsCleanCancellation)
                        StatusMessage = SR.Get("Vm.Operations.CancelledForShutdown");
                    else
                        HandleError(exception);
                }
                catch (Exception consumptionFailure)
                {
                    // A failure while reporting is kept on the operation rather than thrown, so
                    // the finally still does its bookkeeping.
                    operation.ConsumptionFailure = consumptionFailure;
                }
            }
        }
        finally
        {
            try
            {
                if (ownsBusy) IsBusy = false;
            }
            catch (Exception busyFailure)
            {
                // ??= keeps the first consumption failure and ignores later ones.
                operation.ConsumptionFailure ??= busyFailure;
            }
            // |= keeps a cancellation recorded earlier, and the source is read here before it is
            // disposed below.
            operation.CancellationRequested |= operation.Cancellation?.IsCancellationRequested ?? false;
            // For example, an operation watched for close that ends in a clean cancellation is not
            // marked unsafe, but the same operation failing with any other exception is.
            if (operation.Failure is IOfficeCleanupUnconfirmed
                || operation.ConsumptionFailure is not null
                || operation.CancellationFailure is not null
                || (operation.ObservedForClose && operation.Failure is not null && !operation.IsCleanCancellation))
            {
                _unsafeUiOperations.Add(operation);
            }
            _pendingUiOperations.Remove(operation);
            operation.Cancellation?.Dispose();
            // TrySetResult never carries the exception, so whoever awaits Completion must read
            // Failure itself.
            operation.Completion.TrySetResult();
        }
    }

    private async Task LoadPreviewPageAsync(CancellationToken cancellationToken)
    {
        var document = SelectedPreviewDocument
            ?? throw new DomainValidationException(SR.Get("Vm.Office.SelectPreviewDocFirst"));
        if (_previewProvider is null || !PreviewCurrent)
            throw new DomainValidationException(SR.Get("Vm.Office.GenerateValidPreviewFirst"));
        // The revision and page are captured so a result that arrives after edits or navigation is
        // dropped. If page 3 is requested and the user moves to page 4, the check after the read
        // returns without touching the image.
        var revision = _draftRevision;
        var pageNumber = PreviewPageNumber;
        // Pages are 1-based: with PageCount 5, both 0 and 6 are rejected.
        if (pageNumber < 1 || pageNumber > document.PageCount)
            throw new DomainValidationException(SR.Get("Vm.Office.PreviewPageOutOfRange"));

        // The linked source can be cancelled through _previewLoading on its own, as well as
        // through the caller's token. The field is reset to null in the finally before the using
        // disposes it.
        using var loading = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _previewLoading = loading;
        NotifyOfficeState();
        try
        {
            try
            {
                PreviewPageCaption = SR.Format("Vm.Office.LoadingPage", pageNumber);
                var page = await _previewProvider.ReadPageAsync(document.Path, pageNumber, 1000, loading.Token);
                loading.Token.ThrowIfCancellationRequested();
                if (revision != _draftRevision || SelectedPreviewDocument != document || PreviewPageNumber != pageNumber)
                    return;

                using var stream = new MemoryStream(page.Png);
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes during EndInit, so the stream may be disposed afterwards. Freeze
                // makes the bitmap read-only and usable from other threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                PreviewPageImage = image;
                // Origin pages are zero-based. ElementAtOrDefault gives null when the origin has
                // fewer pages, and then the caption has no worksheet suffix.
                var origin = document.Origin?.Pages.ElementAtOrDefault(pageNumber - 1);
                PreviewPageCaption = SR.Format("Vm.Office.LoadedPageCaption", pageNumber, document.PageCount,
                    origin?.Worksheet is null
                        ? ""
                        : SR.Format("Vm.Office.WorksheetPageSuffix", origin.Worksheet, origin.WorksheetPage));
            }
            catch (OperationCanceledException exception)
                when (loading.IsCancellationRequested && exception is not IOfficeCleanupUnconfirmed)
            {
                // Only cancellations of this load are absorbed; other cancellations and
                // IOfficeCleanupUnconfirmed propagate. The caption changes only if the same
                // document and page are still shown.
                if (SelectedPreviewDocument == document && PreviewPageNumber == pageNumber)
                    PreviewPageCaption = SR.Get("Vm.Office.PageLoadCancelled");
            }
        }
        finally
        {
            _previewLoading = null;
            NotifyOfficeState();
        }
    }

    private async Task RefreshPrintersAsync(bool preserveSelection)
    {
        // Kept IDs are compared without regard to case.
        var selectedIds = preserveSelection
            ? Printers.Where(printer => printer.IsSelected)
                .Select(printer => printer.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : null;
        // Resumes on the captured context because the collection is changed afterwards.
        var profiles = await CurrentCapabilities.GetPrintersAsync(CancellationToken.None).ConfigureAwait(true);
        var preferredPrinterId = PreferredPrinterIdForMode;
        // A refresh invalidates the preview and withdraws the distinct-printers confirmation.
        MarkPreviewDirty();
        _distinctPrintersConfirmed = false;
        OnPropertyChanged(nameof(DistinctPrintersConfirmed));
        Printers.Clear();
        foreach (var profile in profiles)
        {
            var usable = !profile.IsVirtual && profile.IsOnline;
            // Rows are chosen by the earlier selection if it is kept, otherwise by the preferred
            // printer, otherwise all are chosen only in Simulation mode. Virtual or offline
            // printers are never selected.
            var selected = selectedIds is null
                ? preferredPrinterId is null
                    ? SelectedMode.Value == OperatorMode.Simulation
                    : MatchesPrinter(profile.PrinterId, preferredPrinterId)
                : selectedIds.Contains(profile.PrinterId);
            Printers.Add(CreatePrinterRow(profile, usable & selected));
        }
        NotifyUiState();
        StatusMessage = SelectedMode.Value == OperatorMode.Simulation
            ? SR.Get("Vm.Main.LoadedSimPrinters")
            : SR.Get("Vm.Main.RefreshedWinPrinters");
    }

    private async Task StopFieldStageAsync()
    {
        Interlocked.Increment(ref _fieldStageEpoch);
        try { _fieldPlanRequest?.Cancel(); } catch (ObjectDisposedException) { }
        // The stage is detached before its stop is awaited. If StopAsync throws, the summary and
        // notification after it do not run.
        var stage = _fieldStage;
        _fieldStage = null;
        FieldResultConfirmed = false;
        FieldCaseOptions = Array.Empty<string>();
        OnPropertyChanged(nameof(FieldCaseOptions));
        FieldSelectedCase = null;
        if (stage is not null) await stage.StopAsync(CancellationToken.None);
        FieldPlanSummary = SR.Get("Vm.Field.StoppedLocal");
        NotifyFieldTestState();
    }
}
