/*
 * Policy pieces for the automation tool interface. It defines fixed error code strings and the
 * possible outcomes of asking the user to approve a physical print. It also defines ports for that
 * prompt, for recording tool activity, for describing a printer, for listing templates and for
 * reading licence status.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application.Mcp;

/// <summary>
/// These are const fields, so the compiler copies their values into every assembly that references
/// them, and a changed value reaches those assemblies only after they are rebuilt.
/// </summary>
public static class McpErrorCodes
{
    public const string McpDisabled = "MCP_DISABLED";
    public const string AppNotRunning = "APP_NOT_RUNNING";
    public const string PathNotAllowed = "PATH_NOT_ALLOWED";
    public const string PhysicalDisabled = "PHYSICAL_DISABLED";
    public const string LicenseRequired = "LICENSE_REQUIRED";
    public const string LeaseExpired = "LEASE_EXPIRED";
    public const string SimulationOnlyBuild = "SIMULATION_ONLY_BUILD";
    public const string UserDeclined = "USER_DECLINED";
    public const string ApprovalTimedOut = "APPROVAL_TIMED_OUT";
    public const string UiUnavailable = "UI_UNAVAILABLE";
    public const string UnknownAutoReprintForbidden = "UNKNOWN_AUTO_REPRINT_FORBIDDEN";
    public const string ValidationError = "VALIDATION_ERROR";
    public const string NotFound = "NOT_FOUND";
    public const string InternalError = "INTERNAL_ERROR";
}

/// <summary>
/// Approved is member zero and so the default value; the other three members each name a way the
/// approval was not obtained.
/// </summary>
public enum McpApprovalOutcome
{
    Approved,
    DeclinedByUser,
    TimedOut,
    UiUnavailable
}

public interface IMcpApprovalPrompt
{
    Task<McpApprovalOutcome> RequestPhysicalPrintApprovalAsync(
        McpPhysicalApprovalRequest request, CancellationToken cancellationToken = default);
}

public interface IMcpActivityRecorder
{
    /// <summary>
    /// Each record takes the calling client's name, the tool name, a success flag and a free-text
    /// summary, and returns nothing.
    /// </summary>
    void Record(string clientName, string toolName, bool succeeded, string summary);
}

public interface IMcpPrinterAdvisor
{
    string DescribePrinter(PrinterCapabilityProfile printer);
}

public interface IMcpTemplateReader
{
    Task<IReadOnlyList<McpTemplateInfo>> ListTemplatesAsync(CancellationToken cancellationToken = default);
}

public interface IMcpLicenseStatusProvider
{
    /// <summary>
    /// The tuple's element names exist only at compile time, and LeaseExpiresAt is nullable, so
    /// callers have to handle a status without an expiry.
    /// </summary>
    Task<(string State, string DisplayText, DateTimeOffset? LeaseExpiresAt)> GetStatusAsync(CancellationToken cancellationToken = default);
}
