/*
 * Gates each print batch on a protected licence state read for the current device. The state's key
 * id must be approved, and its lease must authenticate against that key and the device. Its
 * revision and clock must not move backwards. A single semaphore serialises the checks, so the
 * cached trusted clock and the last written revision, recovery epoch and signed time stay
 * consistent. Each clock read is written back with the revision raised by one before the lease is
 * verified against the effective time. ProtectedLicenseRecoveryPolicy separately rejects a
 * candidate state that would undo any one-way field of the current state.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Application;

public sealed class ProtectedBetaSubmissionPolicy : IPrintSubmissionPolicy
{
    private readonly IDeviceIdentityStore _identity;
    private readonly Func<string,IProtectedLicenseStore> _stores;
    private readonly IReadOnlyDictionary<string,string> _keys;
    private readonly TimeProvider _time;
    /// <summary>
    /// Lets only one check run at a time; the mutable fields below are read and written only while
    /// it is held.
    /// </summary>
    private readonly SemaphoreSlim _gate=new(1,1);
    private TrustedClock? _clock;
    private SignedBetaLease? _clockLease;
    /// <summary>
    /// These three fields remember the last state this instance wrote. _lastRevision stays 0 until
    /// the first save, and while it is 0 the recovery path below is disabled.
    /// </summary>
    private long _lastRevision;
    private Guid _recoveryEpoch;
    private DateTimeOffset _lastSignedTime;
    public ProtectedBetaSubmissionPolicy(IDeviceIdentityStore identity,Func<string,
        IProtectedLicenseStore> stores,IReadOnlyDictionary<string,string> approvedPublicKeys,
        TimeProvider? timeProvider=null){_identity=identity;_stores=stores;
        // The approved keys are copied into an ordinal dictionary, so later changes to the
        // caller's map have no effect and key id lookups are case-sensitive.
        _keys=new Dictionary<string,string>(approvedPublicKeys,StringComparer.Ordinal);_time=timeProvider??TimeProvider.System;}
    /// <summary>
    /// Any I/O, cryptographic, JSON or invalid-operation failure during the check is reported as
    /// one localized DomainValidationException, and the gate is always released.
    /// </summary>
    public async Task EnsureAllowedAsync(BatchSnapshot batch,CancellationToken cancellationToken=default)
    {    await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try{using var identity=await _identity.LoadAsync(cancellationToken).ConfigureAwait(false);
        var store=_stores(identity.DeviceKeyHash);
        var state=await store.ReadAsync(cancellationToken).ConfigureAwait(false);
        if(state.DeviceKeyHash!=identity.DeviceKeyHash)throw new DomainValidationException("BETA_STATE_ROLLBACK_OR_DEVICE_MISMATCH");
        if(!_keys.TryGetValue(state.KeyId,out var key))throw new DomainValidationException("BETA_UNAPPROVED_KEY_ID");
        var leaseDecision=BetaLeaseVerifier.Authenticate(state.Lease,key,identity.DeviceKeyHash);
        if(!leaseDecision.Allowed)throw new DomainValidationException(leaseDecision.Code);
        // The key id and issue time signed into the lease must equal the key id and clock time
        // stored beside it, so the stored clock cannot claim a different signed server time.
        if(leaseDecision.Claims!.KeyId!=state.KeyId||leaseDecision.Claims.IssuedAtUtc!=state.Clock.SignedServerUtc)
            throw new DomainValidationException("BETA_SIGNED_TIME_OR_KEY_MISMATCH");
        if(ExternalTrialPolicy.IsTrial(leaseDecision.Claims)&&!identity.IsMachineBound)throw new DomainValidationException("BETA_MACHINE_BINDING_REQUIRED");
        // A changed recovery epoch after at least one save counts as a recovery. The revision may
        // then drop, but only if the lease was issued strictly after the last signed time. For
        // example, last 10:00 and new 10:00 is rejected.
        var recoveryAccepted=state.RecoveryEpoch!=_recoveryEpoch&&_lastRevision>0;
        if(state.Revision<_lastRevision&&!recoveryAccepted||recoveryAccepted&&leaseDecision.Claims.IssuedAtUtc<=_lastSignedTime)
            throw new DomainValidationException("BETA_STATE_ROLLBACK_OR_DEVICE_MISMATCH");
        if(!ExternalTrialPolicy.IsDiagnosticConsentOptional(leaseDecision.Claims)&&(!state.DiagnosticConsent||string.IsNullOrWhiteSpace(state.ConsentVersion)))
            throw new DomainValidationException("BETA_DIAGNOSTIC_CONSENT_REQUIRED");
        if(state.ServerDenied)throw new DomainValidationException("BETA_SERVER_REVALIDATION_REQUIRED");
        // A fresh TrustedClock is built when none is cached or the lease has changed; otherwise
        // the persisted clock state is merged into the cached clock.
        if(_clock is null||_clockLease!=state.Lease){_clock=new TrustedClock(state.Clock,_time);_clockLease=state.Lease;}else _clock.MergePersisted(state.Clock);
        TrustedClockReading reading;
        // If the read fails and the clock now requires revalidation, that state is saved before
        // rethrowing, so the flag persists for later checks.
        try{reading=_clock.Read();}catch(DomainValidationException){if(_clock.StateToPersist is { RevalidationRequired:true } failed)await SaveClockAsync(store,state,failed,cancellationToken).ConfigureAwait(false);throw;}
        await SaveClockAsync(store,state,reading.StateToPersist,cancellationToken).ConfigureAwait(false);
        // Full verification runs against the clock's effective time and high-water mark, which the
        // earlier authentication step did not use.
        var decision=BetaLeaseVerifier.Verify(state.Lease,key,identity.DeviceKeyHash,reading.EffectiveUtc,reading.StateToPersist.HighWaterUtc);
        if(!decision.Allowed)throw new DomainValidationException(decision.Code);
        ExternalTrialPolicy.EnsureBatch(batch,decision.Claims!);}
        catch(Exception ex) when(ex is IOException or CryptographicException or JsonException or InvalidOperationException)
        {throw new DomainValidationException(SR.Get("AppSvc.Beta.ProtectedStateUnavailable"));}
        finally{_gate.Release();}
    }
    private async Task SaveClockAsync(IProtectedLicenseStore store,ProtectedLicenseState state,TrustedTimeState clock,CancellationToken ct)
    {
        // checked makes a revision at long.MaxValue throw instead of wrapping. The write passes
        // the revision that was read as the expected revision. The cached fields change only after
        // the write completes.
        var revision=checked(state.Revision+1);await store.WriteAsync(state with{Revision=revision,Clock=clock},state.Revision,ct).ConfigureAwait(false);_lastRevision=revision;_recoveryEpoch=state.RecoveryEpoch;_lastSignedTime=state.Clock.SignedServerUtc;
    }
}

public static class ProtectedLicenseRecoveryPolicy
{
    /// <summary>
    /// Treats as rollback any change in version, device, key, lease, epoch or consent identity. The
    /// same applies to a lower revision, or an equal revision with different content. Consent
    /// switching on, server denial or revalidation being cleared, and a clock high-water mark
    /// moving back also count; a null wall high-water falls back to HighWaterUtc.
    /// </summary>
    public static void EnsureNoRollback(ProtectedLicenseState current,ProtectedLicenseState candidate)
    {
        if(candidate.Version!=current.Version||candidate.DeviceKeyHash!=current.DeviceKeyHash||candidate.KeyId!=current.KeyId||
            candidate.Lease!=current.Lease||candidate.RecoveryEpoch!=current.RecoveryEpoch||
            candidate.ConsentGeneration!=current.ConsentGeneration||candidate.ConsentVersion!=current.ConsentVersion||
            candidate.Revision<current.Revision||(candidate.Revision==current.Revision&&candidate!=current)||
            !current.DiagnosticConsent&&candidate.DiagnosticConsent||current.ServerDenied&&!candidate.ServerDenied||
            candidate.Clock.Version!=current.Clock.Version||candidate.Clock.SignedServerUtc!=current.Clock.SignedServerUtc||
            candidate.Clock.HighWaterUtc<current.Clock.HighWaterUtc||
            (candidate.Clock.WallHighWaterUtc??candidate.Clock.HighWaterUtc)<(current.Clock.WallHighWaterUtc??current.Clock.HighWaterUtc)||
            current.Clock.RevalidationRequired&&!candidate.Clock.RevalidationRequired)
            throw new CryptographicException("OFFLINE_PROTECTED_DATA_STATE_ROLLBACK");
    }
}

public sealed record ProtectedLicenseState(int Version,long Revision,string DeviceKeyHash,string KeyId,
    SignedBetaLease Lease,TrustedTimeState Clock,bool DiagnosticConsent,string? ConsentVersion,Guid RecoveryEpoch=default,bool ServerDenied=false,Guid ConsentGeneration=default);
public sealed record LicenseContentToken(string Sha256,Guid ConsentGeneration=default);
public sealed class OnlineLicenseWriteReceipt
{private int _used;private readonly long _created=System.Diagnostics.Stopwatch.GetTimestamp();
internal OnlineLicenseWriteReceipt(ProtectedLicenseState state,long? revision){State=state;ExpectedRevision=revision;}
public ProtectedLicenseState State{get;} public long? ExpectedRevision{get;}
/// <summary>
/// Succeeds at most once, and only within 15 seconds of construction as measured by Stopwatch; a
/// late call returns false without marking the receipt used.
/// </summary>
public bool TryConsume()=>System.Diagnostics.Stopwatch.GetElapsedTime(_created)<=TimeSpan.FromSeconds(15)
    &&Interlocked.Exchange(ref _used,1)==0;}
public sealed class OnlineRecoveryReceipt
{private int _used;private readonly long _created=System.Diagnostics.Stopwatch.GetTimestamp();
internal OnlineRecoveryReceipt(ProtectedLicenseState state,DateTimeOffset? previousVerifiedIssuedAt)
{State=state;PreviousVerifiedIssuedAt=previousVerifiedIssuedAt;}
public ProtectedLicenseState State{get;} public DateTimeOffset? PreviousVerifiedIssuedAt{get;}
public bool TryConsume()=>System.Diagnostics.Stopwatch.GetElapsedTime(_created)<=TimeSpan.FromSeconds(15)
    &&Interlocked.Exchange(ref _used,1)==0;}

/// <summary>
/// The members with bodies are default implementations that throw NotSupportedException unless a
/// store overrides them.
/// </summary>
public interface IProtectedLicenseStore
{
    Task<ProtectedLicenseState> ReadAsync(CancellationToken cancellationToken=default);
    Task WriteAsync(ProtectedLicenseState state,long? expectedRevision,CancellationToken cancellationToken=default);
    public Task WriteVerifiedOnlineAsync(OnlineLicenseWriteReceipt receipt,LicenseContentToken expected,
        CancellationToken cancellationToken=default) =>throw new NotSupportedException();
    public Task<LicenseContentToken> CaptureContentTokenAsync(CancellationToken cancellationToken=default)
        => throw new NotSupportedException();
    public Task RepairAsync(OnlineRecoveryReceipt receipt,LicenseContentToken expected,
        CancellationToken cancellationToken=default) =>throw new NotSupportedException();
    public Task<bool> MarkServerDeniedAsync(SignedBetaLease observedLease,
        CancellationToken cancellationToken=default) =>throw new NotSupportedException();
    public Task WithdrawDiagnosticConsentAsync(CancellationToken cancellationToken=default)=>throw new NotSupportedException();
}
