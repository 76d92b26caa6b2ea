/*
 * Uploads queued feedback follow-ups in batches of up to five, only while the stored license state
 * shows diagnostic consent, an approved key and a lease that verifies for this device. Each item
 * is checked against that state before and after the send, and it is acknowledged only when its
 * receipt validates. A semaphore lets one flush or withdrawal run at a time. A lock shares the
 * running flush's cancellation source with withdrawal.
 */
using System.Data.Common;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public sealed class UserFeedbackFollowupUploader
{
    private readonly IUserFeedbackFollowupOutbox _outbox; private readonly IDeviceIdentityStore _identities; private readonly Func<string, IProtectedLicenseStore> _stores;
    private readonly IUserFeedbackFollowupTransport _transport; private readonly IReadOnlyDictionary<string, string> _keys; private readonly TimeProvider _time;
    /// <summary>
    /// _withdrawn is never reset, so once withdrawal has run, every later flush returns 0.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1,1); private readonly object _sync = new(); private CancellationTokenSource? _active; private bool _withdrawn;
    public UserFeedbackFollowupUploader(IUserFeedbackFollowupOutbox outbox, IDeviceIdentityStore identities, Func<string,IProtectedLicenseStore> stores, IUserFeedbackFollowupTransport transport, IReadOnlyDictionary<string,string> approvedKeys, TimeProvider? timeProvider=null)
    { _outbox=outbox; _identities=identities; _stores=stores; _transport=transport; _keys=new Dictionary<string,string>(approvedKeys,StringComparer.Ordinal); _time=timeProvider ?? TimeProvider.System; }
    public async Task<int> FlushOnceAsync(CancellationToken ct=default)
    {
        // A zero timeout makes a flush that finds another flush or a withdrawal holding the gate
        // return 0 at once instead of waiting.
        if(!await _gate.WaitAsync(0,ct).ConfigureAwait(false)) return 0; using var cancel=CancellationTokenSource.CreateLinkedTokenSource(ct); int accepted=0;
        UserFeedbackFollowupOutboxItem? current=null;
        try
        {
            lock(_sync) { if(_withdrawn) return 0; _active=cancel; }
            using var identity=await _identities.LoadAsync(cancel.Token).ConfigureAwait(false); var store=_stores(identity.DeviceKeyHash);
            var initial=await store.ReadAsync(cancel.Token).ConfigureAwait(false);
            if(!initial.DiagnosticConsent) {await _outbox.DisableAndClearAsync(cancel.Token).ConfigureAwait(false); return 0;}
            // A denied state, a device hash mismatch or an unapproved key ends the flush without
            // touching the queue.
            if(initial.ServerDenied || initial.DeviceKeyHash!=identity.DeviceKeyHash || !_keys.TryGetValue(initial.KeyId,out var publicKey)) return 0;
            var decision=BetaLeaseVerifier.Authenticate(initial.Lease,publicKey,identity.DeviceKeyHash);
            if(!decision.Allowed || decision.Claims.KeyId!=initial.KeyId) return 0;
            var binding=new UserFeedbackOutboxBinding(identity.DeviceKeyHash,decision.Claims.GrantId,initial.ConsentVersion,initial.ConsentGeneration);
            foreach(var item in await _outbox.PeekAsync(binding,5,cancel.Token).ConfigureAwait(false))
            {
                current=item; if(item.Binding!=binding) throw new DomainValidationException("FOLLOWUP_BINDING_MISMATCH");
                // An item already past expiry is never sent; it is reported failed with the
                // ineligible flag set.
                if(item.ExpiresAtUtc<=_time.GetUtcNow()) {await _outbox.FailedAsync(binding,item.Business.FollowupId,true,cancel.Token).ConfigureAwait(false);current=null;continue;}
                var state=await store.ReadAsync(cancel.Token).ConfigureAwait(false);
                // State is re-read before each send; a denial or any change to device, key, lease
                // or consent stops the flush with the count so far.
                if(!state.DiagnosticConsent) {await _outbox.DisableAndClearAsync(cancel.Token).ConfigureAwait(false);return accepted;} if(!Same(initial,state)) return accepted;
                cancel.Token.ThrowIfCancellationRequested(); var request=item.Business.ForHash(binding);
                var receipt=await _transport.SubmitFeedbackFollowupAsync(identity,request,cancel.Token).ConfigureAwait(false);
                cancel.Token.ThrowIfCancellationRequested();
                // Rechecked after the transport call, so consent or lease changes made while the
                // request was in flight leave the item neither acknowledged nor failed.
                var afterTransport=await store.ReadAsync(cancel.Token).ConfigureAwait(false);
                if(!afterTransport.DiagnosticConsent) {await _outbox.DisableAndClearAsync(cancel.Token).ConfigureAwait(false);return accepted;}
                if(!Same(initial,afterTransport)) return accepted;
                if(item.ExpiresAtUtc<=_time.GetUtcNow()) return accepted;
                UserFeedbackFollowupContract.ValidateReceipt(receipt,request);
                await _outbox.AcknowledgeAsync(binding,receipt,cancel.Token).ConfigureAwait(false); accepted++; current=null;
            }
            return accepted;
        }
        catch(OperationCanceledException) when(cancel.IsCancellationRequested) {return accepted;}
        catch(Exception ex) when(Expected(ex))
        {
            // Only the item in progress is reported. FEEDBACK_HTTP_400, 401, 403, 409 and 413 mark
            // it ineligible; other expected failures clear the flag. One example is a transport's
            // own TaskCanceledException, raised while cancel was not requested. Errors from
            // reporting are swallowed so the count is still returned.
            if(current is not null)
            { var ineligible=ex is DomainValidationException { Message: "FEEDBACK_HTTP_400" or "FEEDBACK_HTTP_401" or "FEEDBACK_HTTP_403" or "FEEDBACK_HTTP_409" or "FEEDBACK_HTTP_413" };
              try{await _outbox.FailedAsync(current.Binding,current.Business.FollowupId,ineligible,cancel.Token).ConfigureAwait(false);}catch(Exception recovery) when(Expected(recovery)){}}
            return accepted;
        }
        finally { lock(_sync) {_active=null;} _gate.Release(); }
    }
    /// <summary>
    /// The flag is set before cancelling so a flush not yet at its lock returns 0. Waiting on the
    /// gate makes the clear run after any running flush ends. ObjectDisposedException is ignored
    /// because the flush may dispose its source after this method read it.
    /// </summary>
    public async Task WithdrawAsync(CancellationToken ct=default)
    { CancellationTokenSource? active; lock(_sync){_withdrawn=true;active=_active;} try{active?.Cancel();}catch(ObjectDisposedException){} await _gate.WaitAsync(ct).ConfigureAwait(false); try{await _outbox.DisableAndClearAsync(ct).ConfigureAwait(false);}finally{_gate.Release();} }
    /// <summary>
    /// Only b's denial is checked, because a denied initial state already ended the flush.
    /// </summary>
    private static bool Same(ProtectedLicenseState a, ProtectedLicenseState b) => !b.ServerDenied && a.DeviceKeyHash==b.DeviceKeyHash && a.KeyId==b.KeyId && a.Lease==b.Lease && a.ConsentVersion==b.ConsentVersion && a.ConsentGeneration==b.ConsentGeneration;
    private static bool Expected(Exception e) => e is IOException or HttpRequestException or CryptographicException or JsonException or DomainValidationException or OperationCanceledException or InvalidOperationException or ArgumentException or DbException;
}
