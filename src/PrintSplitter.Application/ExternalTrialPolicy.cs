/*
 * Sorts lease claims into three profiles by schema version and channel together: 2 with legacy, 3
 * with device trial, 4 with commercial. It checks each profile's timestamps and quotas, and
 * applies matching batch limits. EnsureBatch sends every claim that is neither trial nor
 * commercial to the quota check.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

/// <summary>Explicit external-device branch of lease validation.</summary>
public static class ExternalTrialPolicy
{
    public const string Legacy = "controlled-beta";
    public const string DeviceTrial = "external-beta-14d";
    public const string Commercial = "commercial";

    /// <summary>
    /// A lease with the trial channel but not schema 3 is not a trial, and likewise for commercial
    /// with schema 4.
    /// </summary>
    public static bool IsTrial(BetaLeaseClaims claims) =>
        claims.SchemaVersion == 3 && claims.Channel == DeviceTrial;

    public static bool IsCommercial(BetaLeaseClaims claims) =>
        claims.SchemaVersion == 4 && claims.Channel == Commercial;

    public static bool IsDiagnosticConsentOptional(BetaLeaseClaims claims) =>
        IsTrial(claims) || IsCommercial(claims);

    /// <summary>
    /// Throws on the first failing rule and returns otherwise. Any claim that is neither trial nor
    /// commercial must be schema 2 on the legacy channel. Its offline window must be above zero, at
    /// most 72 hours and not past authorization. Copies must be 1 to 20 and impressions 1 to 2,000.
    /// </summary>
    public static void Validate(BetaLeaseClaims claims)
    {
        // All three timestamps need a zero offset, and authorization must end strictly after
        // issue, before any profile branch.
        if (claims.IssuedAtUtc.Offset != TimeSpan.Zero ||
            claims.OfflineUntilUtc.Offset != TimeSpan.Zero ||
            claims.AuthorizationUntilUtc.Offset != TimeSpan.Zero ||
            claims.AuthorizationUntilUtc <= claims.IssuedAtUtc)
            throw new DomainValidationException("BETA_INVALID_LEASE");
        if (IsTrial(claims))
        {
            // Trials have zero quotas, offline and authorization ending together, and at most 14
            // days. Authorization at issue plus 14 days passes; one tick more fails.
            if (claims.MaxCopiesPerOriginalSource != 0 ||
                claims.MaxBatchImpressions != 0 ||
                claims.OfflineUntilUtc != claims.AuthorizationUntilUtc ||
                claims.AuthorizationUntilUtc - claims.IssuedAtUtc > TimeSpan.FromDays(14))
                throw new DomainValidationException("BETA_INVALID_TRIAL_PROFILE");
            return;
        }
        // Commercial v4 freezes the standard profile: quotas remain zero.
        if (IsCommercial(claims))
        {
            // The offline window must be nonempty and end no later than authorization.
            if (claims.MaxCopiesPerOriginalSource != 0 ||
                claims.MaxBatchImpressions != 0 ||
                claims.OfflineUntilUtc <= claims.IssuedAtUtc ||
                claims.OfflineUntilUtc > claims.AuthorizationUntilUtc)
                throw new DomainValidationException("BETA_INVALID_COMMERCIAL_PROFILE");
            return;
        }
        // Historical controlled-beta quotas must remain valid.
        if (claims.SchemaVersion != 2 || claims.Channel != Legacy ||
            claims.OfflineUntilUtc <= claims.IssuedAtUtc ||
            claims.OfflineUntilUtc - claims.IssuedAtUtc > TimeSpan.FromHours(72) ||
            claims.OfflineUntilUtc > claims.AuthorizationUntilUtc ||
            claims.MaxCopiesPerOriginalSource is < 1 or > 20 ||
            claims.MaxBatchImpressions is < 1 or > 2_000)
            throw new DomainValidationException("BETA_INVALID_LEASE");
    }

    public static void EnsureBatch(BatchSnapshot batch, BetaLeaseClaims claims)
    {
        // Quota-free profiles skip the lease caps, while legacy leases pass their own copy and
        // impression limits.
        if (IsTrial(claims) || IsCommercial(claims))
            BetaBatchLimits.EnsureWithoutLicenseQuotas(batch);
        else
            BetaBatchLimits.Ensure(batch, claims.MaxCopiesPerOriginalSource, claims.MaxBatchImpressions);
    }
}
