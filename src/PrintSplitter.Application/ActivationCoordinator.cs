/*
 * Runs the online licence exchanges for one device and stores what they return. Each exchange
 * loads (or, where asked, creates) the device identity, captures the protected store's content
 * token before going online, redeems or renews through the activation client, checks the returned
 * lease again against the approved keys and the lease rules, and only then writes the new state
 * through a single-use online receipt. Recovery replaces an unreadable or lost state under a new
 * recovery epoch. A renewal the server refuses with 403 marks the stored lease as denied.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public sealed class ActivationCoordinator(
    IDeviceIdentityStore identities,
    Func<string, IProtectedLicenseStore> stores,
    IActivationClient client,
    IReadOnlyDictionary<string, string> approvedPublicKeys,
    TimeProvider? timeProvider = null)
{
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;

    public Task ActivateAsync(string invitationCode, bool diagnosticConsent, string consentVersion, string clientVersion,
        bool createIfMissing, CancellationToken ct = default)
        => RedeemAsync(invitationCode, diagnosticConsent, consentVersion, clientVersion, createIfMissing, recovery: false, ct);

    public Task RecoverOnlineAsync(string invitationCode, bool diagnosticConsent, string consentVersion, string clientVersion,
        bool createIfMissing, CancellationToken ct = default)
        => RedeemAsync(invitationCode, diagnosticConsent, consentVersion, clientVersion, createIfMissing, recovery: true, ct);

    /// <summary>Renews the stored grant with the consent already stored.</summary>
    public Task RenewAsync(string clientVersion, CancellationToken ct = default)
        => RenewCoreAsync(null, null, clientVersion, ct);

    /// <summary>Renews the stored grant with a new consent answer and version, and stores both.</summary>
    public Task ReconsentAsync(bool diagnosticConsent, string consentVersion, string clientVersion, bool persistConsent,
        CancellationToken ct = default)
        => RenewCoreAsync(persistConsent ? diagnosticConsent : null, consentVersion, clientVersion, ct);

    private async Task RedeemAsync(string invitationCode, bool diagnosticConsent, string consentVersion, string clientVersion,
        bool createIfMissing, bool recovery, CancellationToken ct)
    {
        using var identity = await LoadIdentityAsync(createIfMissing, ct).ConfigureAwait(false);
        var store = stores(identity.DeviceKeyHash);
        var token = await store.CaptureContentTokenAsync(ct).ConfigureAwait(false);
        ProtectedLicenseState? current;
        try { current = await store.ReadAsync(ct).ConfigureAwait(false); }
        // A first activation finds no state yet.
        catch (FileNotFoundException) { current = null; }
        // Recovery is for a state that can no longer be read; an ordinary activation stops here.
        catch (Exception ex) when (recovery && ex is System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException) { current = null; }
        var exchange = client is ITrialActivationClient trial
            ? await trial.RedeemWithConsentAsync(identity, invitationCode, diagnosticConsent, consentVersion, clientVersion, ct).ConfigureAwait(false)
            : diagnosticConsent
                ? await client.RedeemAsync(identity, invitationCode, consentVersion, clientVersion, ct).ConfigureAwait(false)
                : throw new DomainValidationException("ACTIVATION_CONSENT_REQUIRED");
        var claims = Verify(exchange.Lease, exchange.Claims.KeyId, identity.DeviceKeyHash);
        if (recovery)
        {
            // A repaired state restarts the revision chain under a new epoch but keeps the clock
            // marks of a state that could still be read.
            var repaired = NewState(current, identity.DeviceKeyHash, exchange.Lease, claims, diagnosticConsent, consentVersion, token)
                with { Revision = 1, RecoveryEpoch = Guid.NewGuid() };
            await store.RepairAsync(new OnlineRecoveryReceipt(repaired, current?.Clock.SignedServerUtc), token, ct).ConfigureAwait(false);
            return;
        }
        var state = NewState(current, identity.DeviceKeyHash, exchange.Lease, claims, diagnosticConsent, consentVersion, token);
        await store.WriteVerifiedOnlineAsync(new OnlineLicenseWriteReceipt(state, current?.Revision), token, ct).ConfigureAwait(false);
    }

    private async Task RenewCoreAsync(bool? diagnosticConsent, string? consentVersion, string clientVersion, CancellationToken ct)
    {
        using var identity = await identities.LoadAsync(ct).ConfigureAwait(false);
        var store = stores(identity.DeviceKeyHash);
        var token = await store.CaptureContentTokenAsync(ct).ConfigureAwait(false);
        var current = await store.ReadAsync(ct).ConfigureAwait(false);
        var grant = Verify(current.Lease, current.KeyId, identity.DeviceKeyHash).GrantId;
        var consent = diagnosticConsent ?? current.DiagnosticConsent;
        var version = consentVersion ?? current.ConsentVersion ?? "";
        ActivationExchange exchange;
        try
        {
            exchange = client is ITrialActivationClient trial
                ? await trial.RenewWithConsentAsync(identity, grant, consent, version, clientVersion, ct).ConfigureAwait(false)
                : consent
                    ? await client.RenewAsync(identity, grant, version, clientVersion, ct).ConfigureAwait(false)
                    : throw new DomainValidationException("ACTIVATION_CONSENT_REQUIRED");
        }
        catch (DomainValidationException ex) when (ex.Message == "ACTIVATION_HTTP_403")
        {
            // The server refused this grant: the stored lease may no longer authorize printing.
            await store.MarkServerDeniedAsync(current.Lease, ct).ConfigureAwait(false);
            throw;
        }
        var claims = Verify(exchange.Lease, exchange.Claims.KeyId, identity.DeviceKeyHash);
        if (claims.GrantId != grant) throw new DomainValidationException("ACTIVATION_RESPONSE_MISMATCH");
        var state = NewState(current, identity.DeviceKeyHash, exchange.Lease, claims, consent, version, token);
        await store.WriteVerifiedOnlineAsync(new OnlineLicenseWriteReceipt(state, current.Revision), token, ct).ConfigureAwait(false);
    }

    private async Task<IDeviceIdentity> LoadIdentityAsync(bool createIfMissing, CancellationToken ct)
    {
        try { return await identities.LoadAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (createIfMissing && ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return await identities.CreateAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The lease must be signed by the approved key it names, for this device, and follow its
    /// profile's rules (BetaLeaseVerifier.Authenticate). The client's own check is not relied on.
    /// </summary>
    private BetaLeaseClaims Verify(SignedBetaLease lease, string? keyId, string deviceKeyHash)
    {
        if (keyId is null || !approvedPublicKeys.TryGetValue(keyId, out var key))
            throw new DomainValidationException("ACTIVATION_UNAPPROVED_KEY");
        var decision = BetaLeaseVerifier.Authenticate(lease, key, deviceKeyHash);
        if (!decision.Allowed) throw new DomainValidationException(decision.Code);
        if (decision.Claims!.KeyId != keyId) throw new DomainValidationException("ACTIVATION_UNAPPROVED_KEY");
        return decision.Claims;
    }

    /// <summary>
    /// The next state after current (or the first one): the clock is anchored at the lease's signed
    /// issue time and never moves back from the marks already stored.
    /// </summary>
    private ProtectedLicenseState NewState(ProtectedLicenseState? current, string deviceKeyHash, SignedBetaLease lease,
        BetaLeaseClaims claims, bool diagnosticConsent, string consentVersion, LicenseContentToken token)
    {
        var now = _time.GetUtcNow().ToUniversalTime();
        var highWater = current is null || current.Clock.HighWaterUtc < claims.IssuedAtUtc ? claims.IssuedAtUtc : current.Clock.HighWaterUtc;
        var wall = current?.Clock.WallHighWaterUtc is { } stored && stored > now ? stored : now;
        if (wall < highWater) wall = highWater;
        return new ProtectedLicenseState(1, current is null ? 1 : checked(current.Revision + 1), deviceKeyHash, claims.KeyId, lease,
            new TrustedTimeState(2, claims.IssuedAtUtc, highWater, false, wall), diagnosticConsent, consentVersion,
            current?.RecoveryEpoch ?? default, false, token.ConsentGeneration);
    }
}
