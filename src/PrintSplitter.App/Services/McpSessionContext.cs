/*
 * Per-session client details: a volatile client name that turns blank values into a placeholder,
 * plus protocol version and initialized flag.
 */
namespace PrintSplitter.App.Services;

public sealed class McpSessionContext
{
    private volatile string _clientName = "unknown-mcp-client";

    public string ClientName
    {
        get => _clientName;
        set => _clientName = string.IsNullOrWhiteSpace(value) ? "unknown-mcp-client" : value.Trim();
    }

    public string ProtocolVersion { get; set; } = McpProtocolServer.PrimaryProtocolVersion;
    public bool Initialized { get; set; }
}
