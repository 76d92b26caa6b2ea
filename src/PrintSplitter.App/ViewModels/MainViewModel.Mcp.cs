/*
 * Connects the view model to a local automation server. It builds the protocol server around a
 * workspace facade that gets the view model's services, starts the host, and copies the host's
 * saved settings into properties bound to the settings page. Saving, copying the client setup and
 * testing the connection each report back through McpFeedbackText. Host events are moved onto the
 * UI thread to refresh the status text and a capped list of recent calls. The policy snapshot is
 * rebuilt from the host's current settings on every request, so saved changes take effect without
 * rebuilding the facade.
 */
using PrintSplitter.App.Services;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Infrastructure.Mcp;
using PrintSplitter.WindowsPrinting;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Input;

namespace PrintSplitter.App.ViewModels;
public sealed partial class MainViewModel
{
    public string McpAllowedDirectoriesText {
        get => _mcpAllowedDirectoriesText;
        // A null value is stored as an empty string, so the text later passed to
        // ParseAllowedDirectories is never null.
        set { SetDraftProperty(ref _mcpAllowedDirectoriesText, value ?? string.Empty); }
    }

    public string McpStatusText {
        get {
            // With no host the status reads as stopped. A non-blank LastError takes priority over
            // the running state.
            if (_mcpHost == null) return SR.Get("Settings.Mcp.StatusStopped");
            if (!string.IsNullOrWhiteSpace(_mcpHost.LastError)) return SR.Format("Settings.Mcp.StatusError", _mcpHost.LastError!);
            return _mcpHost.IsRunning ? SR.Format("Settings.Mcp.StatusRunning", _mcpHost.PipeName) : SR.Get("Settings.Mcp.StatusStopped");
        }
    }

    public string McpFeedbackText { get => _mcpFeedbackText; private set { SetProperty(ref _mcpFeedbackText, value); } }

    public ICommand SaveMcpSettingsCommand { get; private set; } = null!;
    public ICommand CopyMcpConfigCommand { get; private set; } = null!;
    public ICommand TestMcpConnectionCommand { get; private set; } = null!;

    internal McpHostService? McpHost => _mcpHost;

    private void InitializeMcpCommands()
    {
        // Saving needs an editable draft, while testing only needs the UI to be unsealed and idle.
        // NotifyMcpState re-raises both CanExecute checks when that state changes.
        SaveMcpSettingsCommand = new AsyncRelayCommand(() => RunAsync(SaveMcpSettingsAsync), () => CanEditDraft);
        CopyMcpConfigCommand = new RelayCommand(CopyMcpConfigToClipboard);
        TestMcpConnectionCommand = new AsyncRelayCommand(() => RunAsync(TestMcpConnectionAsync), () => !UiAdmissionSealed && !IsBusy);
    }

    private async Task InitializeMcpHostAsync()
    {
        // The relay is created before the host because the facade needs it now, but its Target can
        // only be set once the host exists.
        var activityRelay = new McpActivityRelay();
        var protocol = new McpProtocolServer(
            new PrintSplitter.Application.Mcp.McpWorkspaceFacade(
                BuildMcpPolicySnapshot,
                _store, _archive, _analyzer, _renderer,
                _windowsCapabilities, _simulatedCapabilities, _windowsGateway, _simulatedGateway,
                _planner, _scheduler, new PrintSplitter.Infrastructure.HistoryExporter(_store), _submissionPolicy,
                new ViewModelLicenseStatusProvider(this),
                new WpfMcpApprovalPrompt(UiDispatcher, () => _mcpHost?.CurrentSettings.ApprovalTimeoutSeconds ?? McpSettings.DefaultApprovalTimeoutSeconds, () => UiAdmissionSealed),
                new ViewModelTemplateReader(_paths.RootDirectory),
                new ViewModelPrinterAdvisor(this),
                activityRelay,
                TimeProvider.System,
                batchId => _currentBatchId == batchId ? _activeExecution : null),
            ProductVersion,
            (toolName, batchId) => OnMcpBatchMutated(toolName, batchId));
        var host = new McpHostService(_paths.RootDirectory, protocol);
        activityRelay.Target = host;
        host.StateChanged += OnMcpHostStateChanged;
        host.ActivityRecorded += OnMcpActivityRecorded;
        // The host is assigned before InitializeAsync is awaited, so callbacks that read _mcpHost,
        // such as the policy snapshot and the approval timeout, can reach it during start-up.
        _mcpHost = host;
        var settings = await host.InitializeAsync().ConfigureAwait(true);
        // The backing fields are written directly and then announced, which bypasses the draft
        // setters.
        _mcpEnabled = settings.Enabled;
        _mcpAllowPhysicalPrintRequests = settings.AllowPhysicalPrintRequests;
        // Directories are joined one per line, the same format ParseAllowedDirectories reads back.
        _mcpAllowedDirectoriesText = string.Join(Environment.NewLine, settings.AllowedDirectories);
        OnPropertyChanged(nameof(McpEnabled));
        OnPropertyChanged(nameof(McpAllowPhysicalPrintRequests));
        OnPropertyChanged(nameof(McpAllowedDirectoriesText));
        RefreshMcpLocalizedText();
    }

    private async Task SaveMcpSettingsAsync()
    {
        if (_mcpHost == null) return;
        try
        {
            var allowed = ParseAllowedDirectories(McpAllowedDirectoriesText);
            var current = _mcpHost.CurrentSettings;
            // The with-expression keeps settings the page does not edit, such as
            // ApprovalTimeoutSeconds, at their current values.
            var updated = current with { Enabled = McpEnabled, AllowPhysicalPrintRequests = McpAllowPhysicalPrintRequests, AllowedDirectories = allowed };
            await _mcpHost.ApplySettingsAsync(updated).ConfigureAwait(true);
            // The text box is rewritten from the saved list, so blank lines and case-insensitive
            // duplicates the parser dropped disappear from the view.
            _mcpAllowedDirectoriesText = string.Join(Environment.NewLine, updated.AllowedDirectories);
            OnPropertyChanged(nameof(McpAllowedDirectoriesText));
            McpFeedbackText = SR.Get("Settings.Mcp.Saved");
            RefreshMcpLocalizedText();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            McpFeedbackText = SR.Format("Settings.Mcp.SaveFailed", ex.Message);
            RefreshMcpLocalizedText();
        }
    }

    private void CopyMcpConfigToClipboard()
    {
        // The client setup points at PrintSplitter.Mcp.exe next to the running application and
        // passes the app's root directory.
        var json = McpHostService.BuildClientConfigJson(Path.Combine(AppContext.BaseDirectory, "PrintSplitter.Mcp.exe"), _paths.RootDirectory);
        try
        {
            System.Windows.Clipboard.SetText(json);
            McpFeedbackText = SR.Get("Settings.Mcp.ConfigCopied");
            StatusMessage = McpFeedbackText;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            McpFeedbackText = SR.Get("Vm.Models.ClipboardBusy");
            StatusMessage = McpFeedbackText;
        }
    }

    private async Task TestMcpConnectionAsync()
    {
        // Without a host the test fails at once with the disabled reason.
        if (_mcpHost == null) { McpFeedbackText = SR.Format("Settings.Mcp.TestFailed", SR.Get("Mcp.Error.Disabled")); return; }
        var result = await _mcpHost.TestLocalConnectionAsync().ConfigureAwait(true);
        // A result with no protocol version is reported with a fixed default version string.
        McpFeedbackText = result.Succeeded
            ? SR.Format("Settings.Mcp.TestSuccess", result.ProtocolVersion ?? McpProtocolServer.PrimaryProtocolVersion)
            : SR.Format("Settings.Mcp.TestFailed", result.ErrorMessage ?? "Unknown error");
        RefreshMcpLocalizedText();
    }

    private async Task StopMcpHostAsync()
    {
        // Interlocked.Exchange takes the host exactly once, so a concurrent second call sees null
        // and returns, and the host is disposed only once.
        var host = Interlocked.Exchange(ref _mcpHost, null);
        if (host == null) return;
        // Handlers are removed before disposal so that events raised while the host shuts down do
        // not reach the view model.
        host.StateChanged -= OnMcpHostStateChanged;
        host.ActivityRecorded -= OnMcpActivityRecorded;
        await host.DisposeAsync().ConfigureAwait(false);
    }

    private PrintSplitter.Application.Mcp.McpPolicySnapshot BuildMcpPolicySnapshot()
    {
        // Without a host the default settings are used.
        var settings = _mcpHost?.CurrentSettings ?? McpSettings.Default;
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Exports go under the user's Documents folder, or into the temp folder when that path
        // comes back blank.
        var exportRoot = string.IsNullOrWhiteSpace(documents)
            ? Path.Combine(Path.GetTempPath(), "PrintSplitterExports")
            : Path.Combine(documents, "PrintSplitter Exports");
        return new PrintSplitter.Application.Mcp.McpPolicySnapshot(
            settings.Enabled,
            settings.AllowPhysicalPrintRequests,
            settings.ApprovalTimeoutSeconds,
            settings.AllowedDirectories,
            _paths.RootDirectory,
            exportRoot,
            _simulationOnly,
            ProductVersion);
    }

    private void RefreshMcpLocalizedText()
    {
        OnPropertyChanged(nameof(McpStatusText));
        OnPropertyChanged(nameof(HasMcpRecentCalls));
    }

    private void NotifyMcpState()
    {
        OnPropertyChanged(nameof(CanConfigureMcpPhysical));
        OnPropertyChanged(nameof(McpStatusText));
        (SaveMcpSettingsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (TestMcpConnectionCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Host events may arrive on any thread, so the refresh is sent to the UI dispatcher.
    /// </summary>
    private void OnMcpHostStateChanged() => InvokeOnUiThread(RefreshMcpLocalizedText);

    private void OnMcpActivityRecorded(McpActivityEntry entry)
        => InvokeOnUiThread(() =>
        {
            // Newest entries go first. Once the list exceeds 50, the oldest are trimmed, so the
            // 51st call pushes out the earliest one.
            McpRecentCalls.Insert(0, entry.DisplayText);
            while (McpRecentCalls.Count > McpHostService.MaxActivityEntries) McpRecentCalls.RemoveAt(McpRecentCalls.Count - 1);
            OnPropertyChanged(nameof(HasMcpRecentCalls));
        });

    /// <summary>
    /// The refresh task is discarded instead of awaited, so the calling tool is not held up by UI
    /// work.
    /// </summary>
    private void OnMcpBatchMutated(string toolName, Guid? batchId)
        => InvokeOnUiThread(() => _ = RefreshUiAfterMcpMutationAsync(batchId));

    private async Task RefreshUiAfterMcpMutationAsync(Guid? batchId)
    {
        // The refresh is skipped before initialization, while the UI is sealed, or while another
        // operation is busy.
        if (!_initialized || UiAdmissionSealed || IsBusy) return;
        try
        {
            await RefreshHistoryAsync().ConfigureAwait(true);
            // The queue is reloaded only when the changed batch is the one currently shown.
            if (batchId is { } changedBatch && _currentBatchId == changedBatch)
                await RefreshQueueAsync(changedBatch).ConfigureAwait(true);
        }
        catch { }
    }

    /// <summary>
    /// Prefers the captured UI dispatcher and falls back to the application dispatcher. On the
    /// dispatcher's own thread the action runs at once; otherwise it is queued. When neither
    /// dispatcher is alive, as during shutdown, the action runs inline on the calling thread.
    /// </summary>
    private void InvokeOnUiThread(Action action)
    {
        var dispatcher = _uiDispatcher;
        if (dispatcher != null && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
        {
            if (dispatcher.CheckAccess()) action();
            else dispatcher.BeginInvoke(action);
            return;
        }
        var currentDispatcher = System.Windows.Application.Current?.Dispatcher;
        if (currentDispatcher != null && !currentDispatcher.HasShutdownStarted && !currentDispatcher.HasShutdownFinished)
        {
            if (currentDispatcher.CheckAccess()) action();
            else currentDispatcher.BeginInvoke(action);
        }
        else action();
    }

    /// <summary>
    /// Splits on line breaks, trims each entry, drops blank entries and removes case-insensitive
    /// duplicates, keeping the first spelling. For example, "C:\A", " c:\a " and "D:\B" on three
    /// lines give ["C:\A", "D:\B"].
    /// </summary>
    private static string[] ParseAllowedDirectories(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return [];
        return raw.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !string.IsNullOrWhiteSpace(line)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Returns state, tier and authorization end. The checks run in order: an unknown key id,
    /// failed lease authentication, a trial on an identity that is not machine-bound, or missing
    /// required consent give NotActivated; a server denial gives Expired. Only then is the lease
    /// verified against the stored clock.
    /// </summary>
    private async Task<(string, string?, DateTimeOffset?)> GetMcpLicenseStatusAsync(CancellationToken ct)
    {
        try
        {
            using var identity = await new WindowsDeviceIdentityStore(_paths.RootDirectory).LoadAsync(ct).ConfigureAwait(false);
            var stored = await new WindowsProtectedLicenseStore(_paths.RootDirectory, identity.DeviceKeyHash).ReadAsync(ct).ConfigureAwait(false);
            // Keys come from the activation object when one exists; otherwise the approved
            // built-in set is used.
            var publicKeys = _activation?.PublicKeys ?? ApprovedBetaKeys.PublicKeys;
            if (!publicKeys.TryGetValue(stored.KeyId, out var publicKey)) return ("NotActivated", null, null);

            var authentication = BetaLeaseVerifier.Authenticate(stored.Lease, publicKey, identity.DeviceKeyHash);
            if (!authentication.Allowed || authentication.Claims == null) return ("NotActivated", null, null);

            var claims = authentication.Claims;
            // Commercial is tested before trial, and anything that is neither counts as beta.
            var tier = ExternalTrialPolicy.IsCommercial(claims) ? "commercial" : ExternalTrialPolicy.IsTrial(claims) ? "trial" : "beta";
            if (ExternalTrialPolicy.IsTrial(claims) && !identity.IsMachineBound) return ("NotActivated", tier, claims.AuthorizationUntilUtc);
            if (stored.ServerDenied) return ("Expired", tier, claims.AuthorizationUntilUtc);
            if (!ExternalTrialPolicy.IsDiagnosticConsentOptional(claims) && (!stored.DiagnosticConsent || _consentSession.IsWithdrawn))
                return ("NotActivated", tier, claims.AuthorizationUntilUtc);

            // The effective time comes from the clock state stored with the licence, and its
            // high-water time is passed to Verify along with it.
            var effectiveNow = new TrustedClock(stored.Clock, null).Read().EffectiveUtc;
            var verdict = BetaLeaseVerifier.Verify(stored.Lease, publicKey, identity.DeviceKeyHash, effectiveNow, stored.Clock.HighWaterUtc);
            if (verdict.Allowed) return (tier == "trial" ? "Trial" : "Active", tier, claims.AuthorizationUntilUtc);

            // Refusal codes containing OFFLINE, matched case-insensitively, mean renewal is
            // needed; every other refusal is reported as Expired.
            var state = verdict.Code.Contains("OFFLINE", StringComparison.OrdinalIgnoreCase) ? "OfflineRenewalRequired" : "Expired";
            return (state, tier, claims.AuthorizationUntilUtc);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or CryptographicException or JsonException or DomainValidationException or IOException or UnauthorizedAccessException)
        {
            // Missing, unreadable or invalid licence data is reported as not activated instead of
            // raised as an error.
            return ("NotActivated", null, null);
        }
    }
}
