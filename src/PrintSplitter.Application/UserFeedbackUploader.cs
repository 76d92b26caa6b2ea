/*
 * Drains a queued feedback outbox to a server a few items at a time and defines the request hash
 * and size rules for that exchange. FlushOnceAsync loads the device identity, reads the protected
 * licence state and authenticates its lease with an approved key. It then builds a binding of
 * device, grant and consent that every peeked item must match. The licence state is read again
 * before and after each submission: lost consent clears the outbox, and any other change stops the
 * flush. An item is acknowledged only when the receipt echoes the submission and the hash that
 * RequestHash computes, while WithdrawAsync cancels a running flush and waits on the same one-slot
 * semaphore before clearing the outbox.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public static class UserFeedbackTransportContract
{
    public const int MaximumRequestBytes = 8192;
    public const int MaximumReceiptBytes = 1024;

    /// <summary>
    /// Wraps the grant, the consent version and the submission's own hash in a tagged JSON object,
    /// hashes it with SHA-256 and returns 64 uppercase hex characters. The uploader compares this
    /// string ordinally with the receipt's RequestHash, so the case must match exactly.
    /// </summary>
    public static string RequestHash(Guid grantId, string consentVersion,
        UserFeedbackSubmission submission)
    {
        ValidateBinding(grantId, consentVersion);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            operation = "authenticated-feedback-v1",
            grantId,
            consentVersion,
            submissionHash = UserFeedbackContract.RequestHash(submission),
        });
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Checks the proof's shape before returning a copy with a re-snapshotted submission. The
    /// challenge id must be set, the key text must be 1–256 characters and the signature text 1–128
    /// characters. Both must then decode as Base64, giving a non-empty key and a 64-byte signature.
    /// </summary>
    public static UserFeedbackRequest Snapshot(UserFeedbackRequest request)
    {
        // The ?. also covers a null request, which fails with the same transport error.
        if (request?.Proof is null || request.Proof.ChallengeId == Guid.Empty ||
            request.Proof.PublicKeyBase64?.Length is null or 0 or > 256 ||
            request.Proof.SignatureBase64?.Length is null or 0 or > 128)
            throw Invalid();
        ValidateBinding(request.GrantId, request.ConsentVersion);
        try
        {
            if (Convert.FromBase64String(request.Proof.PublicKeyBase64).Length == 0 ||
                Convert.FromBase64String(request.Proof.SignatureBase64).Length != 64)
                throw Invalid();
        }
        catch (FormatException)
        {
            // Malformed Base64 is reported as the contract error rather than as a FormatException.
            throw Invalid();
        }
        return request with { Submission = UserFeedbackContract.Snapshot(request.Submission) };
    }

    public static byte[] SerializeRequest(UserFeedbackRequest request)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(Snapshot(request));
        // The size is measured on the serialised snapshot, so anything over 8192 UTF-8 bytes
        // throws instead of being returned.
        if (bytes.Length > MaximumRequestBytes) throw Invalid();
        return bytes;
    }

    /// <summary>
    /// Shared by hashing and snapshotting: an empty grant, or a consent version that is blank or
    /// longer than 80 characters, is rejected.
    /// </summary>
    private static void ValidateBinding(Guid grantId, string consentVersion)
    {
        if (grantId == Guid.Empty || string.IsNullOrWhiteSpace(consentVersion) ||
            consentVersion.Length > 80) throw Invalid();
    }

    /// <summary>Reads a receipt that must answer exactly this request.</summary>
    public static UserFeedbackReceipt ParseReceipt(byte[] utf8, UserFeedbackRequest request)
    {
        if (utf8.Length > MaximumReceiptBytes) throw Invalid();
        try
        {
            using var document = JsonDocument.Parse(utf8);
            ExactFields(document.RootElement, "SchemaVersion", "SubmissionId", "ReceiptId", "RequestHash", "ReceivedAtUtc");
            var receipt = JsonSerializer.Deserialize<UserFeedbackReceipt>(utf8);
            if (receipt is null || receipt.SchemaVersion != 1 || receipt.SubmissionId != request.Submission.SubmissionId ||
                receipt.ReceiptId == Guid.Empty ||
                receipt.RequestHash != RequestHash(request.GrantId, request.ConsentVersion, request.Submission))
                throw Invalid();
            return receipt;
        }
        catch (JsonException) { throw Invalid(); }
    }

    private static void ExactFields(JsonElement node, params string[] names)
    {
        if (node.ValueKind != JsonValueKind.Object) throw Invalid();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in node.EnumerateObject())
            if (!names.Contains(property.Name, StringComparer.Ordinal) || !seen.Add(property.Name))
                throw Invalid();
        if (seen.Count != names.Length) throw Invalid();
    }

    /// <summary>
    /// Every contract violation raises this one code, so a caller cannot tell which check failed.
    /// </summary>
    private static DomainValidationException Invalid() =>
        new("FEEDBACK_TRANSPORT_INVALID");
}

public sealed class UserFeedbackUploader
{
    private readonly IUserFeedbackOutbox _outbox;
    private readonly IDeviceIdentityStore _identities;
    private readonly Func<string, IProtectedLicenseStore> _stores;
    private readonly IUserFeedbackTransport _transport;
    private readonly IReadOnlyDictionary<string, string> _keys;
    /// <summary>
    /// One slot: it lets only one flush or withdrawal touch the outbox at a time.
    /// </summary>
    private readonly SemaphoreSlim _pump = new(1, 1);
    /// <summary>
    /// Guards _active and _withdrawn, which flush and withdrawal both read and write.
    /// </summary>
    private readonly object _sync = new();
    private CancellationTokenSource? _active;
    private bool _withdrawn;

    public UserFeedbackUploader(IUserFeedbackOutbox outbox, IDeviceIdentityStore identities,
        Func<string, IProtectedLicenseStore> stores, IUserFeedbackTransport transport,
        IReadOnlyDictionary<string, string> approvedKeys)
    {
        _outbox = outbox;
        _identities = identities;
        _stores = stores;
        _transport = transport;
        // The keys are copied with ordinal comparison, so key ids are matched case-sensitively and
        // later changes to the caller's dictionary have no effect.
        _keys = new Dictionary<string, string>(approvedKeys, StringComparer.Ordinal);
    }

    public async Task<int> FlushOnceAsync(CancellationToken ct = default)
    {
        // A zero timeout makes an overlapping call return 0 at once instead of queueing behind the
        // running flush.
        if (!await _pump.WaitAsync(0, ct)) return 0;
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
        UserFeedbackOutboxItem? currentItem = null;
        var acknowledged = 0;
        try
        {
            // The withdrawal flag is checked and _active is published under the same lock. A
            // withdrawal therefore either sees this token to cancel, or this flush sees the flag
            // and exits.
            lock (_sync)
            {
                if (_withdrawn) return 0;
                _active = cancel;
            }
            using var identity = await _identities.LoadAsync(cancel.Token);
            var store = _stores(identity.DeviceKeyHash);
            var initial = await store.ReadAsync(cancel.Token);
            if (!initial.DiagnosticConsent)
            {
                // Missing consent disables and empties the outbox rather than just skipping this
                // round.
                await _outbox.DisableAndClearAsync(cancel.Token);
                return 0;
            }
            // A server denial, a state bound to another device, or a key id with no approved key
            // ends the flush quietly with 0.
            if (initial.ServerDenied || initial.DeviceKeyHash != identity.DeviceKeyHash ||
                !_keys.TryGetValue(initial.KeyId, out var verifierKey))
                return 0;
            var authorization = BetaLeaseVerifier.Authenticate(
                initial.Lease, verifierKey, identity.DeviceKeyHash);
            // The authenticated lease must name the same key id as the stored state.
            if (!authorization.Allowed || authorization.Claims.KeyId != initial.KeyId) return 0;
            var binding = new UserFeedbackOutboxBinding(
                identity.DeviceKeyHash, authorization.Claims.GrantId,
                initial.ConsentVersion, initial.ConsentGeneration);
            // Takes at most five items per flush; a mismatched binding goes through the failure
            // handler below.
            var batch = await _outbox.PeekAsync(binding, 5, cancel.Token);
            foreach (var item in batch)
            {
                currentItem = item;
                if (item.Binding != binding) throw new DomainValidationException("FEEDBACK_BINDING_MISMATCH");
                // Reading right before sending means a consent withdrawal or lease change since
                // the start stops the batch, and only the items acknowledged so far are counted.
                var beforeRequest = await store.ReadAsync(cancel.Token);
                if (!beforeRequest.DiagnosticConsent)
                {
                    await _outbox.DisableAndClearAsync(cancel.Token); return acknowledged;
                }
                if (!SameAuthorization(initial, beforeRequest)) return acknowledged;
                cancel.Token.ThrowIfCancellationRequested();
                var receipt = await _transport.SubmitFeedbackAsync(
                    identity, binding.GrantId, binding.ConsentVersion, item.Submission, cancel.Token);
                // A cancellation that arrives while the request is in flight discards the receipt
                // and leaves the item unacknowledged.
                cancel.Token.ThrowIfCancellationRequested();
                var afterReceipt = await store.ReadAsync(cancel.Token);
                if (!afterReceipt.DiagnosticConsent)
                {
                    await _outbox.DisableAndClearAsync(cancel.Token); return acknowledged;
                }
                if (!SameAuthorization(initial, afterReceipt)) return acknowledged;
                // The receipt must be schema 1 and echo this submission id. It must also carry a
                // receipt id, a UTC timestamp after the Unix epoch and the client's own request
                // hash; otherwise the item is marked failed.
                if (receipt is null || receipt.SchemaVersion != 1 ||
                    receipt.SubmissionId != item.Submission.SubmissionId ||
                    receipt.ReceiptId == Guid.Empty || receipt.ReceivedAtUtc.Offset != TimeSpan.Zero ||
                    receipt.ReceivedAtUtc <= DateTimeOffset.UnixEpoch ||
                    receipt.RequestHash != UserFeedbackTransportContract.RequestHash(
                        binding.GrantId, binding.ConsentVersion, item.Submission))
                    throw new DomainValidationException("FEEDBACK_RECEIPT_MISMATCH");
                await _outbox.AcknowledgeAsync(binding, receipt, cancel.Token);
                acknowledged++;
                // Cleared so that a later error is not recorded against an item already
                // acknowledged.
                currentItem = null;
            }
            return acknowledged;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            return acknowledged;
        }
        catch (Exception error) when (IsExpectedFailure(error))
        {
            // Only the item in progress is marked failed, and an error while marking it is
            // swallowed so the count is still returned.
            if (currentItem is not null)
                try
                {
                    await _outbox.FailedAsync(
                        currentItem.Binding, currentItem.Submission.SubmissionId, cancel.Token);
                }
                catch (Exception cleanupError) when (IsExpectedFailure(cleanupError))
                {
                }
            return acknowledged;
        }
        finally
        {
            // _active is cleared before the using disposes the linked source.
            lock (_sync) _active = null;
            _pump.Release();
        }
    }

    public async Task WithdrawAsync(CancellationToken ct = default)
    {
        CancellationTokenSource? active;
        lock (_sync) { _withdrawn = true; active = _active; }
        // The source may already be disposed by a flush that just ended, so that exception is
        // ignored.
        try { active?.Cancel(); }
        catch (ObjectDisposedException) { }
        // Waiting for the slot means no flush is mid-batch while the outbox is cleared, and
        // _withdrawn makes every later flush return 0.
        await _pump.WaitAsync(ct);
        try { await _outbox.DisableAndClearAsync(ct); }
        finally { _pump.Release(); }
    }

    /// <summary>
    /// Compares everything the binding was built from; a server denial in the newer state also
    /// counts as a change.
    /// </summary>
    private static bool SameAuthorization(ProtectedLicenseState a, ProtectedLicenseState b) =>
        !b.ServerDenied && a.DeviceKeyHash == b.DeviceKeyHash && a.KeyId == b.KeyId &&
        a.Lease == b.Lease && a.ConsentVersion == b.ConsentVersion &&
        a.ConsentGeneration == b.ConsentGeneration;

    /// <summary>
    /// Exceptions outside this list propagate to the caller, after the finally block has released
    /// the slot.
    /// </summary>
    private static bool IsExpectedFailure(Exception error) =>
        error is IOException or HttpRequestException or CryptographicException or
        JsonException or DomainValidationException or System.Data.Common.DbException or
        OperationCanceledException or InvalidOperationException or ArgumentException;
}
