/*
 * Sends the pending outbox events as one batch when the device's cached license allows
 * diagnostics, then marks and deletes exactly the events it sent. A single-slot semaphore
 * serializes flushes and withdrawal. A lock guards the withdrawn flag and the linked token source
 * of the latest flush, so WithdrawAsync can cancel that flush. After withdrawal, every later flush
 * returns 0 at once.
 */
using PrintSplitter.Domain;
using System.Text.Json.Serialization;

namespace PrintSplitter.Application;
/// <summary>Transports durable diagnostic batches from the outbox.</summary>
public sealed class DiagnosticUploader : IDiagnosticUploader
{
    private IDiagnosticOutbox outbox;
    private IDeviceIdentityStore identities;
    private Func<string, IProtectedLicenseStore> stores;
    private IDiagnosticTransport transport;
    /// <summary>
    /// _pump lets one flush or one withdrawal run at a time. _active holds the token source of the
    /// latest flush. _withdrawn is read and set only under _sync.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _keys; private readonly SemaphoreSlim _pump = new(1, 1); private readonly object _sync = new(); private CancellationTokenSource? _active; private bool _withdrawn;
    /// <summary>Initializes a new <see cref="DiagnosticUploader"/>.</summary>
    public DiagnosticUploader(IDiagnosticOutbox outbox, IDeviceIdentityStore identities, Func<string, IProtectedLicenseStore> stores, IDiagnosticTransport transport, IReadOnlyDictionary<string, string> approvedKeys)
    { this.outbox = outbox; this.identities = identities; this.stores = stores; this.transport = transport; _keys = new Dictionary<string, string>(approvedKeys, StringComparer.Ordinal); }
    /// <summary>Flushes one upload batch to the configured transport.</summary>
    public async Task<int> FlushOnceAsync(CancellationToken ct = default)
    {
        // The flag check and the storing of the linked source happen under one lock. A withdrawal
        // is therefore either seen here, or it finds this flush's source and cancels it. The
        // semaphore wait uses that same token.
        CancellationTokenSource active; lock (_sync) { if (_withdrawn) return 0; active = _active = CancellationTokenSource.CreateLinkedTokenSource(ct); } await _pump.WaitAsync(active.Token);
        try {
            using var identity = await identities.LoadAsync(active.Token);
            var state = await stores(identity.DeviceKeyHash).ReadAsync(active.Token);
            // Without consent and a consent version, after a server denial, or with a state bound to
            // another device or a key id with no approved key, the flush returns 0.
            if (!state.DiagnosticConsent || string.IsNullOrWhiteSpace(state.ConsentVersion) || state.ServerDenied ||
                state.DeviceKeyHash != identity.DeviceKeyHash || !_keys.TryGetValue(state.KeyId, out var key)) return 0;
            // The upload needs a lease that verifies with the approved key for this device.
            var decision = BetaLeaseVerifier.Authenticate(state.Lease, key, identity.DeviceKeyHash);
            if (!decision.Allowed) return 0;
            var pending = await outbox.PeekAsync(5, active.Token);
            if (pending.Count == 0) return 0;
            var events = pending.Select(b => b.Event).ToList();
            var accepted = await transport.UploadAsync(identity, decision.Claims!.GrantId, state.ConsentVersion, events, active.Token);
            // A null result leaves the events queued for a later flush.
            if (accepted is null) return 0;
            // The ids come from the pending snapshot, so events queued during the upload are
            // neither acknowledged nor deleted; the receipt is applied against exactly those ids.
            var ids = events.Select(e => e.EventId).ToList();
            if (outbox is IDiagnosticReceiptOutbox receipts) await receipts.AcknowledgeBatchAsync(ids, accepted, active.Token);
            else foreach (var id in accepted.AcceptedEventIds.Where(ids.Contains)) await outbox.AcknowledgeAsync(id, active.Token);
            return pending.Count;
        } finally {
            // The release is reached only after the wait succeeded, because a cancelled wait
            // throws before the try.
            _pump.Release();
        }
    }
    /// <summary>Withdraws diagnostics, cancels any running upload and clears the outbox.</summary>
    public async Task WithdrawAsync(CancellationToken ct = default)
    {
        // The flag is set first so that new flushes stop, and then the running flush is cancelled,
        // ignoring ObjectDisposedException. Waiting on the semaphore means the clear runs only
        // after any in-flight flush has left.
        CancellationTokenSource? active; lock (_sync) { _withdrawn = true; active = _active; } try { active?.Cancel(); } catch (ObjectDisposedException) { } await _pump.WaitAsync(ct);
        try { await outbox.DisableAndClearAsync(ct); } finally { _pump.Release(); }
    }
}
/// <summary>One allowlisted diagnostic record.</summary>
public sealed record DiagnosticEvent(int SchemaVersion, Guid EventId, string SoftwareVersion, string OsVersion, DiagnosticErrorCode ErrorCode, IReadOnlyList<string> Methods, string? DriverProduct = null, string? DriverVersion = null, DiagnosticConnectionKind Connection = DiagnosticConnectionKind.Unknown, ChildJobStatus? PreviousState = null, ChildJobStatus? CurrentState = null);
