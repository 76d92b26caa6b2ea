/*
 * Declares an empty partial host class beside an immutable record.
 */
namespace PrintSplitter.Rendering;

public static partial class OfficeWorkerHost
{
}

/// <summary>
/// Being positional, two instances are equal only when all seven values match.
/// </summary>
internal sealed record OfficeNativeCancellationDecision(int Schema, Guid RequestId, string RequestSha256, string IntentSha256, bool Accepted, string Outcome, DateTimeOffset RecordedUtc);
