namespace PrintSplitter.Infrastructure.Mcp;

/// <summary>
/// MCP stdio server configuration, persisted to <c>mcp-settings.json</c> under the data root.
/// </summary>
/// <param name="SchemaVersion">Version of the JSON schema stored on disk; validated on load and save.</param>
/// <param name="Enabled">Whether the MCP stdio server is active. Defaults to off to minimize surface area.</param>
/// <param name="AllowPhysicalPrintRequests">Whether session tools may submit work to the system printer.</param>
/// <param name="ApprovalTimeoutSeconds">How long a pending approval must be acknowledged before it auto-declines.</param>
/// <param name="AllowedDirectories">Fully-qualified local directories that all file paths passed over MCP must be under.</param>
public sealed record McpSettings(
    int SchemaVersion = McpSettings.CurrentSchemaVersion,
    bool Enabled = false,
    bool AllowPhysicalPrintRequests = true,
    int ApprovalTimeoutSeconds = McpSettings.DefaultApprovalTimeoutSeconds,
    IReadOnlyList<string>? AllowedDirectories = null)
{
    /// <summary>
    /// Current settings schema version.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Default approval wait in seconds.
    /// </summary>
    public const int DefaultApprovalTimeoutSeconds = 60;

    /// <summary>
    /// Minimum configurable approval timeout in seconds.
    /// </summary>
    public const int MinApprovalTimeoutSeconds = 10;

    /// <summary>
    /// Maximum configurable approval timeout in seconds.
    /// </summary>
    public const int MaxApprovalTimeoutSeconds = 300;

    /// <summary>
    /// Default settings: server disabled, physical print requests allowed, default approval timeout, no allowed directories.
    /// </summary>
    public static McpSettings Default => new(CurrentSchemaVersion, false, true, DefaultApprovalTimeoutSeconds, Array.Empty<string>());

    /// <summary>
    /// Directories whose files may be used over MCP.
    /// </summary>
    public IReadOnlyList<string> AllowedDirectories { get; init; } = AllowedDirectories ?? Array.Empty<string>();
}
