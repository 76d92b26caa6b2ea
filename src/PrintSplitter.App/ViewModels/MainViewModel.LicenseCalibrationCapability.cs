/*
 * Turns the locally stored, device-bound license lease into a status line, shuts down background
 * services, runs the printer calibration workflow and summarises printer-pool capability. License
 * reads load the device identity first, because its key hash both locates the protected store and
 * is checked against the lease. Every failure becomes localized status text, not an exception.
 * Calibration freezes a one-job batch. Registration then takes the newest attempt of that job and
 * stores the chosen stack order and face against a fingerprint of the printer and the job
 * settings, and guidance reads the latest record back. The capability properties recompute the
 * assessment from the selected printers on every read.
 */
using System.IO;
using PrintSplitter.App.Services;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Infrastructure;
using PrintSplitter.WindowsPrinting;

namespace PrintSplitter.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject {
    /// <summary>
    /// Checks run in a fixed order and the first failure sets the status and returns: public key
    /// lookup, signature, trial machine binding, server denial, stored consent, session consent.
    /// CurrentGrantId is cleared only on key or signature failure and in the catch blocks, so after
    /// a successful signature check it keeps the grant id even when a later check blocks.
    /// </summary>
    private async Task ReadLocalLicenseStatusAsync(){try{var id=await new WindowsDeviceIdentityStore(_paths.RootDirectory).LoadAsync();using(id){var state=await new WindowsProtectedLicenseStore(_paths.RootDirectory,id.DeviceKeyHash).ReadAsync();
        if(_activation is null||!_activation.PublicKeys.TryGetValue(state.KeyId,out var key)){CurrentGrantId="";LicenseStatus=SR.Get("Vm.Act.MissingPublicKey");return;}
        var d=BetaLeaseVerifier.Authenticate(state.Lease,key,id.DeviceKeyHash);if(!d.Allowed){CurrentGrantId="";LicenseStatus=SR.Get("Vm.Act.SignatureFailed");return;}var claims=d.Claims;CurrentGrantId=claims.GrantId.ToString("D");
        if(ExternalTrialPolicy.IsTrial(claims)&&!id.IsMachineBound){LicenseStatus=SR.Get("Vm.Act.MachineBindingIncomplete");return;}
        if(state.ServerDenied){LicenseStatus=SR.Get("Vm.Act.ServerDenied");return;}
        if(!ExternalTrialPolicy.IsDiagnosticConsentOptional(claims)&&!state.DiagnosticConsent){LicenseStatus=SR.Get("Vm.Act.ConsentRevokedStatus");return;}
        if(!ExternalTrialPolicy.IsDiagnosticConsentOptional(claims)&&_consentSession.IsWithdrawn){LicenseStatus=SR.Get("Vm.Act.SessionConsentRevoked");return;}
        // Freshness uses the trusted clock's effective time and the stored high-water mark, but
        // its Code only appears in the summary text, so a stale lease still reaches a summary
        // line.
        var clock=new TrustedClock(state.Clock).Read().EffectiveUtc;var fresh=BetaLeaseVerifier.Verify(state.Lease,key,id.DeviceKeyHash,clock,state.Clock.HighWaterUtc);
        // The air-gap label needs both conditions. Example: issued day 0 and authorized until day
        // 45 with offline until day 45 is air-gap, while offline until day 40 is standard, as is
        // any authorization window under 30 days.
        if(ExternalTrialPolicy.IsCommercial(claims))
          {var type=claims.OfflineUntilUtc>=claims.AuthorizationUntilUtc&&claims.AuthorizationUntilUtc-claims.IssuedAtUtc>=TimeSpan.FromDays(30)
              ?SR.Get("Vm.Act.CommercialTypeAirGap"):SR.Get("Vm.Act.CommercialTypeStandard");
            // Only the first eight characters of the device key hash are shown, and times are
            // converted to local time at minute precision.
            LicenseStatus=SR.Format("Vm.Act.CommercialLicenseSummary",type,id.DeviceKeyHash[..8],fresh.Code,claims.AuthorizationUntilUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),claims.OfflineUntilUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),claims.GrantId.ToString("D"));return;}
        if(ExternalTrialPolicy.IsTrial(claims))
          {LicenseStatus=SR.Format("Vm.Act.TrialLicenseSummary",id.DeviceKeyHash[..8],fresh.Code,claims.AuthorizationUntilUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));return;}
        // A lease that is neither commercial nor trial falls through to the beta summary, which
        // shows UTC round-trip timestamps and the copy and impression limits.
        LicenseStatus=SR.Format("Vm.Act.BetaLicenseSummary",id.DeviceKeyHash[..8],fresh.Code,claims.AuthorizationUntilUtc.ToString("O"),claims.OfflineUntilUtc.ToString("O"),claims.MaxCopiesPerOriginalSource,claims.MaxBatchImpressions);}}
    catch(Exception ex) when(ex is FileNotFoundException or DirectoryNotFoundException){CurrentGrantId="";LicenseStatus=SR.Get("Vm.Act.NotActivated");}
    catch(Exception ex) when(ex is System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or DomainValidationException){CurrentGrantId="";LicenseStatus=SR.Get("Vm.Act.NeedsOnlineRecovery");}
    catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){CurrentGrantId="";LicenseStatus=SR.Get("Vm.Act.StorageUnavailable");}}
    /// <summary>
    /// Returns true for a commercial profile as well as a trial, because any non-null kind counts.
    /// </summary>
    private async Task<bool> ReadIndependentTrialProfileAsync(CancellationToken ct)
        => await ReadIndependentLicenseProfileKindAsync(ct)is not null;
    /// <summary>
    /// Repeats only the key and signature checks, without touching status properties. Commercial is
    /// returned regardless of machine binding, and trial only when the identity is machine-bound.
    /// Server denial, consent and freshness are not checked here. All I/O, crypto, JSON and
    /// validation failures, including missing files, yield null.
    /// </summary>
    private async Task<string?> ReadIndependentLicenseProfileKindAsync(CancellationToken ct)
    {try{using var id=await new WindowsDeviceIdentityStore(_paths.RootDirectory).LoadAsync(ct);
        var state=await new WindowsProtectedLicenseStore(_paths.RootDirectory,id.DeviceKeyHash).ReadAsync(ct);
        if(_activation is null||!_activation.PublicKeys.TryGetValue(state.KeyId,out var key))return null;
        var decision=BetaLeaseVerifier.Authenticate(state.Lease,key,id.DeviceKeyHash);
        if(!decision.Allowed)return null;
        if(ExternalTrialPolicy.IsCommercial(decision.Claims))return"commercial";
        return id.IsMachineBound&&ExternalTrialPolicy.IsTrial(decision.Claims)?"trial":null;}
    catch(Exception ex) when(ex is IOException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or DomainValidationException or UnauthorizedAccessException)
    {return null;}
}
    /// <summary>
    /// The `as AsyncRelayCommand` casts skip null or other command types, so this can run before
    /// the commands are built.
    /// </summary>
    private void NotifyActivationState(){OnPropertyChanged(nameof(CanReadActivationPolicy));OnPropertyChanged(nameof(CanActivateLicense));
        foreach(var c in new System.Windows.Input.ICommand?[]{ReadActivationPolicyCommand,ActivateLicenseCommand,RenewLicenseCommand,RecoverLicenseCommand,ReconsentDiagnosticCommand,ReadLicenseStatusCommand})(c as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (WithdrawLicenseConsentCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();(RecordDiagnosticVerificationCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();}
    /// <summary>
    /// Synchronous shutdown. Each stop is waited for at most two seconds and its exceptions are
    /// swallowed, so one hung or failing service cannot keep the rest from stopping. A timed-out
    /// wait does not cancel the task. The client is disposed last in every case.
    /// </summary>
    public void DisposeActivation()
    {try { StopMcpHostAsync().Wait(TimeSpan.FromSeconds(2)); } catch { }
     try { StopFieldTestsAsync().Wait(TimeSpan.FromSeconds(2)); } catch { }
     try { StopFeedbackAsync().Wait(TimeSpan.FromSeconds(2)); } catch { }
     try{_renewal?.StopAsync().Wait(TimeSpan.FromSeconds(2));}catch{}try{_diagnostics?.StopAsync().Wait(TimeSpan.FromSeconds(2));}catch{}(_activation?.Client as IDisposable)?.Dispose();}
    /// <summary>
    /// Exceptions from the first three stops propagate and skip everything after them. The nested
    /// finally blocks make sure diagnostics stop and the client is disposed even if stopping
    /// renewal throws. ConfigureAwait(false) lets the later steps run off the UI thread.
    /// </summary>
    public async Task StopActivationAsync()
    {await StopMcpHostAsync().ConfigureAwait(false);
     await StopFieldTestsAsync().ConfigureAwait(false);
     await StopFeedbackAsync().ConfigureAwait(false);
     try{if(_renewal is not null)await _renewal.StopAsync().ConfigureAwait(false);}
     finally{try{if(_diagnostics is not null)await _diagnostics.StopAsync().ConfigureAwait(false);}
     finally{(_activation?.Client as IDisposable)?.Dispose();}}}

    /// <summary>
    /// The status is reset only when SetProperty reports a real change, so assigning the same
    /// printer again keeps the current message.
    /// </summary>
    public PrinterItemViewModel? CalibrationPrinter { get => _calibrationPrinter; set { if(SetProperty(ref _calibrationPrinter, value)) CalibrationStatus=SR.Get("Vm.Calib.PrinterChanged"); } }
    public string CalibrationReason { get => _calibrationReason; set => SetProperty(ref _calibrationReason, value); }
    public string CalibrationStatus { get => _calibrationStatus; private set => SetProperty(ref _calibrationStatus, value); }
    public Choice<OutputStackOrder>? CalibrationOrder { get => _calibrationOrder; set => SetProperty(ref _calibrationOrder, value); }
    public Choice<OutputFace>? CalibrationFace { get => _calibrationFace; set => SetProperty(ref _calibrationFace, value); }
    public IReadOnlyList<Choice<OutputStackOrder>> CalibrationOrderOptions { get; }
    public IReadOnlyList<Choice<OutputFace>> CalibrationFaceOptions { get; }
    /// <summary>
    /// These stay null until InitializeCalibration assigns them, so it must run before the view
    /// binds to them.
    /// </summary>
    public System.Windows.Input.ICommand CreateCalibrationCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand RegisterCalibrationCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand RefreshOutputGuidanceCommand { get; private set; } = null!;

    private void InitializeCalibration()
    {CreateCalibrationCommand=new AsyncRelayCommand(()=>RunAsync(async()=>
      {if(!CanEditDraft&&_activeExecution is not null)throw new DomainValidationException(SR.Get("Vm.Calib.FinishExecutionFirst"));var printer=CalibrationPrinter??throw new DomainValidationException(SR.Get("Vm.Calib.SelectQueue"));
       var settings=BuildCurrentSettings();
       // Settings are captured before the confirmation dialog, so the batch is frozen with what
       // was current when the user clicked.
       if(!_dialogs.Confirm(SR.Get("Vm.Calib.ConfirmCreateTitle"),SR.Get("Vm.Calib.ConfirmCreateBody")))return;
       var caps=CurrentCapabilities;
       var frozen=new BatchFreezeService(_archive,new PrintSplitter.Rendering.WindowsDocumentAnalyzer(),caps,_planner,_store);
        // Sample documents are generated under the CalibrationSamples folder of the application
        // root, using the same capability provider as the freeze service.
        var result=await new CalibrationBatchService(new PrintSplitter.Rendering.CalibrationDocumentGenerator(),frozen,_store,caps).CreateAsync(
            Path.Combine(_paths.RootDirectory,"CalibrationSamples"),printer.Id,settings);
        _currentBatchId=result.Batch.Id;OnPropertyChanged(nameof(CurrentBatchDisplay));
        // The choices reset to the first option of each list, so both option lists must be
        // non-empty.
        CalibrationOrder=CalibrationOrderOptions[0];CalibrationFace=CalibrationFaceOptions[0];CalibrationReason="";
        CalibrationStatus=SR.Get("Vm.Calib.FrozenNotPrinted");await RefreshQueueAsync(result.Batch.Id);await RefreshHistoryAsync();SelectedTabIndex=1;}));
        RegisterCalibrationCommand=new AsyncRelayCommand(()=>RunAsync(async()=>
        {var batchId=_currentBatchId??throw new DomainValidationException(SR.Get("Vm.Calib.OpenCompletedBatch"));var batch=await _store.GetBatchAsync(batchId)??throw new DomainValidationException(SR.Get("Infra.Common.BatchNotFound"));
         // Only a batch with a single child job qualifies. The attempt with the highest
         // AttemptNumber is recorded, so a reprint supersedes earlier attempts.
         var job=batch.ChildJobs.SingleOrDefault()??throw new DomainValidationException(SR.Get("Vm.Calib.SelectDedicatedBatch"));var attempt=batch.Attempts.Where(a=>a.ChildJobId==job.Id).OrderByDescending(a=>a.AttemptNumber).FirstOrDefault()??throw new DomainValidationException(SR.Get("Vm.Calib.NotExecuted"));
         // A case-insensitive SIM- prefix on the attempt's printer id selects the simulated
         // provider, and any other id selects the Windows provider.
         var provider=attempt.PrinterId.StartsWith("SIM-",StringComparison.OrdinalIgnoreCase)?(IPrinterCapabilityProvider)_simulatedCapabilities:_windowsCapabilities;
         var printers=await provider.GetPrintersAsync();var printer=printers.SingleOrDefault(p=>p.PrinterId==attempt.PrinterId)??throw new DomainValidationException(SR.Get("Vm.Calib.PrinterMissing"));
         // The fingerprint uses the job's frozen settings, not the current UI settings, so the
         // record matches what was actually printed.
         var fingerprint=PrinterOutputProfile.Fingerprint(printer,job.Settings);
         if(!_dialogs.Confirm(SR.Get("Vm.Calib.ConfirmRegisterTitle"),SR.Get("Vm.Calib.ConfirmRegisterBody")))return;
         var profile=await _store.RegisterOutputProfileAsync(batchId,printer,attempt.Id,fingerprint,CalibrationOrder!.Value,CalibrationFace!.Value,CalibrationReason);
         CalibrationStatus=(attempt.PrinterId.StartsWith("SIM-",StringComparison.OrdinalIgnoreCase)?SR.Get("Vm.Calib.SimRecordPrefix"):SR.Get("Vm.Calib.ManualRecordPrefix"))+profile.Guidance(printer,job.Settings);}));
        RefreshOutputGuidanceCommand=new AsyncRelayCommand(()=>RunAsync(async()=>
        {var selected=CalibrationPrinter??throw new DomainValidationException(SR.Get("Vm.Calib.SelectQueueShort"));
         var printer=(await CurrentCapabilities.GetPrintersAsync()).SingleOrDefault(p=>p.PrinterId==selected.Id)??throw new DomainValidationException(SR.Get("Vm.Calib.QueueNotFound"));
         // Unlike registration, guidance here is computed against the current UI settings. With no
         // stored profile, the status falls back to a no-record message.
         var profile=await _store.GetLatestOutputProfileAsync(printer.PrinterId);CalibrationStatus=profile?.Guidance(printer,BuildCurrentSettings())??SR.Get("Vm.Calib.NoRecordForPrinter");}));}
    private async Task RefreshAssemblyGuidanceAsync()
    {if(_currentBatchId is not{} id)return;
     var batch=await _store.GetBatchAsync(id)??throw new DomainValidationException(SR.Get("Infra.Common.BatchNotFound"));
     // The simulated provider is used only when every pool printer has the SIM- prefix, and All
     // returns true for an empty pool.
     var caps=batch.Batch.PrinterPool.All(p=>p.StartsWith("SIM-",StringComparison.OrdinalIgnoreCase))?(IPrinterCapabilityProvider)_simulatedCapabilities:_windowsCapabilities;
     var hints=await new OutputGuidanceService(_store,caps).ReadAsync(batch);
     // The current batch may change during the awaits, so hints for a batch that is no longer
     // current are discarded rather than written to the wrong rows.
     if(_currentBatchId!=id)return;
     foreach(var choice in AssemblyChoices){var h=hints.SingleOrDefault(x=>x.ChildJobId==choice.Row.ChildJobId);
       // Rows without a hint are marked unverified. Verified rows append the check time in local
       // HH:mm:ss.
       choice.OutputGuidance=h is null?SR.Get("Vm.Calib.GuidanceUnverified"):h.Guidance+SR.Format("Vm.Calib.VerifiedAtSuffix",h.CheckedAtUtc.ToLocalTime().ToString("HH:mm:ss"));}}

    public System.Windows.Input.ICommand ApplyPoolSafeSettingsCommand { get; private set; } = null!;

    private void InitializeCapabilityCommands()
    {
        // Can-execute reads CanApplyPoolSafeSettings, which re-runs the full assessment each time
        // it is queried.
        ApplyPoolSafeSettingsCommand = new RelayCommand(ApplyPoolSafeSettings, () => CanApplyPoolSafeSettings);
    }

    /// <summary>
    /// Not cached: every getter below re-evaluates it, so one refresh of the bound properties runs
    /// the advisor several times.
    /// </summary>
    public PoolCapabilityAssessment CurrentPoolCapabilityAssessment
        => PrinterPoolCapabilityAdvisor.Evaluate(
            Printers.Where(p => p.IsSelected).Select(p => p.Profile).ToArray(),
            BuildCurrentSettings(),
            PaperOptions);

    /// <summary>
    /// Feedback appears only when detailed settings are visible and at least one printer is
    /// selected.
    /// </summary>
    public bool HasPoolCapabilityFeedback
        => ShowDetailedPrintSettings && Printers.Any(p => p.IsSelected);

    /// <summary>
    /// The severity maps to fixed invariant strings rather than localized text, and any unlisted
    /// value becomes None.
    /// </summary>
    public string PoolCapabilitySeverity
        => CurrentPoolCapabilityAssessment.Severity switch
        {
            ViewModels.PoolCapabilitySeverity.Ok => "Ok",
            ViewModels.PoolCapabilitySeverity.Warning => "Warning",
            ViewModels.PoolCapabilitySeverity.Critical => "Error",
            _ => "None"
        };

    public string PoolCapabilityHeadline
    {
        get
        {
            var assessment = CurrentPoolCapabilityAssessment;
            // No selected printers means an empty headline, whatever the severity.
            if (assessment.TotalSelectedCount == 0)
                return string.Empty;

            if (assessment.Severity == ViewModels.PoolCapabilitySeverity.Ok)
            {
                // When all printers are compatible, the headline lists the common paper sizes and
                // whether duplex and color are supported by all.
                string papers = assessment.CommonPaperSizes.Count > 0
                    ? string.Join(" / ", assessment.CommonPaperSizes)
                    : SR.Get("Vm.Cap.NoCommonPaper");
                string duplex = assessment.AllSupportDuplex
                    ? SR.Get("Vm.Cap.DuplexSupported")
                    : SR.Get("Vm.Cap.OneSidedOnly");
                string color = assessment.AllSupportColor
                    ? SR.Get("Vm.Cap.ColorSupported")
                    : SR.Get("Vm.Cap.MonoOnly");
                return SR.Format("Vm.Cap.AllCompatible",
                    assessment.TotalSelectedCount, papers, duplex, color);
            }

            // Warning reports compatible over total. Every other non-Ok severity, including None
            // with printers selected, falls through to the none-compatible message.
            string incompatibleSummary = FormatIncompatibleSummary(assessment.IncompatiblePrinters);
            if (assessment.Severity == ViewModels.PoolCapabilitySeverity.Warning)
                return SR.Format("Vm.Cap.PartialCompatible",
                    assessment.CompatibleCount, assessment.TotalSelectedCount, incompatibleSummary);

            return SR.Format("Vm.Cap.NoneCompatible",
                assessment.TotalSelectedCount, incompatibleSummary);
        }
    }

    /// <summary>
    /// The command is enabled only while the draft is editable, feedback is visible and the advisor
    /// has proposed safe settings.
    /// </summary>
    public bool CanApplyPoolSafeSettings
        => CanEditDraft
           && HasPoolCapabilityFeedback
           && CurrentPoolCapabilityAssessment.SuggestedSafeSettings is not null;

    private static string FormatIncompatibleSummary(
        IReadOnlyList<IncompatiblePrinterDetail> items)
    {
        // At most three printers are itemized. Example: five incompatible printers give three
        // items plus a more-item with a count of 2, all joined with the separators shown.
        var summary = items
            .Take(3)
            .Select(item => SR.Format("Vm.Cap.PrinterIssueItem", item.PrinterName, string.Join("；", item.Reasons)))
            .ToList();
        if (items.Count > 3)
            summary.Add(SR.Format("Vm.Cap.MoreIncompatible", items.Count - 3));
        return string.Join("，", summary);
    }
}
