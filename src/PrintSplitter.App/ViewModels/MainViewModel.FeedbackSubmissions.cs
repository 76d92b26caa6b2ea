/*
 * Drives the feedback side of the main screen: writing problem reports into a local outbox,
 * uploading them, and asking the service for processing status and fix follow-up history. Every
 * feedback command runs through FeedbackOperation, which allows one operation at a time, clears
 * the follow-up list, links cancellation to the feedback lifetime and turns expected failures into
 * a status message. Each operation first derives a binding from the stored device identity, the
 * license state and the authenticated lease, then prepares the outbox for that binding. Status and
 * history queries check the server's answer against the local receipt and the binding, and drop
 * the answer if the selection or history generation changed while it was in flight. Field-test
 * properties reset their confirmation whenever an input changes.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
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
    /// Sets up the outbox under the app root, the follow-up and update-catalog parts, and the five
    /// feedback commands, so it must run before any of those commands is used.
    /// </summary>
    private void InitializeFeedback()
    {
        _feedbackOutbox = new(_paths.RootDirectory);
        InitializeFeedbackFollowup();
        InitializeUpdateCatalog();
        PropertyChanged += (_, p) =>
        {
            // A change of license or consent makes the shown history and any captured fix
            // candidate belong to the old authorization, so both are dropped.
            if (p.PropertyName is nameof(LicenseStatus) or nameof(LicenseConsentAccepted)) { ClearFeedbackFollowupHistory(); InvalidateFeedbackCandidate(); }
        };
        FeedbackDraft.PropertyChanged += (_, _) => NotifyFeedbackState();
        QueueFeedbackCommand = new AsyncRelayCommand(() => FeedbackOperation(async ct =>
        {
            var submission = FeedbackDraft.CreateSubmission();
            // The confirmation shows the exact serialized payload as UTF-8 text; declining returns
            // before any binding or outbox work.
            if (!_dialogs.Confirm(SR.Get("Vm.Feedback.ConfirmSaveTitle"), SR.Format("Vm.Feedback.ConfirmSaveBody", Encoding.UTF8.GetString(UserFeedbackContract.Serialize(submission))))) return;
            var binding = await FeedbackBinding(ct);
            await PrepareFeedbackStore(binding, ct);
            // EnqueueAsync reporting false is treated as a full outbox, and the list is not
            // refreshed.
            if (!await _feedbackOutbox.EnqueueAsync(binding, submission, ct)) { FeedbackStatus = SR.Get("Vm.Feedback.OutboxFull"); return; }
            await RefreshFeedbackEntries(binding, ct);
            // If the refreshed list already shows this submission id as received, the report is a
            // resend of something the service has acknowledged.
            FeedbackStatus = FeedbackEntries.Any(row => row.SubmissionId == submission.SubmissionId && row.State == SR.Get("Vm.Feedback.StateReceived")) ? SR.Get("Vm.Feedback.AlreadyHasReceipt") : SR.Get("Vm.Feedback.SavedToOutbox");
        }), () => CanQueueFeedback);
        SyncFeedbackCommand = new AsyncRelayCommand(() => FeedbackOperation(async ct =>
        {
            var binding = await FeedbackBinding(ct);
            await PrepareFeedbackStore(binding, ct);
            var policy = await _activation.Client.GetPolicyAsync(ct);
            // When the service is closed or no longer accepts the stored consent version, nothing
            // is uploaded, but the local list is still reloaded so pending rows stay visible.
            if (!policy.FeedbackAvailable || !policy.EnrollmentOpen || !DiagnosticConsentVersions.Accepted(policy, binding.ConsentVersion))
            {
                FeedbackStatus = SR.Get("Vm.Feedback.ServiceNotOpen");
                await RefreshFeedbackEntries(binding, ct);
                return;
            }
            // The uploader is built for this one sync and set back to null in FeedbackOperation's
            // finally block.
            _feedbackUploader = new(_feedbackOutbox, new WindowsDeviceIdentityStore(_paths.RootDirectory),
                hash => new WindowsProtectedLicenseStore(_paths.RootDirectory, hash), (IUserFeedbackTransport)_activation.Client, _activation.PublicKeys);
            var accepted = await _feedbackUploader.FlushOnceAsync(ct);
            await RefreshFeedbackEntries(binding, ct);
            var stats = await _feedbackOutbox.StatsAsync(ct);
            FeedbackStatus = SR.Format("Vm.Feedback.SyncSummary", accepted, stats.Pending);
        }), () => CanManageFeedback);
        RefreshFeedbackCommand = new AsyncRelayCommand(() => FeedbackOperation(async ct =>
        {
            var binding = await FeedbackBinding(ct);
            await PrepareFeedbackStore(binding, ct);
            await RefreshFeedbackEntries(binding, ct);
            FeedbackStatus = SR.Get("Vm.Feedback.LoadedLocal");
        }), () => CanManageFeedback);
        QueryFeedbackStatusCommand = new AsyncRelayCommand(() => FeedbackOperation(async ct =>
        {
            // Selection and generation are read before any await so the later checks can detect a
            // new selection or a history clear during the request.
            var selected = SelectedFeedback; var generation = _feedbackHistoryGeneration;
            if (selected is null || _activation?.Client is not IUserFeedbackStatusTransport transport) return;
            var binding = await FeedbackBinding(ct);
            await PrepareFeedbackStore(binding, ct);
            // A status lookup needs a local receipt among the first 100 read; pending-only reports
            // fail here.
            var receipt = (await _feedbackOutbox.ReadReceiptsAsync(binding, 100, ct))
                .SingleOrDefault(x => x.Submission.SubmissionId == selected.SubmissionId)?.Receipt
                ?? throw new DomainValidationException("FEEDBACK_LOCAL_RECEIPT_REQUIRED");
            var identityStore = new WindowsDeviceIdentityStore(_paths.RootDirectory);
            using var identity = await identityStore.LoadAsync(ct);
            if (identity.DeviceKeyHash != binding.DeviceKeyHash) throw new DomainValidationException("FEEDBACK_ACCOUNT_CHANGED");
            var result = await transport.GetFeedbackStatusAsync(identity, binding.GrantId, binding.ConsentVersion, selected.SubmissionId, ct);
            // The answer must use schema 1, echo the lookup hash of this grant, consent version
            // and id, and carry receipt and processing together or neither. Example: receipt
            // present with processing null gives false != true, which throws.
            if (result.SchemaVersion != 1 || result.LookupHash != UserFeedbackLookupContract.RequestHash(binding.GrantId, binding.ConsentVersion, selected.SubmissionId) ||
                (result.Receipt is null != (result.Processing is null)) || result.Processing is { IssueRevision: < 0 })
                throw new DomainValidationException("FEEDBACK_STATUS_INVALID");
            ct.ThrowIfCancellationRequested();
            // The binding is derived again after the network call and compared with the one taken
            // before it, so a change of account or consent during the request fails the operation.
            if (await FeedbackBinding(ct) != binding) throw new DomainValidationException("FEEDBACK_ACCOUNT_CHANGED");
            ct.ThrowIfCancellationRequested();
            // A stale answer is dropped quietly instead of being shown against another row.
            if (generation != _feedbackHistoryGeneration || SelectedFeedback != selected) return;
            if (result.SubmissionId != selected.SubmissionId || (result.Receipt is not null && result.Receipt != receipt)) throw new DomainValidationException("FEEDBACK_RECEIPT_MISMATCH");
            // A null processing state means the service has no record; any state outside the four
            // known values is rejected.
            var state = result.Processing?.State switch
            {
                UserFeedbackProcessing.Received => SR.Get("Vm.Feedback.ProcReceived"),
                UserFeedbackProcessing.UnderReview => SR.Get("Vm.Feedback.ProcUnderReview"),
                UserFeedbackProcessing.Reproduced => SR.Get("Vm.Feedback.ProcReproduced"),
                UserFeedbackProcessing.AwaitingYourConfirmation => SR.Get("Vm.Feedback.ProcAwaitingConfirm"),
                null => SR.Get("Vm.Feedback.ProcNotFound"),
                _ => throw new DomainValidationException("FEEDBACK_STATUS_INVALID")
            };
            var index = FeedbackEntries.ToList().FindIndex(x => x.SubmissionId == selected.SubmissionId);
            // Rows are replaced with a copy rather than changed in place, and the selection is
            // pointed at the copy so it still matches the list.
            if (index >= 0 && selected.State != state) { var updated = selected with { State = state }; FeedbackEntries[index] = updated; SelectedFeedback = updated; }
            CaptureFeedbackCandidate(binding, result);
            var candidate = result.Processing?.CandidateFixVersion;
            // The status names a candidate fix version only when the processing state carries one.
            FeedbackStatus = candidate is null ? SR.Get("Vm.Feedback.QueriedStatus") : SR.Format("Vm.Feedback.CandidateFixStatus", candidate);
        }), () => CanQueryFeedbackStatus);
        QueryFeedbackFollowupHistoryCommand = new AsyncRelayCommand(() => FeedbackOperation(async ct =>
        {
            var selected = SelectedFeedback; var generation = _feedbackHistoryGeneration;
            // Follows the status query, except that the binding and generation checks come before
            // the answer is validated.
            if (selected is null || _activation?.Client is not IUserFeedbackFollowupTransport transport) return;
            var binding = await FeedbackBinding(ct);
            await PrepareFeedbackStore(binding, ct);
            var receipt = (await _feedbackOutbox.ReadReceiptsAsync(binding, 100, ct))
                .SingleOrDefault(x => x.Submission.SubmissionId == selected.SubmissionId)?.Receipt
                ?? throw new DomainValidationException("FEEDBACK_LOCAL_RECEIPT_REQUIRED");
            var identityStore = new WindowsDeviceIdentityStore(_paths.RootDirectory);
            using var identity = await identityStore.LoadAsync(ct);
            if (identity.DeviceKeyHash != binding.DeviceKeyHash) throw new DomainValidationException("FEEDBACK_ACCOUNT_CHANGED");
            var result = await transport.GetFeedbackFollowupHistoryAsync(identity, binding.GrantId, binding.ConsentVersion, selected.SubmissionId, ct);
            ct.ThrowIfCancellationRequested();
            if (await FeedbackBinding(ct) != binding) throw new DomainValidationException("FEEDBACK_ACCOUNT_CHANGED");
            ct.ThrowIfCancellationRequested();
            if (generation != _feedbackHistoryGeneration || SelectedFeedback != selected) return;
            // At most 32 entries are accepted, and with no receipt the list must be empty.
            if (result.SchemaVersion != 1 || result.SubmissionId != selected.SubmissionId ||
                result.LookupHash != UserFeedbackLookupContract.RequestHash(binding.GrantId, binding.ConsentVersion, selected.SubmissionId) ||
                result.Entries is null || result.Entries.Length > 32 || (result.Receipt is null && result.Entries.Length != 0))
                throw new DomainValidationException("FEEDBACK_FOLLOWUP_HISTORY_INVALID");
            if (result.Receipt is not null && result.Receipt != receipt) throw new DomainValidationException("FEEDBACK_RECEIPT_MISMATCH");
            // ToArray maps every entry before any row is added, so one unknown outcome throws and
            // leaves the list empty.
            foreach (var row in result.Entries.Select(entry =>
            {
                var id = entry.FollowupId;
                var revision = entry.IssueRevision;
                var version = entry.TestedVersion;
                var outcome = entry.Outcome switch
                {
                    UserFeedbackFollowupOutcome.ConfirmedResolved => SR.Get("Vm.Feedback.OutcomeResolved"),
                    UserFeedbackFollowupOutcome.StillFailing => SR.Get("Vm.Feedback.OutcomeStillFailing"),
                    UserFeedbackFollowupOutcome.UnableToVerify => SR.Get("Vm.Feedback.OutcomeUnable"),
                    _ => throw new DomainValidationException("FEEDBACK_FOLLOWUP_HISTORY_INVALID")
                };
                // "u" formats the time as universal sortable text, like the received column of the
                // main list.
                return new FeedbackFollowupDisplayRow(id, revision, version, outcome, entry.ReceivedAtUtc.ToString("u"));
            }).ToArray())
                FeedbackFollowupEntries.Add(row);
            FeedbackFollowupStatus = result.Receipt is null ? SR.Get("Vm.Feedback.FollowupNotFound") :
                result.Entries.Length == 0 ? SR.Get("Vm.Feedback.FollowupEmpty") : SR.Format("Vm.Feedback.FollowupQueried", result.Entries.Length);
            // This query only reads history; it submits nothing.
            FeedbackStatus = SR.Get("Vm.Feedback.FollowupQueryOnly");
        }), () => CanQueryFeedbackFollowupHistory);
    }

    private void ClearFeedbackFollowupHistory()
    {
        // Raising the generation makes any in-flight status or history query discard its answer at
        // the generation check.
        _feedbackHistoryGeneration++;
        FeedbackFollowupEntries.Clear();
        FeedbackFollowupStatus = SR.Get("Vm.Feedback.InitialFollowupStatus");
    }

    private async Task<UserFeedbackOutboxBinding> FeedbackBinding(CancellationToken ct)
    {
        // Consent withdrawal is checked here before any disk read and again after the lease is
        // authenticated.
        if (_activation?.Client is not IUserFeedbackTransport || _consentSession.IsWithdrawn)
        {
            InvalidateFeedbackCandidate();
            throw new DomainValidationException("FEEDBACK_NOT_AVAILABLE");
        }
        using var identity = await new WindowsDeviceIdentityStore(_paths.RootDirectory).LoadAsync(ct);
        var state = await new WindowsProtectedLicenseStore(_paths.RootDirectory, identity.DeviceKeyHash).ReadAsync(ct);
        // Authorization needs stored consent, no server denial, a known disclosure version, stored
        // state from this device, and a public key for the stored key id.
        if (!state.DiagnosticConsent || state.ServerDenied || !KnownStoredDisclosure(state.ConsentVersion) ||
            state.DeviceKeyHash != identity.DeviceKeyHash || !_activation.PublicKeys.TryGetValue(state.KeyId, out var key))
        {
            InvalidateFeedbackCandidate();
            throw new DomainValidationException("FEEDBACK_AUTHORIZATION_REQUIRED");
        }
        // The lease is verified with that key and bound to this device's key hash; its key id must
        // match the stored one.
        var lease = BetaLeaseVerifier.Authenticate(state.Lease, key, identity.DeviceKeyHash);
        if (!lease.Allowed || lease.Claims.KeyId != state.KeyId || _consentSession.IsWithdrawn)
        {
            InvalidateFeedbackCandidate();
            throw new DomainValidationException("FEEDBACK_AUTHORIZATION_REQUIRED");
        }
        // The binding joins device, grant, consent version and consent generation, so a renewed
        // consent yields a different binding.
        var binding = new UserFeedbackOutboxBinding(identity.DeviceKeyHash, lease.Claims.GrantId, state.ConsentVersion, state.ConsentGeneration);
        // A captured fix candidate is only kept while the binding that produced it is unchanged.
        if (_feedbackCandidate is not null && _feedbackCandidate.Binding != binding) InvalidateFeedbackCandidate();
        return binding;
    }

    private async Task PrepareFeedbackStore(UserFeedbackOutboxBinding binding, CancellationToken ct)
    {
        // The flag is set only after InitializeAsync finishes, so a failed initialization is tried
        // again next time.
        if (!_feedbackInitialized) { await _feedbackOutbox.InitializeAsync(ct); _feedbackInitialized = true; }
        // A withdrawal surfaces as cancellation, which FeedbackOperation reports with the
        // cancelled-or-timeout message.
        ct.ThrowIfCancellationRequested(); if (_consentSession.IsWithdrawn) throw new OperationCanceledException(ct);
        await _feedbackOutbox.EnableAsync(binding, ct);
    }

    /// <summary>
    /// Both lists are read before the rows are cleared, so a failed read keeps the old rows;
    /// pending rows come first, at most 100 of each kind.
    /// </summary>
    private async Task RefreshFeedbackEntries(UserFeedbackOutboxBinding binding, CancellationToken ct)
    {
        var pending = await _feedbackOutbox.ListPendingAsync(binding, 100, ct);
        var receipts = await _feedbackOutbox.ReadReceiptsAsync(binding, 100, ct);
        ct.ThrowIfCancellationRequested();
        SelectedFeedback = null; FeedbackEntries.Clear();
        foreach (var p in pending) FeedbackEntries.Add(new(p.Submission.SubmissionId, SR.Get("Vm.Feedback.StatePending"), string.Empty));
        foreach (var r in receipts) FeedbackEntries.Add(new(r.Submission.SubmissionId, SR.Get("Vm.Feedback.StateReceived"), r.Receipt.ReceivedAtUtc.ToString("u")));
    }

    private async Task FeedbackOperation(Func<CancellationToken, Task> operation)
    {
        // A zero timeout makes a second command while one runs return at once instead of queueing.
        if (!await _feedbackGate.WaitAsync(0)) return;
        ClearFeedbackFollowupHistory(); using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_feedbackLifetime.Token);
        try { _feedbackOperationCancellation = cancel; _feedbackBusy = true; NotifyFeedbackState(); await operation(cancel.Token); }
        catch (OperationCanceledException) { FeedbackStatus = SR.Get("Vm.Feedback.CancelledOrTimeout"); }
        catch (Exception e) when (e is IOException or HttpRequestException or System.Security.Cryptography.CryptographicException or JsonException or DomainValidationException or System.Data.Common.DbException or InvalidOperationException or ArgumentException) { FeedbackStatus = SR.Get("Vm.Feedback.OperationFailed"); }
        finally { _feedbackUploader = null; _followupUploader = null; _feedbackOperationCancellation = null; _feedbackBusy = false; _feedbackGate.Release(); NotifyFeedbackState(); }
    }

    private async Task StopFeedbackAsync()
    {
        // Cancelling the lifetime cancels the linked token of a running operation; waiting on the
        // gate then blocks until that operation's finally has released it.
        ClearUpdateCatalog(); ClearFeedbackFollowupHistory(); InvalidateFeedbackCandidate(); _feedbackLifetime.Cancel();
        await _feedbackGate.WaitAsync(); _feedbackGate.Release();
    }

    private void NotifyFeedbackState()
    {
        OnPropertyChanged(nameof(CanEditFeedback)); OnPropertyChanged(nameof(CanManageFeedback)); OnPropertyChanged(nameof(CanQueueFeedback));
        // Availability of the update check is raised here too, so feedback busy state and update
        // state stay in step.
        OnPropertyChanged(nameof(CanQueryFeedbackStatus)); OnPropertyChanged(nameof(CanQueryFeedbackFollowupHistory)); NotifyFollowupState(); OnPropertyChanged(nameof(CanCheckUpdates));
        (CheckUpdatesCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        NotifyUpdatePreparation();
        foreach (var command in new ICommand[] { QueueFeedbackCommand, SyncFeedbackCommand, RefreshFeedbackCommand, QueryFeedbackStatusCommand, QueryFeedbackFollowupHistoryCommand })
            (command as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }
    /// <summary>
    /// Without a configured service disclosure, a built-in consent version string is used.
    /// </summary>
    private string FieldConsentVersion => _fieldConfiguration?.ServiceDisclosure?.ConsentVersion ?? "ps-field-results-20261017-v1";
    public IReadOnlyList<string> FieldCaseOptions { get; private set; } = [];
    public IReadOnlyList<FieldTestOutcome> FieldOutcomeOptions { get; } = [FieldTestOutcome.Passed, FieldTestOutcome.Failed, FieldTestOutcome.Blocked, FieldTestOutcome.DriverStallAborted];
    /// <summary>
    /// Changing the case, outcome or duration clears the confirmation, so a result must be
    /// confirmed again after any edit.
    /// </summary>
    public string FieldSelectedCase { get => _fieldSelectedCase; set { if (SetProperty(ref _fieldSelectedCase, value)) FieldResultConfirmed = false; } }
    public FieldTestOutcome FieldSelectedOutcome { get => _fieldOutcome; set { if (SetProperty(ref _fieldOutcome, value)) FieldResultConfirmed = false; } }
    public long FieldDurationMilliseconds { get => _fieldDuration; set { if (SetProperty(ref _fieldDuration, value)) FieldResultConfirmed = false; } }
    public bool FieldResultConfirmed { get => _fieldResultConfirmed; set { if (SetProperty(ref _fieldResultConfirmed, value)) NotifyFieldTestState(); } }
    public string FieldPlanSummary { get => _fieldPlanSummary; private set => SetProperty(ref _fieldPlanSummary, value); }
    public bool FieldResultConsentChecked { get => _fieldConsentChecked; set { if (SetProperty(ref _fieldConsentChecked, value)) NotifyFieldTestState(); } }
    public string FieldResultStatus { get => _fieldStatus; private set => SetProperty(ref _fieldStatus, value); }
    public bool CanAcceptFieldResultConsent => _initialized && !IsBusy && _fieldConfiguration is not null && _fieldAuthorization is not null;
    /// <summary>
    /// Recording needs an unstopped field stage and a confirmed result besides the initialized,
    /// not-busy state.
    /// </summary>
    public bool CanRecordFieldResult => _initialized && !IsBusy && !_fieldStopped && _fieldStage is not null && FieldResultConfirmed;
    /// <summary>
    /// The pending-arrangement note and the not-open text appear only when no service disclosure is
    /// configured; otherwise the service origin, consent version and arrangement are filled in.
    /// </summary>
    public string FieldResultDisclosure => SR.Format("Vm.Field.DisclosureBase", _fieldConfiguration?.ServiceDisclosure is null ? SR.Get("Vm.Field.DisclosurePendingArrangement") : "",
        _fieldConfiguration?.ServiceDisclosure is { } d ? SR.Format("Vm.Field.DisclosureServiceDetail", d.ServiceOrigin.AbsoluteUri, d.ConsentVersion, d.ServiceArrangement) : SR.Get("Vm.Field.DisclosureNotOpen"));
    public ICommand ReadFieldResultStatusCommand { get; private set; }
    public ICommand WithdrawFieldResultConsentCommand { get; private set; }
    public ICommand AcceptFieldResultConsentCommand { get; private set; }
    public ICommand ReadFieldPlanCommand { get; private set; }
    public ICommand RecordFieldResultCommand { get; private set; }
    public ICommand SyncFieldResultsCommand { get; private set; }
    public ICommand StopFieldStageCommand { get; private set; }
}
