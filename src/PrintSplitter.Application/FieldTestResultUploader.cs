/*
 * Uploads queued field-test results from the local outbox, one at a time, while the device's
 * authorized binding stays unchanged. FlushOnceAsync runs one pass under a semaphore: it loads the
 * identity, reads the authorized binding, peeks a batch and submits each item. It then validates
 * each receipt and acknowledges the item. WithdrawAsync sets a shared flag, cancels any running
 * pass through the shared token source, and waits for the semaphore before disabling and clearing
 * the outbox.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public sealed record FieldTestUploadCycle(int Acknowledged, FieldTestUploadStatus Status);

public sealed class FieldTestResultUploader(IFieldTestOutbox outbox, IDeviceIdentityStore identities,
    IFieldTestUploadAuthorization authorization, IFieldTestResultTransport transport)
{
    private readonly SemaphoreSlim _pump=new(1,1);
    private readonly object _sync=new();
    private CancellationTokenSource? _active;
    private bool _withdrawn;

    public async Task<FieldTestUploadCycle> FlushOnceAsync(CancellationToken ct=default)
    {
        // A zero timeout makes an overlapping call return Busy at once instead of queuing behind
        // the running pass.
        if(!await _pump.WaitAsync(0,ct)) return new FieldTestUploadCycle(0,FieldTestUploadStatus.Busy);
        using var cancel=CancellationTokenSource.CreateLinkedTokenSource(ct);
        FieldTestOutboxItem? current=null;int acknowledged=0;
        try
        {
            // The flag check and the publishing of the token source share one lock with
            // WithdrawAsync. A withdrawal is therefore either seen here, or finds this source and
            // cancels it.
            lock(_sync){ if(_withdrawn)return new FieldTestUploadCycle(0,FieldTestUploadStatus.Withdrawn); _active=cancel; }
            using var identity=await identities.LoadAsync(cancel.Token);
            var authorized=await authorization.ReadAuthorizedBindingAsync(identity,cancel.Token);
            if(authorized is null)return new FieldTestUploadCycle(0,FieldTestUploadStatus.Unauthorized);
            FieldTestOutboxContract.Validate(authorized);
            if(identity.DeviceKeyHash!=authorized.DeviceKeyHash)
                return new FieldTestUploadCycle(0,FieldTestUploadStatus.Unauthorized);
            var items=await outbox.PeekAsync(authorized,5,cancel.Token);
            foreach(var item in items)
            {
                // Authorization is read again before each submission, so a consent or licence
                // change mid-batch stops the pass. Items already acknowledged are still counted in
                // the result.
                if(item.Binding!=authorized||await authorization.ReadAuthorizedBindingAsync(identity,cancel.Token)!=authorized)
                    return new FieldTestUploadCycle(acknowledged,FieldTestUploadStatus.AuthorizationChanged);
                cancel.Token.ThrowIfCancellationRequested();current=item;
                var receipt=await transport.SubmitAsync(identity,authorized,item.Result,cancel.Token);
                cancel.Token.ThrowIfCancellationRequested();
                // This read happens after the submit and before acknowledging. If authorization
                // changed while the request was in flight, the item is not acknowledged.
                if(await authorization.ReadAuthorizedBindingAsync(identity,cancel.Token)!=authorized)
                    return new FieldTestUploadCycle(acknowledged,FieldTestUploadStatus.AuthorizationChanged);
                if(receipt is null)throw new DomainValidationException("FIELD_TEST_RECEIPT_REQUIRED");
                FieldTestOutboxContract.ValidateReceipt(authorized,item.Result,receipt);
                await outbox.AcknowledgeAsync(authorized,receipt,cancel.Token);
                acknowledged++;current=null;
            }
            return new FieldTestUploadCycle(acknowledged,FieldTestUploadStatus.Completed);
        }
        catch(OperationCanceledException) when(cancel.IsCancellationRequested)
        {
            // The catch filter means only cancellation of this pass's own linked token counts as
            // Cancelled, whether it came from the caller or from WithdrawAsync.
            return new FieldTestUploadCycle(acknowledged,FieldTestUploadStatus.Cancelled);
        }
        catch(Exception ex) when(Expected(ex))
        {
            // Only the item being handled when the error occurred is marked failed. Errors while
            // marking it are swallowed so the pass still reports RetryPending.
            if(current is not null) try{await outbox.FailedAsync(current.Binding,current.Result.ResultId,cancel.Token);}catch(Exception cleanup)when(Expected(cleanup)){}
            return new FieldTestUploadCycle(acknowledged,FieldTestUploadStatus.RetryPending);
        }
        finally{lock(_sync)_active=null;_pump.Release();}
    }

    public async Task WithdrawAsync(CancellationToken ct=default)
    {
        // The flag is set first so any pass that starts after this point returns Withdrawn.
        CancellationTokenSource? active;lock(_sync){_withdrawn=true;active=_active;}
        // The source can already be disposed if the pass finished between being read here and
        // being cancelled.
        try{active?.Cancel();}catch(ObjectDisposedException){}
        // Waiting on the semaphore ensures a running pass has ended before the outbox is cleared.
        // It also blocks new passes until the clearing is done.
        await _pump.WaitAsync(ct);
        try{await outbox.DisableAndClearAsync(ct);}finally{_pump.Release();}
    }
    /// <summary>
    /// Only these exception types become RetryPending; any other exception escapes FlushOnceAsync.
    /// </summary>
    private static bool Expected(Exception error)=>error is IOException or HttpRequestException or CryptographicException
        or JsonException or DomainValidationException or System.Data.Common.DbException or InvalidOperationException or ArgumentException;
}
