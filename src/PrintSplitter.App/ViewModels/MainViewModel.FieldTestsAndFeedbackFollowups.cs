/*
 * Drives the field-test and feedback follow-up parts of the main view model through commands built
 * in InitializeFieldTests and InitializeFeedbackFollowup; each command runs inside RunAsync or
 * FeedbackOperation and is gated by a can-execute check. Field testing moves from consent to
 * loading an assigned plan into a stage session, recording results locally and flushing them with
 * an uploader. The shared _fieldStopped flag and the _fieldLifetime token gate every step, and
 * withdrawal or stop tears the chain down. Feedback follow-ups capture a resolved fix candidate
 * from a status response, freeze the user's confirmed report, queue it in an outbox and upload it,
 * re-checking the account binding around awaits. NotifyFieldTestState and NotifyFollowupState must
 * run after state changes so bound buttons re-evaluate, and a few AI assistant settings are
 * exposed as draft properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PrintSplitter.App.Services;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Infrastructure;
using PrintSplitter.WindowsPrinting;

namespace PrintSplitter.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Accepts consent only when the service is configured, authorization exists and the checkbox
    /// is ticked. After a confirmed dialog it halts any running stage and uploader, stores the
    /// consent and rebinds the outbox to it. Declining the dialog returns before any state changes.
    /// </summary>
    private async Task AcceptFieldResultConsentAsync()
    {
        if (_fieldConfiguration is null || _fieldAuthorization is null || !FieldResultConsentChecked)
        {
            throw new DomainValidationException(
                SR.Get("Vm.Field.ServiceClosedOrNoConsent"));
        }

        // The prior consent state, if any, supplies the revision passed to AcceptAsync; with no
        // stored state, null is passed.
        FieldTestConsentState? before = await _fieldConsents
            .ReadAsync(_fieldLifetime.Token)
            .ConfigureAwait(true);
        using IDeviceIdentity identity = await new WindowsDeviceIdentityStore(_paths.RootDirectory)
            .LoadAsync(_fieldLifetime.Token)
            .ConfigureAwait(true);
        // A null grant means the device has no eligible grant, so consent is refused before the
        // user is even asked.
        Guid grant = await _fieldAuthorization
            .ReadEligibleGrantAsync(identity, _fieldLifetime.Token)
            .ConfigureAwait(true) ?? throw new DomainValidationException(
                SR.Get("Vm.Field.AuthNotVerified"));
        if (!_dialogs.Confirm(
            SR.Get("Vm.Field.ConfirmConsentTitle"),
            SR.Get("Vm.Field.ConfirmConsentBody")))
        {
            return;
        }

        // Marked stopped before teardown, so ReadFieldBindingAsync and the command guards reject
        // field work while the old stage and uploader shut down and the new consent is written.
        _fieldStopped = true;
        await StopFieldStageAsync().ConfigureAwait(true);
        if (_fieldUploader is not null)
        {
            // The previous uploader is withdrawn here and replaced below, so the old instance is
            // not reused under the new consent.
            await _fieldUploader.WithdrawAsync(_fieldLifetime.Token).ConfigureAwait(true);
        }

        FieldTestConsentState consent = await _fieldConsents.AcceptAsync(
            identity.DeviceKeyHash,
            grant,
            FieldConsentVersion,
            before?.Revision,
            _fieldLifetime.Token).ConfigureAwait(true);
        await _fieldOutbox.InitializeAsync(_fieldLifetime.Token).ConfigureAwait(true);
        // A prior authorization may have stopped the shared channel before the user signed the new
        // consent. Reopen the channel only after consent has entered the lifecycle ceremony.
        await _fieldOutbox.DisableAndClearAsync(_fieldLifetime.Token).ConfigureAwait(true);
        // The outbox is enabled with the binding returned by AcceptAsync, not with one read
        // earlier.
        await _fieldOutbox.EnableAsync(consent.Binding, _fieldLifetime.Token)
            .ConfigureAwait(true);
        // A fresh uploader is created and the stopped flag lifted only after the outbox is
        // enabled; the checkbox is cleared so another acceptance needs a new tick.
        _fieldUploader = NewFieldUploader();
        _fieldStopped = false;
        FieldResultConsentChecked = false;
        FieldResultStatus = SR.Get("Vm.Field.Consented");
        NotifyFieldTestState();
    }

    /// <summary>
    /// The null-forgiving operators rely on callers having already checked configuration and
    /// authorization, as AcceptFieldResultConsentAsync and ReadFieldBindingAsync do.
    /// </summary>
    private FieldTestResultUploader NewFieldUploader() => new(
        _fieldOutbox,
        new WindowsDeviceIdentityStore(_paths.RootDirectory),
        _fieldAuthorization!,
        _fieldConfiguration!.Results);

    /// <summary>
    /// Returns the outbox binding the current device identity is authorized for, failing when the
    /// session is stopped, the service is not configured or no authorized binding exists; the
    /// identity is disposed once the read completes.
    /// </summary>
    private async Task<FieldTestOutboxBinding> ReadFieldBindingAsync()
    {
        if (_fieldStopped || _fieldConfiguration is null || _fieldAuthorization is null)
        {
            throw new DomainValidationException(SR.Get("Vm.Field.ServiceClosedOrStopped"));
        }

        using IDeviceIdentity identity = await new WindowsDeviceIdentityStore(_paths.RootDirectory)
            .LoadAsync(_fieldLifetime.Token)
            .ConfigureAwait(true);
        return await _fieldAuthorization.ReadAuthorizedBindingAsync(
            identity,
            _fieldLifetime.Token).ConfigureAwait(true) ?? throw new DomainValidationException(
                SR.Get("Vm.Field.ConsentAndAuthRequired"));
    }

    /// <summary>
    /// Loads the assigned plan into a new stage session while guarding against changes during
    /// awaits: the binding, the epoch with the stop flag, and the installed release are each
    /// checked again after the plan arrives, and any mismatch abandons the load without installing
    /// a stage.
    /// </summary>
    private async Task ReadFieldPlanAsync()
    {
        // Any running stage is stopped first, and the epoch is captured after that stop so later
        // comparisons see only what happens during this load.
        await StopFieldStageAsync().ConfigureAwait(true);
        long epoch = _fieldStageEpoch;
        using CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(
            _fieldLifetime.Token);
        try
        {
            // The request is published while it runs; the finally clears the field only if it
            // still refers to this request, so a newer load's source is left in place.
            _fieldPlanRequest = request;
            // This binding is compared with a second read after the plan fetch; if the authorized
            // binding changed meanwhile, the two differ and the load fails with BindingChanged.
            FieldTestOutboxBinding binding = await ReadFieldBindingAsync().ConfigureAwait(true);
            FieldTestInstalledRelease installed = await _fieldConfiguration!.ReadInstalledAsync(
                request.Token).ConfigureAwait(true);
            using IDeviceIdentity identity = await new WindowsDeviceIdentityStore(_paths.RootDirectory)
                .LoadAsync(_fieldLifetime.Token)
                .ConfigureAwait(true);
            FieldTestAssignedStage? plan = await _fieldConfiguration.Plans.ReadAsync(
                identity,
                binding,
                request.Token).ConfigureAwait(true);
            request.Token.ThrowIfCancellationRequested();
            if (await ReadFieldBindingAsync().ConfigureAwait(true) != binding)
            {
                throw new DomainValidationException(SR.Get("Vm.Field.BindingChanged"));
            }
            // Having no assignment is not an error: the status reports it, and the stage stopped
            // above is not replaced.
            if (plan is null)
            {
                FieldResultStatus = SR.Get("Vm.Field.NoAssignedPlan");
                return;
            }
            // A plan issued for a binding other than the one just authorized is rejected.
            if (plan.Binding != binding)
            {
                throw new DomainValidationException(SR.Get("Vm.Field.PlanBindingMismatch"));
            }
            // Enabling the outbox comes before the final epoch and release checks, so those checks
            // also cover the time spent on these awaits.
            await _fieldOutbox.InitializeAsync(_fieldLifetime.Token).ConfigureAwait(true);
            await _fieldOutbox.EnableAsync(binding, _fieldLifetime.Token).ConfigureAwait(true);
            // If the epoch has moved since it was captured or the session was stopped during the
            // awaits above, the load ends as cancelled instead of installing a stale stage.
            if (epoch != _fieldStageEpoch || _fieldStopped)
            {
                throw new OperationCanceledException(request.Token);
            }
            // The installed release must still equal the value captured at the start, so a plan is
            // never paired with a release that changed mid-load.
            if (await _fieldConfiguration.ReadInstalledAsync(request.Token).ConfigureAwait(true) != installed)
            {
                throw new DomainValidationException(SR.Get("Vm.Field.InstallVersionChanged"));
            }
            _fieldStage = new FieldTestStageSession(
                plan,
                installed,
                _fieldOutbox,
                new WindowsDeviceIdentityStore(_paths.RootDirectory),
                _fieldAuthorization!,
                installedSource: _fieldConfiguration.ContentLease);
            // The first case is preselected, the outcome reset to NotRun and confirmation
            // cleared, so a result always needs a fresh confirmation for the new plan.
            FieldCaseOptions = _fieldStage.Assignment.CaseIds;
            OnPropertyChanged(nameof(FieldCaseOptions));
            FieldSelectedCase = FieldCaseOptions[0];
            FieldSelectedOutcome = FieldTestOutcome.NotRun;
            FieldResultConfirmed = false;
            // The plan id is formatted with D (hyphenated groups) and the expiry with O
            // (round-trip ISO 8601).
            FieldPlanSummary = SR.Format(
                    "Vm.Field.PlanSummaryFormat",
                    _fieldStage.Assignment.StageId,
                    _fieldStage.Assignment.SoftwareVersion,
                    FieldCaseOptions.Count,
                    _fieldStage.Assignment.PlanId.ToString("D"),
                    _fieldStage.Assignment.PlanRevision,
                    plan.ExpiresAtUtc.ToString("O"));
            FieldResultStatus = SR.Get("Vm.Field.PlanLoaded");
            NotifyFieldTestState();
        }
        finally
        {
            if (ReferenceEquals(_fieldPlanRequest, request))
            {
                _fieldPlanRequest = null;
            }
        }
    }

    /// <summary>
    /// Saves one result for the selected case through the stage session; it needs an unstopped
    /// session with a loaded stage, a selected case and a ticked confirmation.
    /// </summary>
    private async Task RecordFieldResultAsync()
    {
        if (_fieldStopped || _fieldStage is null
            || !FieldResultConfirmed
            || FieldSelectedCase is null)
        {
            throw new DomainValidationException(SR.Get("Vm.Field.SelectCaseAndConfirm"));
        }
        FieldTestResultSubmission submission = await _fieldStage.RecordAsync(
            FieldSelectedCase,
            FieldSelectedOutcome,
            FieldDurationMilliseconds,
            ct: _fieldLifetime.Token).ConfigureAwait(true);
        // Confirmation is cleared after each save, so recording another result requires confirming
        // again.
        FieldResultConfirmed = false;
        FieldResultStatus = SR.Format(
            "Vm.Field.SavedLocally",
            submission.ResultId.ToString("D"),
            submission.Attempt,
            submission.Outcome);
    }

    /// <summary>
    /// Runs one upload cycle and reports the acknowledged count, the cycle status and the outbox's
    /// pending and expired-without-receipt counts.
    /// </summary>
    private async Task SyncFieldResultsAsync()
    {
        // The returned binding is discarded; the call only serves as the guard that throws when
        // the session is stopped or unauthorized.
        await ReadFieldBindingAsync().ConfigureAwait(true);
        await _fieldOutbox.InitializeAsync(_fieldLifetime.Token).ConfigureAwait(true);
        // The uploader is created lazily when no consent acceptance has built one.
        _fieldUploader ??= NewFieldUploader();
        FieldTestUploadCycle cycle = await _fieldUploader.FlushOnceAsync(_fieldLifetime.Token)
            .ConfigureAwait(true);
        FieldTestOutboxStats stats = await _fieldOutbox.StatsAsync(_fieldLifetime.Token)
            .ConfigureAwait(true);
        FieldResultStatus = SR.Format(
            "Vm.Field.SyncSummary",
            cycle.Acknowledged,
            cycle.Status,
            stats.Pending,
            stats.ExpiredWithoutReceipt);
    }

    /// <summary>
    /// Permanent shutdown: cancelling the lifetime token aborts every field call that passes it,
    /// later calls with it see it already cancelled, and the configuration is disposed last.
    /// </summary>
    private async Task StopFieldTestsAsync()
    {
        _fieldStopped = true;
        _fieldLifetime.Cancel();
        await StopFieldStageAsync().ConfigureAwait(false);
        _fieldConfiguration?.Dispose();
    }

    private async Task ReadFieldResultStatusAsync()
    {
        try
        {
            // CancellationToken.None lets the status read work even after StopFieldTestsAsync has
            // cancelled the lifetime token.
            FieldTestConsentState? consent = await _fieldConsents.ReadAsync(
            CancellationToken.None).ConfigureAwait(true);
            if (_fieldStopped)
            {
                FieldResultStatus = SR.Get("Vm.Field.SessionStopped");
                return;
            }
            // Three outcomes: no consent binding, consent but no configured service, or consent
            // with the service ready; e.g. a stored consent with a binding and a null
            // configuration yields ConsentedServiceClosed.
            FieldResultStatus = consent?.Binding is null
                ? SR.Get("Vm.Field.NotConsented")
                : _fieldConfiguration is null
                    ? SR.Get("Vm.Field.ConsentedServiceClosed")
                    : SR.Get("Vm.Field.ConsentedReady");
        }
        catch (Exception exception) when (
            exception is not OutOfMemoryException
            and not StackOverflowException
            and not AccessViolationException)
        {
            // Any failure other than out-of-memory, stack overflow or access violation is shown as
            // unverifiable consent instead of propagating.
            FieldResultStatus = SR.Get("Vm.Field.ConsentUnverifiable");
        }
    }

    /// <summary>
    /// Raises the derived flags and re-queries can-execute on every field command, since their
    /// guards read fields such as _fieldStopped that change without property notifications.
    /// </summary>
    private void NotifyFieldTestState()
    {
        OnPropertyChanged(nameof(CanAcceptFieldResultConsent));
        OnPropertyChanged(nameof(CanRecordFieldResult));
        foreach (System.Windows.Input.ICommand command in new[]
        {
            AcceptFieldResultConsentCommand,
            ReadFieldPlanCommand,
            RecordFieldResultCommand,
            SyncFieldResultsCommand,
            StopFieldStageCommand
        })
        {
            (command as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
        (ReadFieldResultStatusCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (WithdrawFieldResultConsentCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Wires the field-test services and commands; it must run before any field command is used,
    /// because the stores and commands are assigned only here.
    /// </summary>
    private void InitializeFieldTests(FieldTestUiConfiguration? configuration)
    {
        configuration?.ServiceDisclosure?.Validate(configuration.ServiceDisclosure.ServiceOrigin);
        if (configuration is not null && (_activation is null
            || !string.Equals(
                configuration.Installed.SoftwareVersion,
                ClientVersion,
                StringComparison.Ordinal)))
        {
            throw new InvalidOperationException("FIELD_TEST_RUNTIME_RELEASE_CONFIGURATION_INVALID");
        }
        _fieldConfiguration = configuration;
        _fieldConsents = new WindowsProtectedFieldTestConsentStore(_paths.RootDirectory);
        _fieldOutbox = new SqliteFieldTestOutbox(_paths.RootDirectory);
        // Without an activation no authorization is created, so the consent, plan and binding
        // paths all fail their null checks.
        if (_activation is not null)
        {
            _fieldAuthorization = new ProtectedFieldTestAuthorization(
                _fieldConsents,
                licenseHash => new WindowsProtectedLicenseStore(_paths.RootDirectory, licenseHash),
                _activation.PublicKeys,
                FieldConsentVersion);
        }
        // Consent acceptance also needs the checkbox ticked; plan loading and syncing need the
        // session not stopped, while stopping and withdrawal only need initialization.
        ReadFieldResultStatusCommand = new AsyncRelayCommand(() => RunAsync(
            ReadFieldResultStatusAsync), () => _initialized && !IsBusy);
        AcceptFieldResultConsentCommand = new AsyncRelayCommand(() => RunAsync(
            AcceptFieldResultConsentAsync), () => CanAcceptFieldResultConsent
                && FieldResultConsentChecked);
        ReadFieldPlanCommand = new AsyncRelayCommand(() => RunAsync(
            ReadFieldPlanAsync), () => CanAcceptFieldResultConsent && !_fieldStopped);
        RecordFieldResultCommand = new AsyncRelayCommand(() => RunAsync(
            RecordFieldResultAsync), () => CanRecordFieldResult);
        SyncFieldResultsCommand = new AsyncRelayCommand(() => RunAsync(
            SyncFieldResultsAsync), () => CanAcceptFieldResultConsent && !_fieldStopped);
        StopFieldStageCommand = new AsyncRelayCommand(StopFieldStageAsync, () => _initialized);
        // Withdrawal stops the stage, starts the uploader's withdrawal, then withdraws stored
        // consent; the outbox is cleared directly only when there is no uploader, otherwise the
        // uploader's withdrawal task is awaited in its place.
        WithdrawFieldResultConsentCommand = new AsyncRelayCommand(async () =>
        {
            _fieldStopped = true;
            FieldResultConsentChecked = false;
            await StopFieldStageAsync().ConfigureAwait(true);
            // The uploader's withdrawal starts before consent is withdrawn and runs alongside
            // those steps; stop stays null when no uploader exists.
            Task? stop = _fieldUploader?.WithdrawAsync();
            try
            {
                await _fieldConsents.WithdrawAsync().ConfigureAwait(true);
                await _fieldOutbox.InitializeAsync().ConfigureAwait(true);
                if (stop is null)
                {
                    await _fieldOutbox.DisableAndClearAsync().ConfigureAwait(true);
                }
                else
                {
                    await stop.ConfigureAwait(true);
                }
                FieldResultStatus = SR.Get("Vm.Field.RevokedDone");
            }
            catch (Exception exception) when (
                exception is not OutOfMemoryException
                and not StackOverflowException
                and not AccessViolationException)
            {
                // If any step fails, the status reports a partial revocation; the stopped flag
                // stays set either way.
                FieldResultStatus = SR.Get("Vm.Field.RevokePartial");
            }
            finally
            {
                // Awaiting stop again observes the task even when an earlier step threw before it
                // was awaited; IO and database failures from it are ignored here, other exceptions
                // propagate.
                if (stop is not null)
                {
                    try { await stop.ConfigureAwait(true); }
                    catch (Exception exception) when (
                        exception is IOException or System.Data.Common.DbException)
                    {
                    }
                }
                NotifyFieldTestState();
            }
        }, () => _initialized);
    }

    #region User feedback

    /// <summary>
    /// The offered outcome choices; FollowupFieldsValid accepts only an outcome contained in this
    /// array.
    /// </summary>
    public FeedbackOutcomeOption[] FeedbackOutcomeOptions { get; }
    /// <summary>
    /// Shows the candidate's receipt id, issue revision and fix version, or a prompt to query
    /// status when no candidate is held.
    /// </summary>
    public string FeedbackCandidateSummary => _feedbackCandidate is { } candidate
        ? SR.Format(
            "Vm.Followup.CandidateSummary",
            candidate.Receipt.ReceiptId,
            candidate.Revision,
            candidate.Version)
        : SR.Get("Vm.Followup.QueryCandidateFirst");

    /// <summary>
    /// Changing the tested version or the outcome unchecks confirmation and drops the frozen
    /// report, so a queued report always matches what was on screen when it was confirmed.
    /// </summary>
    public string FeedbackTestedVersion
    {
        get => _feedbackTestedVersion;
        set
        {
            if (SetProperty(ref _feedbackTestedVersion, value))
            {
                ResetFollowupConfirmation();
                NotifyFollowupState();
            }
        }
    }

    public FeedbackOutcomeOption FeedbackOutcome
    {
        get => _feedbackOutcome;
        set
        {
            if (SetProperty(ref _feedbackOutcome, value))
            {
                ResetFollowupConfirmation();
                NotifyFollowupState();
            }
        }
    }

    /// <summary>
    /// Any real change discards the frozen report; checking with valid fields freezes a new one
    /// with a new Guid, so unchecking and rechecking yields a different FollowupId. Checking while
    /// fields are invalid leaves the box ticked but nothing frozen, which keeps
    /// CanQueueFeedbackFollowup false.
    /// </summary>
    public bool FeedbackFollowupConfirmed
    {
        get => _feedbackFollowupConfirmed;
        set
        {
            if (!SetProperty(ref _feedbackFollowupConfirmed, value))
            {
                return;
            }
            _confirmedFollowup = null;
            if (value && FollowupFieldsValid && _feedbackCandidate is { } candidate)
            {
                // Freeze the checked subject; later dialog edits require a new consent checkbox state.
                _confirmedFollowup = new UserFeedbackFollowupBusiness(
                    candidate.Receipt,
                    Guid.NewGuid(),
                    candidate.Revision,
                    FeedbackTestedVersion,
                    FeedbackOutcome!.Value);
            }
            NotifyFollowupState();
        }
    }

    private bool FollowupFieldsValid => _feedbackCandidate is { } candidate
        && SelectedFeedback?.SubmissionId == candidate.Receipt.SubmissionId
        && FeedbackTestedVersion == candidate.Version
        && FeedbackOutcome is not null
        && FeedbackOutcomeOptions.Contains(FeedbackOutcome);
    public bool CanQueueFeedbackFollowup => CanManageFeedback
        && FollowupFieldsValid
        && FeedbackFollowupConfirmed
        && _confirmedFollowup is not null;
    /// <summary>
    /// Sync requires the activation client to implement the follow-up transport, which is what lets
    /// the sync command cast it.
    /// </summary>
    public bool CanSyncFeedbackFollowup => CanManageFeedback
        && _activation?.Client is IUserFeedbackFollowupTransport;
    public ObservableCollection<FeedbackLocalFollowupRow> FeedbackLocalFollowupEntries { get; }
    public ICommand QueueFeedbackFollowupCommand { get; private set; } = null!;
    public ICommand SyncFeedbackFollowupCommand { get; private set; } = null!;
    public ICommand RefreshFeedbackFollowupCommand { get; private set; } = null!;
    /// <summary>
    /// Creates the follow-up outbox and the three commands, each running inside FeedbackOperation
    /// with its cancellation token.
    /// </summary>
    private void InitializeFeedbackFollowup()
    {
        _followupOutbox = new SqliteUserFeedbackFollowupOutbox(_paths.RootDirectory);
        QueueFeedbackFollowupCommand = new AsyncRelayCommand(() => FeedbackOperation(async ct =>
        {
            // Candidate and frozen report are snapshotted before any await so the later identity
            // checks can detect that the user changed them meanwhile.
            MainViewModel.FeedbackCandidate? candidate = _feedbackCandidate;
            UserFeedbackFollowupBusiness? business = _confirmedFollowup;
            if (candidate is null || business is null || !FollowupFieldsValid
                || !FeedbackFollowupConfirmed)
            {
                return;
            }
            UserFeedbackOutboxBinding binding = await FeedbackBinding(ct).ConfigureAwait(true);
            // If the account binding moved since the candidate was captured, the candidate is
            // dropped and queuing fails.
            if (binding != candidate.Binding)
            {
                InvalidateFeedbackCandidate();
                throw new DomainValidationException("FEEDBACK_ACCOUNT_CHANGED");
            }
            await PrepareFeedbackFollowupStore(binding, ct).ConfigureAwait(true);
            // After the store preparation await, the snapshots must still be the current candidate
            // and frozen report with valid fields; otherwise the command returns without
            // enqueuing.
            if (candidate != _feedbackCandidate || business != _confirmedFollowup ||
                !FollowupFieldsValid)
            {
                return;
            }
            // A false result means the outbox refused the report; the status says so and the list
            // is not refreshed.
            if (!await _followupOutbox.EnqueueAsync(binding, business, ct).ConfigureAwait(true))
            {
                FeedbackStatus = SR.Get("Vm.Followup.EnqueueRejected");
                return;
            }
            await RefreshLocalFollowups(binding, ct).ConfigureAwait(true);
            // After the refresh, a row with this FollowupId in the received state means a local
            // receipt exists for it; the check compares the same localized text used when building
            // rows.
            FeedbackStatus = FeedbackLocalFollowupEntries.Any(
                row => row.FollowupId == business.FollowupId
                    && row.State == SR.Get("Vm.Feedback.StateReceived"))
                ? SR.Get("Vm.Followup.AlreadyReceived")
                : SR.Get("Vm.Followup.SavedLocally");
        }), () => CanQueueFeedbackFollowup);
        SyncFeedbackFollowupCommand = new AsyncRelayCommand(() => FeedbackOperation(async ct =>
        {
            UserFeedbackOutboxBinding binding = await FeedbackBinding(ct).ConfigureAwait(true);
            await PrepareFeedbackFollowupStore(binding, ct).ConfigureAwait(true);
            // Upload proceeds only when the policy has follow-ups, feedback and enrollment all
            // open and its consent version equals the binding's; otherwise only the local list is
            // refreshed.
            ActivationClientPolicy policy = await _activation!.Client.GetPolicyAsync(ct)
                .ConfigureAwait(true);
            if (!policy.FollowupAvailable || !policy.FeedbackAvailable || !policy.EnrollmentOpen
                || policy.ConsentVersion != binding.ConsentVersion)
            {
                await RefreshLocalFollowups(binding, ct).ConfigureAwait(true);
                FeedbackStatus = SR.Get("Vm.Followup.ServiceNotOpen");
                return;
            }
            // A new uploader is built on every sync from the current client and public keys.
            _followupUploader = new UserFeedbackFollowupUploader(
                _followupOutbox,
                new WindowsDeviceIdentityStore(_paths.RootDirectory),
                hash => new WindowsProtectedLicenseStore(_paths.RootDirectory, hash),
                (IUserFeedbackFollowupTransport)_activation.Client,
                _activation.PublicKeys);
            int accepted = await _followupUploader.FlushOnceAsync(ct).ConfigureAwait(true);
            // Cancellation is checked after the flush so a cancelled operation does not rewrite
            // the list or status.
            ct.ThrowIfCancellationRequested();
            await RefreshLocalFollowups(binding, ct).ConfigureAwait(true);
            FeedbackStatus = SR.Format("Vm.Followup.SyncSummary", accepted);
        }), () => CanSyncFeedbackFollowup);
        RefreshFeedbackFollowupCommand = new AsyncRelayCommand(() => FeedbackOperation(async ct =>
        {
            UserFeedbackOutboxBinding binding = await FeedbackBinding(ct).ConfigureAwait(true);
            await PrepareFeedbackFollowupStore(binding, ct).ConfigureAwait(true);
            await RefreshLocalFollowups(binding, ct).ConfigureAwait(true);
            FeedbackStatus = SR.Get("Vm.Followup.LoadedLocal");
        }), () => CanManageFeedback);
    }

    /// <summary>
    /// Turns a status response into the follow-up candidate: a resolved status must carry a
    /// well-formed fix version, and only a resolved status with a receipt and version yields a
    /// candidate; anything else clears it.
    /// </summary>
    private void CaptureFeedbackCandidate(
        UserFeedbackOutboxBinding binding,
        UserFeedbackStatusResponse result)
    {
        UserFeedbackProcessingStatus? processing = result.Processing;
        if (processing?.State == UserFeedbackProcessing.AwaitingYourConfirmation)
        {
            string? candidateFixVersion = processing.CandidateFixVersion;
            if (candidateFixVersion is null
                || candidateFixVersion.Length is 0 or > 40
                || !Regex.IsMatch(
                    candidateFixVersion,
                    @"\A[0-9]{1,6}\.[0-9]{1,6}\.[0-9]{1,6}(\.[0-9]{1,6})?\z")
                || !Version.TryParse(candidateFixVersion, out _))
            {
                InvalidateFeedbackCandidate();
                throw new DomainValidationException("FEEDBACK_STATUS_INVALID");
            }
        }
        MainViewModel.FeedbackCandidate? candidate = result.Receipt is { } receipt
            && result.Processing is { State: UserFeedbackProcessing.AwaitingYourConfirmation } processingStatus
            && processingStatus.CandidateFixVersion is { } resolvedCandidateFixVersion
            ? new MainViewModel.FeedbackCandidate(
                binding,
                receipt,
                processingStatus.IssueRevision,
                resolvedCandidateFixVersion)
            : null;
        // A different candidate replaces the old one through InvalidateFeedbackCandidate, which
        // also unchecks confirmation; an equal candidate keeps the user's confirmation.
        if (candidate != _feedbackCandidate)
        {
            InvalidateFeedbackCandidate();
            _feedbackCandidate = candidate;
            OnPropertyChanged(nameof(FeedbackCandidateSummary));
        }
        NotifyFollowupState();
    }

    private void InvalidateFeedbackCandidate()
    {
        _feedbackCandidate = null;
        ResetFollowupConfirmation();
        OnPropertyChanged(nameof(FeedbackCandidateSummary));
        NotifyFollowupState();
    }

    /// <summary>
    /// SetProperty with an explicit name resets the backing field without running the
    /// FeedbackFollowupConfirmed setter logic.
    /// </summary>
    private void ResetFollowupConfirmation()
    {
        _confirmedFollowup = null;
        SetProperty(ref _feedbackFollowupConfirmed, false, nameof(FeedbackFollowupConfirmed));
    }

    /// <summary>
    /// Readies the outbox for a binding: drops a candidate captured under another binding,
    /// initializes the outbox once per view model, refuses to continue after consent withdrawal,
    /// and enables the binding on every call.
    /// </summary>
    private async Task PrepareFeedbackFollowupStore(
        UserFeedbackOutboxBinding binding,
        CancellationToken ct)
    {
        if (_feedbackCandidate is { } candidate && candidate.Binding != binding)
        {
            InvalidateFeedbackCandidate();
        }
        if (!_followupInitialized)
        {
            await _followupOutbox.InitializeAsync(ct).ConfigureAwait(true);
            _followupInitialized = true;
        }
        ct.ThrowIfCancellationRequested();
        // A withdrawn consent session ends the operation as cancelled before the binding is
        // enabled.
        if (_consentSession.IsWithdrawn)
        {
            throw new OperationCanceledException(ct);
        }
        await _followupOutbox.EnableAsync(binding, ct).ConfigureAwait(true);
    }

    /// <summary>
    /// Rebuilds the visible list from up to 100 pending items and up to 100 receipts, pending
    /// first, labelling each outbox item paused or pending.
    /// </summary>
    private async Task RefreshLocalFollowups(
        UserFeedbackOutboxBinding binding,
        CancellationToken ct)
    {
        IReadOnlyList<UserFeedbackFollowupOutboxItem> pending =
            await _followupOutbox.ListPendingAsync(binding, 100, ct).ConfigureAwait(true);
        IReadOnlyList<UserFeedbackFollowupLocalReceipt> received =
            await _followupOutbox.ReadReceiptsAsync(binding, 100, ct).ConfigureAwait(true);
        ct.ThrowIfCancellationRequested();
        // The binding is re-read after the outbox reads and before the list is touched, so rows
        // read for one account are not shown after a switch to another.
        if (await FeedbackBinding(ct).ConfigureAwait(true) != binding)
        {
            InvalidateFeedbackCandidate();
            throw new DomainValidationException("FEEDBACK_ACCOUNT_CHANGED");
        }
        ct.ThrowIfCancellationRequested();
        FeedbackLocalFollowupEntries.Clear();
        foreach (UserFeedbackFollowupOutboxItem row in pending)
        {
            FeedbackLocalFollowupEntries.Add(new FeedbackLocalFollowupRow(
                row.Business.FollowupId,
                row.Business.IssueRevision,
                row.Business.TestedVersion,
                FeedbackOutcomeLabel(row.Business.Outcome),
                row.Paused
                    ? SR.Get("Vm.Feedback.StatePaused")
                    : SR.Get("Vm.Feedback.StatePending")));
        }
        foreach (UserFeedbackFollowupLocalReceipt row in received)
        {
            FeedbackLocalFollowupEntries.Add(new FeedbackLocalFollowupRow(
                row.Business.FollowupId,
                row.Business.IssueRevision,
                row.Business.TestedVersion,
                FeedbackOutcomeLabel(row.Business.Outcome),
                SR.Get("Vm.Feedback.StateReceived")));
        }
    }

    /// <summary>
    /// Re-raises the follow-up flags and can-execute state on the three follow-up commands.
    /// </summary>
    private void NotifyFollowupState()
    {
        OnPropertyChanged(nameof(CanQueueFeedbackFollowup));
        OnPropertyChanged(nameof(CanSyncFeedbackFollowup));
        foreach (System.Windows.Input.ICommand command in new[]
        {
            QueueFeedbackFollowupCommand, SyncFeedbackFollowupCommand,
            RefreshFeedbackFollowupCommand
        })
        {
            (command as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    #endregion

    #region AI assistant

    /// <summary>
    /// Recent assistant calls for display; HasMcpRecentCalls is computed from the count on each
    /// read.
    /// </summary>
    public ObservableCollection<string> McpRecentCalls { get; }
    public bool HasMcpRecentCalls => McpRecentCalls.Count > 0;
    /// <summary>
    /// Physical-printing assistant settings are editable only outside simulation-only mode and when
    /// the draft is editable.
    /// </summary>
    public bool CanConfigureMcpPhysical => !_simulationOnly && CanEditDraft;

    /// <summary>
    /// Both assistant switches write through SetDraftProperty rather than assigning their fields
    /// directly.
    /// </summary>
    public bool McpEnabled
    {
        get => _mcpEnabled;
        set => SetDraftProperty(ref _mcpEnabled, value);
    }

    public bool McpAllowPhysicalPrintRequests
    {
        get => _mcpAllowPhysicalPrintRequests;
        set => SetDraftProperty(ref _mcpAllowPhysicalPrintRequests, value);
    }

    #endregion
}
