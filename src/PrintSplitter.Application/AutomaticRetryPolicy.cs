using PrintSplitter.Domain;

namespace PrintSplitter.Application;

/// <summary>Fixed per-print-job backoff, capped by the existing two-retry limit.</summary>
public static class AutomaticRetryPolicy
{
    /// <summary>Delay before the next automatic attempt. Null means no further automatic attempt.</summary>
    public static TimeSpan? GetDelay(PrintAttempt attempt) => !attempt.CanRetryAutomatically ? null : attempt.AttemptNumber switch { 1 => TimeSpan.FromSeconds(5), 2 => TimeSpan.FromSeconds(20), _ => null };
}
