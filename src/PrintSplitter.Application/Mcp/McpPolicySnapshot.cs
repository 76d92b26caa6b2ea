/*
 * Immutable record carrying the assistant policy: access switches, approval timeout, permitted and
 * internal folders, export default and version.
 */
namespace PrintSplitter.Application.Mcp;

public sealed record McpPolicySnapshot(
    bool Enabled,
    bool AllowPhysicalPrintRequests,
    int ApprovalTimeoutSeconds,
    IReadOnlyList<string> AllowedDirectories,
    string DataRoot,
    string DefaultExportDirectory,
    bool SimulationOnly,
    string ProductVersion);
