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
    /// A refusal the licence code raises as DomainValidationException is Denied; any other
    /// failure, such as a network or storage fault, is Deferred to the next turn.
    /// </summary>
    private static LicenseRenewalResult Classify(Exception exception) =>
        exception is DomainValidationException ? LicenseRenewalResult.Denied : LicenseRenewalResult.Deferred;
}
