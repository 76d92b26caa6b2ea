/*
 * Turns an exception plus caller context into a DiagnosticEvent that carries only allowlisted
 * values, then checks the result with the same rules Validate applies to any event. Stack frames
 * are reduced to known method names. Driver product and version survive only when they match a
 * fixed set or pattern. Enum fields outside their defined values collapse to Unknown or null.
 * Validate is public and static, so it can also reject an event that was built elsewhere.
 */
using PrintSplitter.Domain;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

namespace PrintSplitter.Application;
/// <summary>Captures only closed, pre-approved diagnostic fields.</summary>
public sealed class DiagnosticSanitizer : IDiagnosticSanitizer
{
    /// <summary>
    /// These are the full type-and-method names a frame may report. Every other location in the
    /// stack is dropped, so an event never carries any other code path.
    /// </summary>
    private static readonly HashSet<string> Methods = new(StringComparer.Ordinal)
    {
        "PrintSplitter.Application.PrintExecutionService.StartAsync", "PrintSplitter.Application.PrintExecutionService.ProcessJobAsync", "PrintSplitter.Application.PrintExecutionService.MonitorAcceptedJobAsync", "PrintSplitter.Application.BetaBatchLimits.Ensure", "PrintSplitter.Application.ProtectedBetaSubmissionPolicy.EnsureAllowedAsync", "PrintSplitter.Infrastructure.SqlitePrintStore.GetBatchAsync", "PrintSplitter.Infrastructure.SqlitePrintStore.SaveFrozenBatchAsync", "PrintSplitter.Rendering.OfficeDocumentNormalizer.NormalizeAsync", "PrintSplitter.Rendering.XpsDocumentRenderer.RenderAsync", "PrintSplitter.App.ViewModels.MainViewModel.StartAsync"
    };
    /// <summary>
    /// Keys compare case-insensitively and each value supplies the single stored spelling, so an
    /// input that differs only in case is normalized. Validate checks events against the values.
    /// </summary>
    private static readonly Dictionary<string, string> Products = new(StringComparer.OrdinalIgnoreCase) { ["Microsoft IPP Class Driver"] = "Microsoft IPP Class Driver", ["Microsoft Print To PDF"] = "Microsoft Print To PDF", ["HP Universal Printing PCL 6"] = "HP Universal Printing PCL 6", ["Canon Generic Plus UFR II"] = "Canon Generic Plus UFR II", ["EPSON Universal Print Driver"] = "EPSON Universal Print Driver" };
    /// <summary>
    /// The pattern accepts a driver6 prefix, a one- or two-digit field and two 16-hex-digit groups.
    /// The 20 ms timeout makes a slow match throw instead of hanging.
    /// </summary>
    private static readonly Regex DriverVersionPattern = new("^driver6:[0-9]{1,2}:[A-F0-9]{16}:[A-F0-9]{16}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(20));

    /// <summary>Captures a diagnostic event from an exception and context.</summary>
    /// <param name="exception">The exception to diagnose.</param>
    /// <param name="code">The diagnostic error code.</param>
    /// <param name="context">The diagnostic context.</param>
    /// <returns>A <see cref="DiagnosticEvent"/>.</returns>
    public DiagnosticEvent Capture(Exception exception, DiagnosticErrorCode code, DiagnosticContext context)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(context);
        var frames = new List<string>();
        // Examines at most 128 frames, without file information. A null frame array gives an empty
        // loop.
        foreach (var frame in new StackTrace(exception, false).GetFrames()?.Take(128) ?? [])
        {
            var method = frame.GetMethod();
            // Frames with no declaring type, or from dynamic assemblies, cannot be named reliably
            // and are skipped.
            var declaring = method?.DeclaringType; if (declaring is null || method!.Module.Assembly.IsDynamic) continue;
            var methodName = method.Name;
            var typeName = declaring.FullName ?? "";
            // An async method shows up as MoveNext on a nested state-machine type such as
            // <StartAsync>d__5. The text between the angle brackets plus the outer type rebuilds
            // the source method, for example PrintExecutionService.StartAsync.
            if (methodName == "MoveNext" && declaring.Name.StartsWith('<') && declaring.DeclaringType is not null)
            {
                // An end index below 2 means no name sits between the brackets, as in <>c, so the
                // frame is skipped.
                var end = declaring.Name.IndexOf('>'); if (end < 2) continue;
                methodName = declaring.Name[1..end]; typeName = declaring.DeclaringType.FullName ?? "";
            }
            var full = $"{typeName}.{methodName}";
            // Keeps first-occurrence order and drops repeats, so recursion or retries cannot fill
            // the list.
            if (Methods.Contains(full) && !frames.Contains(full)) frames.Add(full);
            // Eight kept frames is also the ceiling that Validate enforces.
            if (frames.Count == 8) break;
        }
        // Uses schema version 1 and a fresh EventId on every call. An undefined code becomes
        // Unexpected. An unlisted product, or a driver version that is malformed or longer than 60
        // characters, becomes null. A kept version is uppercased.
        var @event = new DiagnosticEvent(1, Guid.NewGuid(), context.SoftwareVersion.ToString(), context.OsVersion.ToString(), Enum.IsDefined(code) ? code : DiagnosticErrorCode.Unexpected, frames.AsReadOnly(),
            context.DriverProduct is not null && Products.TryGetValue(context.DriverProduct, out var product) ? product : null, context.DriverVersion is { Length: <= 60 } version && DriverVersionPattern.IsMatch(version) ? version.ToUpperInvariant() : null,
            Enum.IsDefined(context.Connection) ? context.Connection : DiagnosticConnectionKind.Unknown, context.PreviousState is { } p && Enum.IsDefined(p) ? p : null, context.CurrentState is { } c && Enum.IsDefined(c) ? c : null);
        // The built event is validated too, so a ConnectivityVerification code with any surviving
        // frame or context throws instead of being returned.
        Validate(@event); return @event;
    }
    /// <summary>Validates that every field belongs to the closed allowlist.</summary>
    /// <param name="item">The event to validate.</param>
    public static void Validate(DiagnosticEvent? item)
    {
        // Every rejection uses this same code, except the verification case below.
        if (item is null) throw new DomainValidationException("DIAGNOSTIC_NOT_ALLOWLISTED");
        // A verification event must carry no methods, no driver data, no connection kind other
        // than Unknown and no states. For every other event, the software and OS versions must
        // parse as Version within 48 characters and the event id must be non-empty. Each remaining
        // field is then rechecked against the allowlists that Capture uses.
        if (item.ErrorCode == DiagnosticErrorCode.ConnectivityVerification && (item.Methods is not { Count: 0 } || item.DriverProduct is not null || item.DriverVersion is not null || item.Connection != DiagnosticConnectionKind.Unknown || item.PreviousState is not null || item.CurrentState is not null)) throw new DomainValidationException("DIAGNOSTIC_VERIFICATION_CONTEXT_FORBIDDEN"); if (item.SchemaVersion != 1 || item.EventId == Guid.Empty || item.SoftwareVersion is not { Length: <= 48 } || !Version.TryParse(item.SoftwareVersion, out _) || item.OsVersion is not { Length: <= 48 } || !Version.TryParse(item.OsVersion, out _) || !Enum.IsDefined(item.ErrorCode) || !Enum.IsDefined(item.Connection) || item.Methods is not { Count: <= 8 } || item.Methods.Any(m => !Methods.Contains(m)) || item.DriverProduct is not null && !Products.ContainsValue(item.DriverProduct) || item.DriverVersion is not null && (item.DriverVersion.Length > 60 || !DriverVersionPattern.IsMatch(item.DriverVersion)) || item.PreviousState is { } p && !Enum.IsDefined(p) || item.CurrentState is { } c && !Enum.IsDefined(c))
            throw new DomainValidationException("DIAGNOSTIC_NOT_ALLOWLISTED");
    }
}
