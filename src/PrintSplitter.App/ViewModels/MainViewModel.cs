/*
 * Drives the licensing panel, turning a loaded activation policy and the user's consent choices
 * into activation, renewal, recovery, re-consent and withdrawal requests against per-call
 * activation coordinators. Configuration comes in through InitializeActivation, which builds the
 * renewal loop and every command. The fetched policy is kept in _activationPolicy until the policy
 * is read again. Gating is layered: CanReadActivationPolicy needs a configuration,
 * CanActivateLicense adds an open enrollment, a matching disclosure, an acknowledgement and a
 * well-formed code, and EnsureActivationAcknowledged re-checks the acknowledgement inside each
 * command. Online operations run through the renewal loop's exclusive section, and consent-session
 * generations are captured beforehand so later acknowledgements refer to the state the user
 * confirmed.
 */
using Microsoft.Win32;
using PrintSplitter.Application;
using PrintSplitter.Infrastructure;
using PrintSplitter.App.Services;
using PrintSplitter.WindowsPrinting;
using PrintSplitter.Rendering;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace PrintSplitter.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private ActivationUiConfiguration? _activation;
    private ActivationClientPolicy? _activationPolicy;
    private LicenseRenewalLoop? _renewal;
    private string _invitationCode = string.Empty;
    private bool _licenseConsent;
    private string _licenseStatus = string.Empty;
    private string? _currentGrantId;

    /// <summary>
    /// The activation-state notification fires only when SetProperty reports that the text really
    /// changed, so re-entering the same code raises nothing.
    /// </summary>
    public string InvitationCode { get => _invitationCode; set { if (SetProperty(ref _invitationCode, value)) NotifyActivationState(); } }
    public bool LicenseConsentAccepted
    {
        get => _licenseConsent;
        set { if (SetProperty(ref _licenseConsent, value)) NotifyActivationState(); }
    }
    public string LicenseStatus { get => _licenseStatus; private set => SetProperty(ref _licenseStatus, value); }
    public string? CurrentGrantId
    {
        get => _currentGrantId;
        // A changed grant id also refreshes HasCurrentGrantId and the copy command's enabled
        // state, because both are derived from this value.
        private set { if (SetProperty(ref _currentGrantId, value)) { OnPropertyChanged(nameof(HasCurrentGrantId)); (CopyGrantIdCommand as RelayCommand)?.RaiseCanExecuteChanged(); } }
    }
    public bool HasCurrentGrantId => !string.IsNullOrWhiteSpace(CurrentGrantId);
    /// <summary>
    /// A trial policy that names the hard-coded trial consent version overrides the configured
    /// disclosure version; any other policy falls back to the configuration. Every caller reaches
    /// this only after a check that _activation is set.
    /// </summary>
    private string EffectiveDisclosureVersion =>
        _activationPolicy is { ExternalTrialAvailable: true, TrialConsentVersion: "ps-diagnostic-consent-20261021-v2" }
            ? "ps-diagnostic-consent-20261021-v2"
            : _activation!.DisclosureVersion;
    public string DiagnosticDisclosure
    {
        // The conditional binds looser than ??, so a trial notice shows the trial disclosure, and
        // otherwise the configured text or, with no configuration, the built-in fallback text.
        get => EffectiveTrialNotice ? ActivationUiConfiguration.TrialDisclosure : _activation?.DisclosureText
            ?? "本次 PrintSplitter 受控内测需要您先阅读本告知，再明确选择是否同意发送脱敏的结构化诊断事件。不同意时，不会启用自动诊断上传；当前版本的在线激活需要对应版本的明确诊断同意。未激活时仍可在获准范围内使用本地只读或模拟能力，不会获得实体打印权限。\n\n如您同意，在有效授权、服务端诊断接收已开放且网络可用时，软件可能自动发送软件版本、Windows 版本、稳定错误码、筛选后的少量程序方法名、受限的驱动产品和版本标识、连接类型以及作业状态变化。发送对象是项目方受控诊断服务，不是本 AI 会话；项目方只有在另行授权并脱敏后才会向 AI 提供最小问题摘要。\n\n软件不会把打印文件、PDF/XPS 内容、客户文档、数据库、截图、内存转储、文件路径、打印机/队列名称、源文件哈希或原始异常消息作为自动诊断事件发送。服务连接仍会产生必要的网络连接元数据，因此这些事件不等于完全匿名。安装前、未激活或永久离线时，不保证自动诊断能送达。\n\n本地待发送诊断记录保留上限为 14 天、25 MiB、5000 条；超过上限的事件可能不被记录。收到服务端确认回执后，本地待发送项可移除；若发送失败，记录将在上述上限内等待重试。服务端收到的脱敏诊断事件按 90 天保留阈值执行周期清理，不是撤回时立即删除已接收记录的保证。\n\n您可以在软件中撤回诊断同意。撤回后停止新的诊断记录和发送，并清空本地未发送队列；新实体打印提交也将被禁止，已经被打印系统接受的作业仍按安全规则继续监控，不能自动撤销或重打。若本地存储不可用或同意状态无法核验，软件按拒绝处理。\n\n结构化问题反馈草稿与诊断事件不同：只有您明确点击“同步反馈”后才会发送。30 题现场问卷目前由项目方通过获准渠道人工主动回收，软件不会自动代填或上传问卷、原始日志或客户文件。\n\n是否同意以上版本的脱敏结构化诊断发送？您可选择“同意”或“不同意”；未明确选择不视为同意。任何实体打印仍须另行精确批准的设备、作业、份数与印面范围，本次诊断同意本身不授予实体打印权。";
    }
    /// <summary>
    /// Unlike EffectiveDisclosureVersion, this also requires a loaded configuration, so the trial
    /// disclosure never shows before InitializeActivation has supplied one.
    /// </summary>
    private bool EffectiveTrialNotice =>
        _activation is not null
        && _activationPolicy is { ExternalTrialAvailable: true, TrialConsentVersion: "ps-diagnostic-consent-20261021-v2" };
    public bool CanReadActivationPolicy => CanEditDraft && _activation is not null;
    public bool CanActivateLicense
    {
        get
        {
            // Example: open enrollment, no trial, box unticked and a 64-character code gives
            // false; the same state with a commercial code such as PS-AB12-CD34-EF56-GH78 gives
            // true, because the code format stands in for the ticked box.
            return CanReadActivationPolicy
                && _activationPolicy is { EnrollmentOpen: true }
                && PolicyDisclosureMatches
                && (LicenseConsentAccepted || _activationPolicy.ExternalTrialAvailable || IsCommercialCodeFormat(InvitationCode))
                && IsValidInvitationCodeFormat(InvitationCode);
        }
    }
    public ICommand ReadActivationPolicyCommand { get; private set; }
    public ICommand ActivateLicenseCommand { get; private set; }
    public ICommand RenewLicenseCommand { get; private set; }
    public ICommand RecoverLicenseCommand { get; private set; }
    public ICommand ReconsentDiagnosticCommand { get; private set; }
    public ICommand ReadLicenseStatusCommand { get; private set; }
    public ICommand WithdrawLicenseConsentCommand { get; private set; }
    public ICommand CopyGrantIdCommand { get; private set; }
    /// <summary>
    /// Trims the input, then needs "PS" followed by four to six groups of a hyphen and four letters
    /// or digits, so a 22- to 32-character code; IgnoreCase lets a lower-case "ps-" prefix match as
    /// well.
    /// </summary>
    public static bool IsCommercialCodeFormat(string raw) => !string.IsNullOrWhiteSpace(raw) && System.Text.RegularExpressions.Regex.IsMatch(raw.Trim(), "^PS(-[A-Za-z0-9]{4}){4,6}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Accepts any trimmed value of exactly 64 characters without checking its content, or a
    /// commercial-format code.
    /// </summary>
    public static bool IsValidInvitationCodeFormat(string raw) { if (string.IsNullOrWhiteSpace(raw)) return false; string value = raw.Trim(); return value.Length == 64 || IsCommercialCodeFormat(value); }
    /// <summary>
    /// Only commercial codes are upper-cased; 64-character codes keep their case and are only
    /// trimmed.
    /// </summary>
    private static string NormalizeInvitationCode(string raw) { string value = raw.Trim(); return IsCommercialCodeFormat(value) ? value.ToUpperInvariant() : value; }
    private string ClientVersion => typeof(MainViewModel).Assembly.GetName().Version.ToString(3);
    private bool KnownStoredDisclosure(string? version) => _activation is not null && (version == _activation.DisclosureVersion || version == "ps-diagnostic-consent-20261021-v2");
    /// <summary>
    /// Whether a disclosure version is acceptable is left to DiagnosticConsentVersions against the
    /// loaded policy; with no configuration or no policy this is false.
    /// </summary>
    private bool PolicyDisclosureMatches => _activation is not null && _activationPolicy is not null && DiagnosticConsentVersions.Accepted(_activationPolicy, EffectiveDisclosureVersion);
    public string ActivationConfigurationStatus => _activation is null ? SR.Get("Vm.Act.ConfigMissing") : SR.Get("Vm.Act.ConfigReady");

    private void InitializeActivation(ActivationUiConfiguration? configuration)
    {
        _activation = configuration;
        if (configuration is not null)
        {
            // The renewal loop is built only when a configuration exists. Its gate passes if an
            // independent trial profile exists or diagnostic consent can be read, and its action
            // renews through a new coordinator.
            _renewal = new(async ct =>
            {
                bool profile = await ReadIndependentTrialProfileAsync(ct);
                return profile || await ReadDiagnosticConsentAsync(ct);
            }, async ct => await Coordinator().RenewAsync(ClientVersion, ct));
        }
        // Enabled only after initialization. A null profile kind selects the beta wording in both
        // the confirmation and the status text.
        WithdrawLicenseConsentCommand = new AsyncRelayCommand(async () => { try {
            string? independentKind = await ReadIndependentLicenseProfileKindAsync(CancellationToken.None);
            bool independent = independentKind is not null;
            string message = independentKind switch
            {
                "commercial" => SR.Get("Vm.Act.ConfirmRevokeCommercial"),
                "trial" => SR.Get("Vm.Act.ConfirmRevokeTrial"),
                _ => SR.Get("Vm.Act.ConfirmRevokeBeta")
            };
            if (!_dialogs.Confirm(SR.Get("Vm.Act.ConfirmRevokeTitle"), message)) return;
            // The in-memory session and both checkboxes are cleared before any await, so nothing
            // that runs during the awaits still sees consent.
            _consentSession.Withdraw();
            LicenseConsentAccepted = false;
            DiagnosticVerificationConsentAccepted = false;
            LicenseStatus = independentKind switch
            {
                "commercial" => SR.Get("Vm.Act.RevokingCommercial"),
                "trial" => SR.Get("Vm.Act.RevokingTrial"),
                _ => SR.Get("Vm.Act.RevokingBeta")
            };
            _renewal?.CancelCurrent();
            // Diagnostic and feedback withdrawal start here and run alongside the stored-consent
            // withdrawal. They are awaited in the finally block, so both are waited for even if
            // loading the identity or the store fails.
            Task? diagnosticStop = _diagnostics?.WithdrawAsync(CancellationToken.None);
            Task feedbackStop = ClearFeedbackAndLocalFollowupsAsync();
            try
            {
                WindowsDeviceIdentityStore identityStore = new(_paths.RootDirectory);
                using (IDeviceIdentity identity = await identityStore.LoadAsync(CancellationToken.None))
                {
                // The protected store is opened with the device key hash, so the device identity
                // must load first.
                WindowsProtectedLicenseStore store = new(_paths.RootDirectory, identity.DeviceKeyHash);
                await store.WithdrawDiagnosticConsentAsync(CancellationToken.None);
                // A running execution is paused only for beta licences; commercial and trial
                // profiles leave it running.
                if (!independent && _activeExecution is not null) await PauseAsync();
                LicenseConsentAccepted = false;
                await ReadLocalLicenseStatusAsync();
                }
            }
            finally
            {
                // The inner finally still awaits the feedback stop when the diagnostic stop
                // throws.
                try { if (diagnosticStop is not null) await diagnosticStop; }
                finally { await feedbackStop; }
            }
        } catch (Exception ex) { HandleError(ex); } }, () => _initialized);
        ReadActivationPolicyCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            // Fails with a validation error when no activation service is configured.
            ActivationClientPolicy policy = await (_activation ?? throw new DomainValidationException(SR.Get("Vm.Act.ServiceNotConfigured"))).Client.GetPolicyAsync(CancellationToken.None);
            _activationPolicy = policy;
            // Both consent boxes are reset on every policy load, so consent given against an
            // earlier policy never carries over.
            LicenseConsentAccepted = false;
            DiagnosticVerificationConsentAccepted = false;
            // Status checks run in order: closed enrollment first, then a disclosure mismatch,
            // then trial versus beta.
            LicenseStatus = !policy.EnrollmentOpen ? SR.Get("Vm.Act.EnrollmentClosed") : !PolicyDisclosureMatches ? SR.Get("Vm.Act.DisclosureChanged") : policy.ExternalTrialAvailable ? SR.Get("Vm.Act.PolicyTrialLoaded") : SR.Get("Vm.Act.PolicyBetaLoaded");
            NotifyActivationState();
            // The disclosure text is re-raised separately because a trial policy can switch it to
            // the trial notice.
            OnPropertyChanged(nameof(DiagnosticDisclosure));
        }), () => CanReadActivationPolicy);
        ActivateLicenseCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            EnsureActivationAcknowledged();
            string invitation = NormalizeInvitationCode(InvitationCode);
            // The generation is captured before the dialog, so the later acknowledgement refers to
            // the session state the user confirmed.
            long consentGeneration = _consentSession.Generation;
            long? diagnosticGeneration = _diagnostics?.ConsentGeneration;
            if (!_dialogs.Confirm(SR.Get("Vm.Act.ConfirmActivateTitle"), SR.Get("Vm.Act.ConfirmActivateBody"))) return;
            var store = new WindowsDeviceIdentityStore(_paths.RootDirectory);
            bool create = false;
            // A missing identity file or directory means the identity must be created, and that
            // flag is passed to ActivateAsync; other load failures propagate.
            try { using IDeviceIdentity _ = await store.LoadAsync(); }
            catch (FileNotFoundException) { create = true; }
            catch (DirectoryNotFoundException) { create = true; }
            // EnsureActivationAcknowledged has already required a policy, so the null-forgiving
            // access holds here. Machine binding is only ensured for an existing identity under a
            // trial policy.
            if (!create && _activationPolicy!.ExternalTrialAvailable) await store.EnsureMachineBindingAsync();
            await _renewal!.RunExclusiveAsync(async ct =>
            {
                // Checked again inside the exclusive section, because consent or the policy may
                // change while the section is awaited.
                EnsureActivationAcknowledged();
                await Coordinator().ActivateAsync(invitation, LicenseConsentAccepted, EffectiveDisclosureVersion, ClientVersion, create, ct);
            });
            _consentSession.AcknowledgeVerifiedOnline(consentGeneration);
            await RefreshDiagnosticConsentAsync(diagnosticGeneration);
            InvitationCode = "";
            await ReadLocalLicenseStatusAsync();
        }), () => CanActivateLicense);
        RenewLicenseCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            if (_renewal is not null) await _renewal.RunOnceAsync(CancellationToken.None, waitForTurn: true);
            await ReadLocalLicenseStatusAsync();
        }), () => CanReadActivationPolicy);
        RecoverLicenseCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            EnsureActivationAcknowledged();
            long? diagnosticGeneration = _diagnostics?.ConsentGeneration;
            if (!_dialogs.Confirm(SR.Get("Vm.Act.ConfirmRecoverTitle"), SR.Get("Vm.Act.ConfirmRecoverBody"))) return;
            long consentGeneration = _consentSession.Generation;
            // Unlike activation, recovery always passes createIfMissing and ensures machine
            // binding under any trial policy, whether or not an identity already exists.
            if (_activationPolicy!.ExternalTrialAvailable) await new WindowsDeviceIdentityStore(_paths.RootDirectory).EnsureMachineBindingAsync();
            await _renewal!.RunExclusiveAsync(async ct =>
            {
                EnsureActivationAcknowledged();
                await Coordinator().RecoverOnlineAsync(NormalizeInvitationCode(InvitationCode), LicenseConsentAccepted, EffectiveDisclosureVersion, ClientVersion, createIfMissing: true, ct);
            });
            _consentSession.AcknowledgeVerifiedOnline(consentGeneration);
            await RefreshDiagnosticConsentAsync(diagnosticGeneration);
            InvitationCode = "";
            await ReadLocalLicenseStatusAsync();
        }), () => CanActivateLicense);
        ReconsentDiagnosticCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            EnsureActivationAcknowledged();
            if (!_dialogs.Confirm(SR.Get("Vm.Act.ConfirmReconsentTitle"), SR.Get("Vm.Act.ConfirmReconsentBody"))) return;
            long sessionGeneration = _consentSession.Generation;
            long? diagnosticGeneration = _diagnostics?.ConsentGeneration;
            // Consent is sent as true here; the checkbox is cleared afterwards so another
            // re-consent needs a fresh tick.
            await _renewal!.RunExclusiveAsync(ct => Coordinator().ReconsentAsync(true, EffectiveDisclosureVersion, ClientVersion, true, ct));
            _consentSession.AcknowledgeVerifiedOnline(sessionGeneration);
            await RefreshDiagnosticConsentAsync(diagnosticGeneration);
            LicenseConsentAccepted = false;
            await ReadLocalLicenseStatusAsync();
        }), () => CanReadActivationPolicy && _activationPolicy is { EnrollmentOpen: true } && PolicyDisclosureMatches && LicenseConsentAccepted);
        ReadLicenseStatusCommand = new AsyncRelayCommand(() => RunAsync(ReadLocalLicenseStatusAsync), () => !IsBusy);
        // The clipboard can be held by another process; that ExternalException is reported as busy
        // rather than raised.
        CopyGrantIdCommand = new RelayCommand(() => { if (string.IsNullOrWhiteSpace(CurrentGrantId)) return; try { System.Windows.Clipboard.SetText(CurrentGrantId); StatusMessage = SR.Get("Vm.Act.GrantIdCopied"); } catch (System.Runtime.InteropServices.ExternalException) { StatusMessage = SR.Get("Vm.Models.ClipboardBusy"); } }, () => HasCurrentGrantId);
    }
    private ActivationCoordinator Coordinator()
    {
        ActivationUiConfiguration configuration = _activation
            ?? throw new DomainValidationException(SR.Get("Vm.Act.ServiceNotConfigured"));
        // A fresh coordinator is built on each call from the current configuration, and licence
        // stores are created per device key hash.
        return new(new WindowsDeviceIdentityStore(_paths.RootDirectory), hash => new WindowsProtectedLicenseStore(_paths.RootDirectory, hash), configuration.Client, configuration.PublicKeys);
    }
    private void EnsureActivationAcknowledged()
    {
        // Repeats the acknowledgement part of CanActivateLicense without the code-format and
        // CanEditDraft checks, so it also guards the re-consent and recovery paths.
        if (_activation is { } && _activationPolicy is { EnrollmentOpen: true } && PolicyDisclosureMatches && (LicenseConsentAccepted || _activationPolicy.ExternalTrialAvailable || IsCommercialCodeFormat(InvitationCode))) return;
        throw new DomainValidationException(SR.Get("Vm.Act.RequirePolicyAndConsent"));
    }
}
