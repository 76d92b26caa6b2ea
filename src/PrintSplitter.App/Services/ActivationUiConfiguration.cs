/*
 * Holds the activation settings the UI consumes: the activation client, public keys keyed by
 * string, the consent text and its version, an optional diagnostic upload interval and an optional
 * update signer thumbprint. It also keeps the fixed consent texts for the beta and the trial, and
 * a factory that fills the record from the ApprovedBetaKeys values.
 */
using PrintSplitter.Application;

namespace PrintSplitter.App.Services;

public sealed partial record ActivationUiConfiguration(
    IActivationClient Client,
    IReadOnlyDictionary<string, string> PublicKeys,
    string DisclosureVersion,
    string DisclosureText,
    TimeSpan? DiagnosticUploadInterval = null,
    string? UpdateSignerThumbprint = null)
{
    /// <summary>
    /// The version identifier for the consent text below. It is kept as a compile-time constant
    /// next to the text it labels.
    /// </summary>
    public const string ApprovedDisclosureVersion = "ps-diagnostic-consent-20260929-v1";

    public const string Disclosure = "本次 PrintSplitter 受控内测需要您先阅读本告知，再明确选择是否同意发送脱敏的结构化诊断事件。不同意时，不会启用自动诊断上传；当前版本的在线激活需要对应版本的明确诊断同意。未激活时仍可在获准范围内使用本地只读或模拟能力，不会获得实体打印权限。\n\n如您同意，在有效授权、服务端诊断接收已开放且网络可用时，软件可能自动发送软件版本、Windows 版本、稳定错误码、筛选后的少量程序方法名、受限的驱动产品和版本标识、连接类型以及作业状态变化。发送对象是项目方受控诊断服务，不是本 AI 会话；项目方只有在另行授权并脱敏后才会向 AI 提供最小问题摘要。\n\n软件不会把打印文件、PDF/XPS 内容、客户文档、数据库、截图、内存转储、文件路径、打印机/队列名称、源文件哈希或原始异常消息作为自动诊断事件发送。服务连接仍会产生必要的网络连接元数据，因此这些事件不等于完全匿名。安装前、未激活或永久离线时，不保证自动诊断能送达。\n\n本地待发送诊断记录保留上限为 14 天、25 MiB、5000 条；超过上限的事件可能不被记录。收到服务端确认回执后，本地待发送项可移除；若发送失败，记录将在上述上限内等待重试。服务端收到的脱敏诊断事件按 90 天保留阈值执行周期清理，不是撤回时立即删除已接收记录的保证。\n\n您可以在软件中撤回诊断同意。撤回后停止新的诊断记录和发送，并清空本地未发送队列；新实体打印提交也将被禁止，已经被打印系统接受的作业仍按安全规则继续监控，不能自动撤销或重打。若本地存储不可用或同意状态无法核验，软件按拒绝处理。\n\n结构化问题反馈草稿与诊断事件不同：只有您明确点击“同步反馈”后才会发送。30 题现场问卷目前由项目方通过获准渠道人工主动回收，软件不会自动代填或上传问卷、原始日志或客户文件。\n\n是否同意以上版本的脱敏结构化诊断发送？您可选择“同意”或“不同意”；未明确选择不视为同意。任何实体打印仍须另行精确批准的设备、作业、份数与印面范围，本次诊断同意本身不授予实体打印权。";

    /// <summary>
    /// Built once at type initialization by three exact-substring Replace calls on Disclosure. If a
    /// search string no longer matches Disclosure character for character, that Replace leaves the
    /// text unchanged without any error. Edits to Disclosure therefore require matching edits here.
    /// </summary>
    public static readonly string TrialDisclosure = Disclosure
        .Replace("当前版本的在线激活需要对应版本的明确诊断同意。", "14天设备外测可不勾选诊断同意完成激活，授权从首次成功激活起计时；原受控内测仍按原许可执行。")
        .Replace("新实体打印提交也将被禁止，", "14天设备外测的打印授权不受诊断撤回影响；原受控内测撤回后禁止新的实体提交，")
        .Replace("任何实体打印仍须另行精确批准的设备、作业、份数与印面范围，本次诊断同意本身不授予实体打印权。", "打印权限由本机授权单独决定，本次诊断同意本身不授予或延长打印权限。");

    /// <summary>
    /// Passes four ApprovedBetaKeys values positionally, in the order endpoint, keys, disclosure
    /// version, signer thumbprint. Swapping two of the string arguments would still compile.
    /// </summary>
    public static ActivationUiConfiguration FromApprovedConfiguration() => FromApprovedValues(
        ApprovedBetaKeys.ServiceEndpoint, ApprovedBetaKeys.PublicKeys,
        ApprovedBetaKeys.DisclosureVersion, ApprovedBetaKeys.UpdateSignerThumbprint);
}
