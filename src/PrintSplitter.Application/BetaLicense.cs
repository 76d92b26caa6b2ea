/*
 * Decides whether a print batch may be submitted during the external beta.
 * SignedBetaSubmissionPolicy reads the lease, public key, device key hash and last trusted time on
 * every call and passes them to BetaLeaseVerifier.Verify. Only an allowed decision hands the batch
 * and its claims on to ExternalTrialPolicy. BetaBatchLimits checks the batch plan itself: page and
 * copy ranges, a running impression total, reprint links and their chains, and copies per original
 * page. Every refusal surfaces as a DomainValidationException.
 */
using System.Text.Json;

namespace PrintSplitter.Application;

public static partial class BetaLeaseVerifier
{
    /// <summary>
    /// The checks run in a fixed order and the first failure wins, so a lease that fails
    /// authentication never reaches the time checks, and an expired lease reports BETA_EXPIRED even
    /// when its offline window has also lapsed.
    /// </summary>
    public static BetaLeaseDecision Verify(SignedBetaLease lease, string pinnedPublicKeyPem, string deviceKeyHash,
        DateTimeOffset utcNow, DateTimeOffset lastTrustedUtc)
    {
        var authenticated = Authenticate(lease, pinnedPublicKeyPem, deviceKeyHash);
        if (!authenticated.Allowed) return authenticated;
        var claims = authenticated.Claims!;
        // Neither the last trusted time nor the issue time may be ahead of the device clock by
        // more than five minutes. With lastTrustedUtc 10:06 and utcNow 10:00 the gap is six
        // minutes, so the call is refused as a rollback; a four-minute lead passes.
        if ((lastTrustedUtc > utcNow && lastTrustedUtc - utcNow > TimeSpan.FromMinutes(5))
            || (claims.IssuedAtUtc > utcNow && claims.IssuedAtUtc - utcNow > TimeSpan.FromMinutes(5)))
            return new(false, "BETA_CLOCK_ROLLBACK", null);
        // Both bounds are exclusive: at exactly AuthorizationUntilUtc or OfflineUntilUtc the lease
        // is already refused.
        if (utcNow >= claims.AuthorizationUntilUtc) return new(false, "BETA_EXPIRED", null);
        if (utcNow >= claims.OfflineUntilUtc) return new(false, "BETA_ONLINE_RENEWAL_REQUIRED", null);
        if (!claims.PhysicalPrintingAllowed) return new(false, "BETA_PHYSICAL_NOT_APPROVED", null);
        return authenticated;
    }
}

/// <summary>Signed External Beta print authorization gate. Any authorization that is not allowed fails closed.</summary>
public sealed class SignedBetaSubmissionPolicy(
    Func<(SignedBetaLease? Lease, string PublicKeyPem, string DeviceKeyHash, DateTimeOffset TrustedUtc)> read,
    TimeProvider? timeProvider = null) : IPrintSubmissionPolicy
{
    public Task EnsureAllowedAsync(BatchSnapshot batch, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The reader is called on every submission, so a renewed lease applies to the next batch
        // without rebuilding the policy.
        var source = read();
        var decision = BetaLeaseVerifier.Verify(source.Lease!, source.PublicKeyPem, source.DeviceKeyHash,
            (timeProvider ?? TimeProvider.System).GetUtcNow(), source.TrustedUtc);
        if (!decision.Allowed) throw new PrintSplitter.Domain.DomainValidationException(
            PrintSplitter.Domain.Localization.SR.Format("AppSvc.Beta.AuthUnavailable", decision.Code));
        ExternalTrialPolicy.EnsureBatch(batch, decision.Claims);
        return Task.CompletedTask;
    }
}

public static class BetaBatchLimits
{
    public const int DefaultCopiesPerOriginalSource = 20;
    public const long DefaultBatchImpressions = 200;
    public const long ApprovedLargeBatchImpressions = 2_000;
    /// <summary>
    /// Caller caps are accepted only within the built-in ceilings of 1 to 20 copies per page and 1
    /// to 2,000 impressions. A cap of 2,500 impressions throws BETA_INVALID_LIMITS before the batch
    /// is examined.
    /// </summary>
    public static void Ensure(BatchSnapshot batch, int maxCopiesPerOriginalSource, long maxImpressions)
    {
        if (maxCopiesPerOriginalSource is < 1 or > DefaultCopiesPerOriginalSource
            || maxImpressions is < 1 or > ApprovedLargeBatchImpressions)
            throw new PrintSplitter.Domain.DomainValidationException("BETA_INVALID_LIMITS");
        EnsureCore(batch, maxCopiesPerOriginalSource, maxImpressions);
    }
    public static void EnsureWithoutLicenseQuotas(BatchSnapshot batch)
        => EnsureCore(batch, null, null);

    private static void EnsureCore(BatchSnapshot batch, int? maxCopiesPerOriginalSource, long? maxImpressions)
    {
        var sources = batch.Sources.ToDictionary(s => s.Id);
        var jobs = batch.ChildJobs.ToDictionary(j => j.Id);
        long total = 0;
        foreach (var job in jobs.Values)
        {
            // Each job must name a known source and cover a nonempty page range inside it. It must
            // start at copy 1 or later with at least one copy, and add at most one blank page
            // after its unit.
            if (!sources.TryGetValue(job.SourceId, out var source) || job.PageStart < 1
                || job.PageEnd < job.PageStart || job.PageEnd > source.PageCount
                || job.CopyStart < 1 || job.CopyCount < 1
                || (job.Unit?.BlankPagesAfter is not (null or >= 0 and <= 1)))
                throw new PrintSplitter.Domain.DomainValidationException("BETA_INVALID_PLAN");
            // The total includes every job, replacements too, and is compared after each addition,
            // so the batch fails at the first job that passes the cap. Checked arithmetic turns an
            // overflow into an OverflowException.
            total = checked(total + job.EstimatedImpressions);
            if (maxImpressions is not null && total > maxImpressions)
                throw new PrintSplitter.Domain.DomainValidationException(
                    PrintSplitter.Domain.Localization.SR.Get("AppSvc.Beta.BatchLimitExceeded"));
        }

        // A reprint must stay within the range of the job it replaces; replacements are not counted again.
        var replacements = new Dictionary<Guid, Guid>();
        foreach (var link in batch.Events.Where(e => e.EventType == "ReplacementLinked"))
        {
            var pair = JsonSerializer.Deserialize<ReplacementLink>(link.Message)
                ?? throw new PrintSplitter.Domain.DomainValidationException(
                    PrintSplitter.Domain.Localization.SR.Get("AppSvc.Beta.ReprintLinkCorrupted"));
            // Both jobs must exist, and a replacement may be linked only once. It must keep the
            // original's source and settings and stay inside its page and copy ranges. The copy
            // ends are compared as long so that a large start plus count cannot wrap around.
            if (!jobs.TryGetValue(pair.OriginalChildJobId, out var orig)
                || !jobs.TryGetValue(pair.ReplacementChildJobId, out var repl)
                || !replacements.TryAdd(repl.Id, orig.Id)
                || orig.SourceId != repl.SourceId || orig.Settings != repl.Settings
                || repl.PageStart < orig.PageStart || repl.PageEnd > orig.PageEnd
                || repl.CopyStart < orig.CopyStart
                || (long)repl.CopyStart + repl.CopyCount > (long)orig.CopyStart + orig.CopyCount)
                throw new PrintSplitter.Domain.DomainValidationException(
                    PrintSplitter.Domain.Localization.SR.Get("AppSvc.Beta.ReprintLinkOutOfScope"));
        }
        // Walks from each replacement back through its originals. Meeting the same job twice means
        // the links form a loop that would otherwise never end.
        foreach (var start in replacements.Keys)
        {
            var seen = new HashSet<Guid>(); var current = start;
            while (replacements.TryGetValue(current, out var next))
            {
                if (!seen.Add(current)) throw new PrintSplitter.Domain.DomainValidationException(
                    PrintSplitter.Domain.Localization.SR.Get("AppSvc.Beta.ReprintLinkCycle"));
                current = next;
            }
        }
        var copiesByPage = new Dictionary<(string DocumentSha256, string? Worksheet, int WorksheetPage), long>();
        foreach (var job in jobs.Values.Where(j => !replacements.ContainsKey(j.Id)))
        {
            var source = sources[job.SourceId];
            var origin = source.Origin;
            // When origin evidence exists, copies are counted against the original document, so
            // files derived from the same original share one quota per page.
            var documentSha = origin?.OriginalSha256 ?? source.Sha256;
            if (string.IsNullOrWhiteSpace(documentSha)) throw new PrintSplitter.Domain.DomainValidationException(
                PrintSplitter.Domain.Localization.SR.Get("AppSvc.Beta.OriginalIdMissing"));
            if (origin is not null && origin.Pages.Count != source.PageCount)
                throw new PrintSplitter.Domain.DomainValidationException(
                    PrintSplitter.Domain.Localization.SR.Get("AppSvc.Beta.OriginalPageMapMissing"));
            for (var offset = 0; offset < job.PageCount; offset++)
            {
                var output = checked(job.PageStart + offset);
                // Indexing by output - 1 stays in range because PageEnd is at most PageCount and
                // the origin map has exactly PageCount entries.
                var page = origin?.Pages[output - 1];
                if (page is not null && (page.OutputPage != output
                    || (page.Worksheet is not null && page.WorksheetPage is not > 0)))
                    throw new PrintSplitter.Domain.DomainValidationException(
                        PrintSplitter.Domain.Localization.SR.Get("AppSvc.Beta.OriginalPageMapInvalid"));
                // The key is the uppercase hash, the worksheet and the worksheet page, falling
                // back to the output page. For example, two jobs of 5 copies over pages 3 to 4
                // bring each page to 10; with a cap of 20, a further 11 copies of page 3 throws.
                var key = (documentSha.ToUpperInvariant(), page?.Worksheet, page?.WorksheetPage ?? output);
                var changed = checked(copiesByPage.GetValueOrDefault(key) + job.CopyCount);
                if (maxCopiesPerOriginalSource is not null && changed > maxCopiesPerOriginalSource.Value)
                    throw new PrintSplitter.Domain.DomainValidationException(
                        PrintSplitter.Domain.Localization.SR.Get("AppSvc.Beta.SourceCopyLimitExceeded"));
                copiesByPage[key] = changed;
            }
        }
    }
}
