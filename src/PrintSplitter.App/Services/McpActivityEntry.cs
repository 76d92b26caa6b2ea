/*
 * Record of one tool call; DisplayText renders local time, client, tool, OK or ERR, and summary on
 * one line.
 */
namespace PrintSplitter.App.Services;

public sealed record McpActivityEntry(
    DateTimeOffset TimestampUtc,
    string ClientName,
    string ToolName,
    bool Succeeded,
    string Summary)
{
    public string DisplayText =>
        $"[{TimestampUtc.ToLocalTime():HH:mm:ss}] {ClientName} · {ToolName} · {(Succeeded ? "OK" : "ERR")} · {Summary}";
}
