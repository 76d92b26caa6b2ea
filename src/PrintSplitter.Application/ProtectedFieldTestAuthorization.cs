/*
 * Decides whether this device may upload field-test results right now, and which grant and consent
 * binding apply. The stored consent is checked against the configured consent version and the
 * device key hash. A signed lease is read from the per-device license store and verified with a
 * key chosen by its key id. A trusted clock then decides whether the current time falls inside the
 * lease's validity windows. All lease and clock state is kept in instance fields shared across
 * calls, and each successful check writes the clock back to the store.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public sealed record FieldTestConsentState(int SchemaVersion, Guid Revision, FieldTestOutboxBinding? Binding = null);

public sealed class ProtectedFieldTestAuthorization : IFieldTestUploadAuthorization
{
    private readonly IFieldTestConsentStore _consents;
    private readonly Func<string, IProtectedLicenseStore> _licenses;
    private readonly IReadOnlyDictionary<string, string> _keys;
    private readonly string _version;
    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private TrustedClock? _clock;
    private SignedBetaLease? _lease;
    private long _revision;
    private Guid _epoch;
    private DateTimeOffset _issued;

    public ProtectedFieldTestAuthorization(IFieldTestConsentStore consents, Func<string, IProtectedLicenseStore> licenses,
        IReadOnlyDictionary<string, string> keys, string consentVersion, TimeProvider? time = null)
    {
        // Checks consentVersion once, at construction, by validating a binding built around it, so
        // a malformed version throws here.
        FieldTestOutboxContract.Validate(new(new('A', 64), Guid.NewGuid(), consentVersion, Guid.NewGuid()));
        _consents = consents; _licenses = licenses;
        // Copies the keys with ordinal comparison, so key ids must match exactly and later changes
        // to the caller's dictionary have no effect.
        _keys = new Dictionary<string, string>(keys, StringComparer.Ordinal);
        _version = consentVersion; _time = time ?? TimeProvider.System;
    }
    public async Task<FieldTestOutboxBinding?> ReadAuthorizedBindingAsync(IDeviceIdentity identity, CancellationToken ct)
    {
        var consent = await _consents.ReadAsync(ct);
        if (consent?.Binding is not { } binding || consent.SchemaVersion != 1 || consent.Revision == Guid.Empty
            || binding.ConsentVersion != _version || binding.DeviceKeyHash != identity.DeviceKeyHash)
            return null;
        FieldTestOutboxContract.Validate(binding);
        // Reads consent again after the grant check and compares the records by value, so a
        // consent changed during the check yields null.
        if (await ReadEligibleGrantAsync(identity, ct) != binding.GrantId || await _consents.ReadAsync(ct) != consent) return null;
        return binding;
    }
    public async Task<Guid?> ReadEligibleGrantAsync(IDeviceIdentity identity, CancellationToken ct = default)
    {
        // Serializes callers, because the clock, lease, revision, epoch and issue-time fields are
        // read and replaced below.
        await _gate.WaitAsync(ct);
        try
        {
            var store = _licenses(identity.DeviceKeyHash);
            var state = await store.ReadAsync(ct);
            if (state.ServerDenied || state.DeviceKeyHash != identity.DeviceKeyHash || !_keys.TryGetValue(state.KeyId, out var key)) return null;
            var auth = BetaLeaseVerifier.Authenticate(state.Lease, key, identity.DeviceKeyHash);
            if (!auth.Allowed || auth.Claims.KeyId != state.KeyId || auth.Claims.IssuedAtUtc != state.Clock.SignedServerUtc) return null;
            bool recovered = _revision > 0 && _epoch != state.RecoveryEpoch;
            // Rejects a stored revision older than the last one saved, unless the recovery epoch
            // changed, in which case the lease must be strictly newer. Example: after saving
            // revision 5, a stored revision 4 with the same epoch returns null.
            if (state.Revision < _revision && !recovered || recovered && auth.Claims.IssuedAtUtc <= _issued) return null;
            // Starts a fresh clock whenever the lease differs, otherwise merges the persisted
            // clock state into the running one.
            if (_clock is null || _lease != state.Lease) { _clock = new(state.Clock, _time); _lease = state.Lease; }
            else _clock.MergePersisted(state.Clock);
            TrustedClockReading reading;
            try { reading = _clock.Read(); }
            catch (DomainValidationException)
            {
                var failed = _clock.StateToPersist;
                // Persists a failed reading only when it demands revalidation, so that requirement
                // survives a restart.
                if (failed?.RevalidationRequired == true) await SaveClock(store, state, failed, ct);
                return null;
            }
            await SaveClock(store, state, reading.StateToPersist, ct);
            var now = reading.EffectiveUtc;
            return now < auth.Claims.IssuedAtUtc || now >= auth.Claims.AuthorizationUntilUtc || now >= auth.Claims.OfflineUntilUtc ? null : auth.Claims.GrantId;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException
            or DomainValidationException or InvalidOperationException or ArgumentException) { return null; }
        finally { _gate.Release(); }
    }
    private async Task SaveClock(IProtectedLicenseStore store, ProtectedLicenseState state, TrustedTimeState clock, CancellationToken ct)
    {
        long next = checked(state.Revision + 1);
        // Writes with the old revision as the expected one, and remembers the new revision, epoch
        // and issue time.
        await store.WriteAsync(state with { Revision = next, Clock = clock }, state.Revision, ct);
        _revision = next; _epoch = state.RecoveryEpoch; _issued = state.Clock.SignedServerUtc;
    }
}
