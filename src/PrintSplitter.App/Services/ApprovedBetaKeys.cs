/*
 * Holds the fixed values that field-test startup is checked against: the service origin, the
 * disclosure version and wording, the expected update-signer thumbprint, the on/off switch for
 * field testing, and two read-only sets of PEM public keys. FieldTestReleaseStartup reads these
 * and passes them on to signed-descriptor checking, so a change here changes what an installed
 * release must match.
 */
using System.Collections.ObjectModel;

namespace PrintSplitter.App.Services;

public static class ApprovedBetaKeys
{
    public static Uri ServiceEndpoint => new("https://api.fieldresults.example/");
    public static string DisclosureVersion => "ps-diagnostic-consent-20260929-v1";
    public static string UpdateSignerThumbprint => "89DD44B945C57C45FDED3FAFA535AFF53FBBF2B4";
    /// <summary>
    /// While this is false, FromApprovedConfigurationAsync returns null before it looks at the
    /// activation or at any file.
    /// </summary>
    public static bool FieldTestEnabled => false;
    /// <summary>
    /// Each read builds a new disclosure instance. FromApprovedValuesAsync later validates it
    /// against ServiceEndpoint before it opens any release file.
    /// </summary>
    public static FieldTestServiceDisclosure? FieldTestDisclosure => new("ps-field-results-20261018-v2", ServiceEndpoint, "阶段结果发送至 https://api.fieldresults.example/，由名顺办公，韩总管理，联系邮箱 beta-contact@fieldresults.example。仅接收当前计划、候选、阶段、用例、状态及协议允许的最小结构化字段，不接收文档、打印内容、路径、打印机名称、原生作业编号或秘密。仅获授权的内测维护人员可在分配范围内查询，查询保留审计。停止或撤回后停止新增结果及待传结果补传，已经接收的记录不会自动删除。结果和访问审计在阶段结束后进行保留审查，在 90 天时复核；这不是自动删除期限，也不承诺删除仍有引用或必须保留的失败、收据和审计。查询、更正及保留处置请通过上述邮箱联系内测负责人。收到计划或 Passed 状态不构成实体打印、自动执行或发布许可。");
    /// <summary>
    /// Lookups use the exact ordinal key identifier. The read-only wrapper stops callers from
    /// adding keys at run time. FromApprovedValuesAsync accepts one to four entries, and this set
    /// has one.
    /// </summary>
    public static IReadOnlyDictionary<string, string> InstalledReleasePublicKeys { get; } =
        new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ps-installed-release-20261018-01"] = """
                -----BEGIN PUBLIC KEY-----
                MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYWgNUJaPMrTfoCDSdARbrsu4Sjzu
                rIyNmW0wgD6M/Fak9qe4wfbdPYIp6wzotfLuP+L6FiBPC4U4kB7qyPTiqw==
                -----END PUBLIC KEY-----
                """
        });
    /// <summary>
    /// This is a separate key set, also matched by exact ordinal identifier and wrapped read-only.
    /// </summary>
    public static IReadOnlyDictionary<string, string> PublicKeys { get; } =
        new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ps-license-20260910-01"] = """
                -----BEGIN PUBLIC KEY-----
                MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYPJvY+Bbqycgen//BSMyL8qU9v9f
                /cWwQGwadFHQb9UNHWSx9NoqbLOC7s9fHDsA8JRa1fcXp6ak7jhb/8DUsA==
                -----END PUBLIC KEY-----
                """
        });
}
