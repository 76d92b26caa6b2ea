/*
 * Lists the results of a renewal attempt, with Skipped as member zero and so the default value,
 * and the outcome the renewal loop records for each turn: whether the turn ran, its result and
 * when it ended. Classify sorts a renewal failure into a result.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public enum LicenseRenewalResult { Skipped, Renewed, Busy, Deferred, Denied, Cancelled }

public sealed record RenewalOutcome(bool Completed, LicenseRenewalResult Result, DateTimeOffset AtUtc);

public sealed partial class LicenseRenewalLoop
{
    /// <summary>
    /// The server's refusal (HTTP 403) or a lease that fails verification (a BETA_ code, an
    /// unapproved key, another grant) is Denied; any other failure, such as a network fault, another
    /// HTTP status such as 503 or a storage fault, is Deferred to the next turn.
    /// </summary>
    private static LicenseRenewalResult Classify(Exception exception) =>
        exception is DomainValidationException { Message: var code } &&
        (code is "ACTIVATION_HTTP_403" or "ACTIVATION_UNAPPROVED_KEY" or "ACTIVATION_RESPONSE_MISMATCH" || code.StartsWith("BETA_", StringComparison.Ordinal))
            ? LicenseRenewalResult.Denied : LicenseRenewalResult.Deferred;
}
