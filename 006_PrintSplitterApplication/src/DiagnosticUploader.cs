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
            var identity = await identities.GetOrCreateAsync(active.Token);
            var store = stores(identity.DeviceId);
            var state = await store.LoadAsync(active.Token);
            // With no cached license state the decision denies diagnostics, so the flush returns
            // 0.
            var decision = state is null
                ? new BetaLeaseDecision(false, false, "license_cache_missing")
                : LicenseCacheService.EvaluateBetaLeaseAsync(state, transport.PublicKeys, identity.TenantId);
            // An upload needs both a diagnostics grant and a connection token.
            if (!decision.Diagnostics || state?.ConnectionToken is null) return 0;
            var pending = await outbox.PendingAsync(state.SubscriptionId, decision.Diagnostics, active.Token);
            if (pending.Count == 0) return 0;
            // Each request gets two new GUIDs and a third value that joins the subscription id to
            // a dashless new GUID.
            var accepted = await transport.UploadAsync(new DiagnosticUploadRequest(Guid.NewGuid(), Guid.NewGuid(), $"{state.SubscriptionId}:{Guid.NewGuid():N}", state.SubscriptionId, state.ConnectionToken, identity.DeviceId, pending.Select(b => b.Event).ToList()), active.Token);
            // A null result leaves the events queued for a later flush.
            if (accepted is null) return 0;
            // The ids come from the pending snapshot, so events queued during the upload are
            // neither marked nor deleted.
            var ids = new HashSet<Guid>(pending.Select(b => b.Event.EventId));
            // Deletion only follows a confirmed mark against the returned batch id.
            if (!await outbox.MarkDeliveredAsync(accepted.BatchId, ids, active.Token)) return 0;
            await outbox.DeleteConfirmedAsync(ids, active.Token);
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
public sealed record DiagnosticEvent(int SchemaVersion, Guid EventId, string SoftwareVersion, string OsVersion, DiagnosticErrorCode ErrorCode, IReadOnlyList<string> Methods, string? DriverProduct, string? DriverVersion, DiagnosticConnectionKind Connection, ChildJobStatus? PreviousState, ChildJobStatus? CurrentState);
