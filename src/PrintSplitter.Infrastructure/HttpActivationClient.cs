/*
 * Sends every license, diagnostic, feedback, update and field-test request to one HTTPS root, and
 * binds each operation with a device-signed challenge. Each signed operation first hashes its
 * request. It then asks the challenge route for a challenge tied to that hash, the device key and
 * a purpose, signs the canonical challenge, and attaches that proof to the request before posting
 * it. JSON exchanges go through Send and prepared byte bodies through SendFeedback, each with a
 * 15-second deadline and a response size cap, while downloads use their own two-minute path. One
 * HttpClient, owned by the instance, serves every call and is released by Dispose.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Infrastructure;

public sealed partial class HttpActivationClient :
    IActivationClient, ITrialActivationClient, IDiagnosticTransport, IUserFeedbackTransport, IUserFeedbackStatusTransport,
    IUserFeedbackFollowupTransport, IControlledUpdateCatalogTransport, IControlledUpdateDownloadTransport, IDisposable,
    IFieldTestPlanSource, IFieldTestResultTransport
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property reads. MaxDepth 16 makes
    /// JSON nested deeper than that fail with a JsonException.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 16 };
    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    /// <summary>
    /// Approved lease signing keys, looked up by key id. An empty map makes every challenge request
    /// fail before anything is sent.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _keys;

    public HttpActivationClient(
        Uri endpoint,
        IReadOnlyDictionary<string, string> approvedKeys,
        HttpMessageHandler? handler = null)
    {
        // Only a bare HTTPS origin whose path is exactly "/" is accepted, with no user info, query
        // or fragment. This makes every new Uri(_endpoint, route) below resolve to that origin
        // followed by v1/... and nothing else.
        if (!endpoint.IsAbsoluteUri || endpoint.Scheme != Uri.UriSchemeHttps ||
            endpoint.UserInfo.Length != 0 || endpoint.Query.Length != 0 ||
            endpoint.Fragment.Length != 0 || endpoint.AbsolutePath != "/")
        {
            throw new ArgumentException(SR.Get("Infra.Activation.HttpsEndpointRequired"), nameof(endpoint));
        }
        _endpoint = endpoint;
        // The keys are copied with ordinal comparison, so key ids must match exactly and later
        // changes to the caller's dictionary do not reach this client.
        _keys = new Dictionary<string, string>(approvedKeys, StringComparer.Ordinal);
        // The default handler follows no redirects and sends no cookies or default credentials. A
        // handler supplied by the caller is used as given.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false };
        // The client-wide timeout is disabled because each call sets its own deadline through a
        // linked cancellation source: 15 seconds for exchanges and two minutes for downloads.
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public async Task<ActivationClientPolicy> GetPolicyAsync(CancellationToken ct = default)
    {
        var policy = await Send<ActivationClientPolicy>(HttpMethod.Get, "v1/client-policy", null, ct);
        // The policy is rejected unless the protocol is 1 and both versions parse. The consent
        // version must also be non-null, at most 80 characters, and non-blank while enrollment is
        // open. Follow-up may be offered only together with feedback and open enrollment.
        if (policy.ProtocolVersion != 1 || !Version.TryParse(policy.ClientVersion, out _) ||
            !Version.TryParse(policy.MinimumClientVersion, out _) || policy.ConsentVersion is null ||
            policy.ConsentVersion.Length > 80 || policy.EnrollmentOpen && string.IsNullOrWhiteSpace(policy.ConsentVersion) ||
            policy.FollowupAvailable && (!policy.FeedbackAvailable || !policy.EnrollmentOpen))
            throw new DomainValidationException("ACTIVATION_INVALID_POLICY");
        return policy;
    }

    public async Task<DiagnosticBatchReceipt> UploadAsync(
        IDeviceIdentity identity, Guid grantId, string consentVersion,
        IReadOnlyList<DiagnosticEvent> events, CancellationToken ct = default)
    {
        // Snapshot before hashing, so caller mutation can neither change the signed hash nor the transmitted bytes.
        var prepared = DiagnosticBatchBinding.Snapshot(new DiagnosticBatchRequest(
            new ActivationProofRequest(Guid.Empty, "", ""), grantId, consentVersion, events));
        // The challenge binds the hash of the snapshot, so the bytes serialized below must come
        // from that same snapshot.
        var challenge = await Challenge(identity, ActivationPurpose.Diagnostics,
            DiagnosticBatchBinding.Hash(prepared), ct);
        // Cancellation is checked again after the challenge round trip, so a cancel during that
        // call stops the work before anything is signed.
        ct.ThrowIfCancellationRequested();
        // Only the proof changes here; the hashed batch content stays exactly as it was
        // snapshotted.
        var batch = prepared with { Proof = Proof(identity, challenge) };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(batch, Json);
        // Diagnostic responses are capped at 1024 bytes, and errors carry the DIAGNOSTIC prefix,
        // for example DIAGNOSTIC_HTTP_403.
        return DiagnosticAcknowledgmentContract.Parse(await SendFeedback(
            "v1/diagnostics/batches", bytes, DiagnosticAcknowledgmentContract.MaximumBytes, ct, "DIAGNOSTIC"));
    }

    /// <summary>
    /// Shorthand that always sends diagnostic consent as true.
    /// </summary>
    public async Task<ActivationExchange> RedeemAsync(
        IDeviceIdentity identity, string invitationCode, string consentVersion,
        string clientVersion, CancellationToken ct = default) =>
        await RedeemWithConsentAsync(identity, invitationCode, true, consentVersion, clientVersion, ct);

    public async Task<ActivationExchange> RedeemWithConsentAsync(
        IDeviceIdentity identity, string invitationCode, bool diagnosticConsent,
        string consentVersion, string clientVersion, CancellationToken ct = default)
    {
        // Inputs are checked before any network call, so a bad consent or version string never
        // costs a challenge.
        ValidateInput(consentVersion, clientVersion);
        var request = new RedeemActivationRequest(
            new ActivationProofRequest(Guid.Empty, "", ""), invitationCode, diagnosticConsent, consentVersion, clientVersion);
        // The hash is taken from the request as built here. Only the proof is replaced afterwards,
        // so the signed challenge stays tied to these field values.
        var challenge = await Challenge(identity, ActivationPurpose.Redeem,
            ActivationRequestBinding.RedeemHash(request), ct);
        request = request with { Proof = Proof(identity, challenge) };
        var lease = await Post<SignedBetaLease>("v1/activation/redeem", request, ct);
        // A redeem expects no particular grant, so Authenticate skips the grant check but still
        // checks the key, the signature and the issue time.
        return Authenticate(lease, identity, challenge, null);
    }

    public async Task<UserFeedbackReceipt> SubmitFeedbackAsync(
        IDeviceIdentity identity, Guid grantId, string consentVersion,
        UserFeedbackSubmission submission, CancellationToken ct = default)
    {
        // Snapshotting first keeps the hashed submission and the serialized submission identical
        // even if the caller later changes its object.
        submission = UserFeedbackContract.Snapshot(submission);
        var purpose = UserFeedbackTransportContract.RequestHash(grantId, consentVersion, submission);
        var challenge = await Challenge(identity, ActivationPurpose.UserFeedback, purpose, ct);
        ct.ThrowIfCancellationRequested();
        var request = new UserFeedbackRequest(Proof(identity, challenge), grantId, consentVersion, submission);
        // The response is capped at 1024 bytes and errors use the default FEEDBACK prefix.
        // ParseReceipt receives the sent request as well as the bytes.
        var response = await SendFeedback("v1/feedback/submissions",
            UserFeedbackTransportContract.SerializeRequest(request), UserFeedbackTransportContract.MaximumReceiptBytes, ct);
        return UserFeedbackTransportContract.ParseReceipt(response, request);
    }

    public async Task<UserFeedbackLookupResponse> LookupFeedbackAsync(
        IDeviceIdentity identity, Guid grantId, string consentVersion, Guid submissionId,
        CancellationToken ct = default)
    {
        // Lookup, status and follow-up history all use this same hash of grant, consent version
        // and submission id. Only the purpose passed to Challenge keeps their challenges apart.
        var purpose = UserFeedbackLookupContract.RequestHash(grantId, consentVersion, submissionId);
        var challenge = await Challenge(identity, ActivationPurpose.UserFeedbackLookup, purpose, ct);
        ct.ThrowIfCancellationRequested();
        var request = new UserFeedbackLookupRequest(Proof(identity, challenge), grantId, consentVersion, submissionId);
        // Lookup and status answers may be up to 2048 bytes.
        var response = await SendFeedback("v1/feedback/lookup",
            UserFeedbackLookupContract.SerializeRequest(request), UserFeedbackLookupContract.MaximumResponseBytes, ct);
        return UserFeedbackLookupContract.ParseResponse(response, request);
    }

    public async Task<UserFeedbackStatusResponse> GetFeedbackStatusAsync(
        IDeviceIdentity identity, Guid grantId, string consentVersion, Guid submissionId,
        CancellationToken ct = default)
    {
        // Same hash as lookup; only the purpose and the route differ, and the answer is parsed as
        // a status.
        var purpose = UserFeedbackLookupContract.RequestHash(grantId, consentVersion, submissionId);
        var challenge = await Challenge(identity, ActivationPurpose.UserFeedbackStatus, purpose, ct);
        ct.ThrowIfCancellationRequested();
        var request = new UserFeedbackLookupRequest(Proof(identity, challenge), grantId, consentVersion, submissionId);
        var response = await SendFeedback("v1/feedback/status",
            UserFeedbackLookupContract.SerializeRequest(request), UserFeedbackStatusContract.MaximumResponseBytes, ct);
        return UserFeedbackStatusContract.Parse(response, request);
    }

    public async Task<UserFeedbackFollowupReceipt> SubmitFeedbackFollowupAsync(
        IDeviceIdentity identity,
        UserFeedbackFollowupRequest request,
        CancellationToken ct = default)
    {
        // The whole request built by the caller is hashed, and only its Proof is replaced
        // afterwards.
        var binding = UserFeedbackFollowupContract.RequestHash(request);
        var challenge = await Challenge(identity, ActivationPurpose.UserFeedbackFollowup, binding, ct);
        ct.ThrowIfCancellationRequested();
        request = request with { Proof = Proof(identity, challenge) };
        var response = await SendFeedback("v1/feedback/followup",
            UserFeedbackFollowupContract.SerializeRequest(request),
            UserFeedbackFollowupContract.MaximumReceiptBytes, ct);
        return UserFeedbackFollowupContract.ParseReceipt(response, request);
    }

    public async Task<UserFeedbackFollowupHistory> GetFeedbackFollowupHistoryAsync(
        IDeviceIdentity identity, Guid grantId, string consentVersion, Guid submissionId,
        CancellationToken ct = default)
    {
        var binding = UserFeedbackLookupContract.RequestHash(grantId, consentVersion, submissionId);
        var challenge = await Challenge(identity, ActivationPurpose.UserFeedbackFollowupHistory, binding, ct);
        ct.ThrowIfCancellationRequested();
        // History answers have the largest feedback cap, 16384 bytes.
        var request = new UserFeedbackLookupRequest(Proof(identity, challenge), grantId, consentVersion, submissionId);
        var response = await SendFeedback("v1/feedback/followup-history",
            UserFeedbackLookupContract.SerializeRequest(request),
            UserFeedbackFollowupHistoryContract.MaximumResponseBytes, ct);
        return UserFeedbackFollowupHistoryContract.Parse(response, request);
    }

    public async Task<UpdateCatalogResponse> QueryUpdateCatalogAsync(
        IDeviceIdentity identity, Guid grantId, string installedVersion,
        CancellationToken ct = default)
    {
        // A fresh query id is made per call. Parse receives this query and the current UTC time,
        // so the catalog answer is checked against both.
        var query = new UpdateCatalogQuery(Guid.NewGuid(), grantId, installedVersion);
        var challenge = await Challenge(identity, ActivationPurpose.UpdateCatalog,
            ControlledUpdateCatalogContract.QueryHash(query), ct);
        ct.ThrowIfCancellationRequested();
        var request = new UpdateCatalogRequest(query, Proof(identity, challenge));
        var bytes = ControlledUpdateCatalogContract.SerializeRequest(request);
        return ControlledUpdateCatalogContract.Parse(
            await SendFeedback("v1/updates/catalog", bytes, ControlledUpdateCatalogContract.MaximumResponseBytes, ct,
                "UPDATE_CATALOG"),
            query, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Posts prepared JSON bytes and returns the raw response, leaving parsing to the contract
    /// classes. It throws errorPrefix_HTTP_code on a non-success status, and
    /// errorPrefix_RESPONSE_TOO_LARGE when the declared or the actual length exceeds
    /// maximumResponseBytes.
    /// </summary>
    private async Task<byte[]> SendFeedback(
        string route, byte[] body, int maximumResponseBytes, CancellationToken ct,
        string errorPrefix = "FEEDBACK")
    {
        // The linked source lets either the caller's token or a 15-second deadline cancel both the
        // send and the whole body read.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_endpoint, route))
        {
            Content = new ByteArrayContent(body)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new DomainValidationException($"{errorPrefix}_HTTP_{(int)response.StatusCode}");
        // When Content-Length is missing this comparison is false, so the read loop below is the
        // check that always applies.
        if (response.Content.Headers.ContentLength > maximumResponseBytes)
            throw new DomainValidationException(errorPrefix + "_RESPONSE_TOO_LARGE");
        await using var input = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
        // The declared length is not trusted: read at most one byte past the limit to detect an oversized body.
        var buffer = new byte[maximumResponseBytes + 1];
        var length = 0;
        // The loop ends at end of stream or once the buffer is full. With a 1024 cap, a body of
        // 1025 or more bytes fills all 1025 slots and is rejected, while a body of exactly 1024
        // bytes is returned.
        while (length < buffer.Length)
        {
            var read = await input.ReadAsync(buffer.AsMemory(length), deadline.Token).ConfigureAwait(false);
            if (read == 0) break;
            length += read;
        }
        if (length > maximumResponseBytes) throw new DomainValidationException(errorPrefix + "_RESPONSE_TOO_LARGE");
        // Copies only the received bytes, so the caller gets an array of the exact response
        // length.
        return buffer.AsSpan(0, length).ToArray();
    }

    /// <summary>
    /// Renewal shorthand that always sends diagnostic consent as true.
    /// </summary>
    public async Task<ActivationExchange> RenewAsync(
        IDeviceIdentity identity, Guid grantId, string consentVersion, string clientVersion,
        CancellationToken ct = default) =>
        await RenewWithConsentAsync(identity, grantId, true, consentVersion, clientVersion, ct);

    public async Task<ActivationExchange> RenewWithConsentAsync(
        IDeviceIdentity identity, Guid grantId, bool diagnosticConsent, string consentVersion,
        string clientVersion, CancellationToken ct = default)
    {
        ValidateInput(consentVersion, clientVersion);
        var request = new RenewLicenseRequest(
            new ActivationProofRequest(Guid.Empty, "", ""), grantId, diagnosticConsent, consentVersion, clientVersion);
        var challenge = await Challenge(identity, ActivationPurpose.Renew,
            ActivationRequestBinding.RenewHash(request), ct);
        request = request with { Proof = Proof(identity, challenge) };
        var lease = await Post<SignedBetaLease>("v1/license/renew", request, ct);
        // Passing grantId makes Authenticate reject a lease whose claims name a different grant.
        return Authenticate(lease, identity, challenge, grantId);
    }

    /// <summary>
    /// Gets a server challenge for the given purpose and hash, and returns it only when it is well
    /// formed and echoes this device, purpose and hash.
    /// </summary>
    private async Task<ActivationChallenge> Challenge(
        IDeviceIdentity identity, ActivationPurpose purpose, string hash, CancellationToken ct)
    {
        // With no approved keys no lease could ever pass Authenticate, so the exchange stops
        // before contacting the server.
        if (_keys.Count == 0) throw new DomainValidationException("ACTIVATION_TRUST_NOT_CONFIGURED");
        // The public key is sent as Base64. The DeviceKeyHash returned in the challenge is
        // compared with the identity below.
        var publicKey = Convert.ToBase64String(identity.ExportPublicKey());
        var challenge = await Post<ActivationChallenge>("v1/activation/challenge",
            new ActivationChallengeRequest(purpose, publicKey, hash), ct);
        // Canonicalization runs here only to reject a malformed challenge early. Its output is
        // discarded and recomputed by Proof.
        try { DeviceProofProtocol.CanonicalChallenge(challenge); }
        catch (FormatException) { throw new DomainValidationException("ACTIVATION_INVALID_CHALLENGE"); }
        // A server-selected challenge remains untrusted until it is bound to this exact device key,
        // operation and request hash.
        if (challenge.DeviceKeyHash != identity.DeviceKeyHash || challenge.Purpose != purpose ||
            challenge.RequestHash != hash)
            throw new DomainValidationException("ACTIVATION_CHALLENGE_MISMATCH");
        return challenge;
    }

    /// <summary>
    /// The device signs the canonical challenge bytes, not the request itself; the request is tied
    /// in through the hash carried inside the challenge.
    /// </summary>
    private static ActivationProofRequest Proof(IDeviceIdentity identity, ActivationChallenge challenge)
    {
        var canonical = DeviceProofProtocol.CanonicalChallenge(challenge);
        return new ActivationProofRequest(challenge.Id,
            Convert.ToBase64String(identity.ExportPublicKey()),
            Convert.ToBase64String(identity.SignProof(canonical)));
    }

    /// <summary>
    /// Checks a signed lease in order: the payload size and Base64, an approved key id, then
    /// BetaLeaseVerifier with that key and the device key hash, and finally the issue time and the
    /// grant.
    /// </summary>
    private ActivationExchange Authenticate(
        SignedBetaLease signed,
        IDeviceIdentity identity,
        ActivationChallenge challenge,
        Guid? expectedGrant)
    {
        try
        {
            // The 12,000-character cap limits the Base64 text before decoding, which is about
            // 9,000 bytes of payload.
            if (signed.PayloadBase64 is null || signed.PayloadBase64.Length > 12_000) throw new DomainValidationException("ACTIVATION_INVALID_LEASE");
            var payload = Convert.FromBase64String(signed.PayloadBase64);
            // The unverified payload is read only to find the KeyId. Nothing else from it is used
            // before BetaLeaseVerifier checks it with the matching key.
            var preflight = JsonSerializer.Deserialize<BetaLeaseClaims>(payload);
            if (preflight?.KeyId is null || !_keys.TryGetValue(preflight.KeyId, out var publicKey))
                throw new DomainValidationException("ACTIVATION_UNAPPROVED_KEY");
            var decision = BetaLeaseVerifier.Authenticate(signed, publicKey, identity.DeviceKeyHash);
            if (!decision.Allowed) throw new DomainValidationException(decision.Code);
            var claims = decision.Claims!;
            // Claims must be issued within this server-issued challenge and, for renewal, belong to the requested grant.
            var grantMatches = expectedGrant is null || claims.GrantId == expectedGrant.Value;
            // For example, with a challenge issued at 10:00:00 and expiring at 10:05:00, a lease
            // issued at 09:59:59 or at 10:05:01 is refused.
            if (claims.IssuedAtUtc < challenge.IssuedAtUtc || claims.IssuedAtUtc > challenge.ExpiresAtUtc ||
                !grantMatches) throw new DomainValidationException("ACTIVATION_RESPONSE_MISMATCH");
            return new ActivationExchange(signed, claims);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            // Base64 and JSON faults from decoding or the preflight read all surface as one
            // invalid-lease code.
            throw new DomainValidationException("ACTIVATION_INVALID_LEASE");
        }
    }

    private async Task<T> Post<T>(string route, object body, CancellationToken ct) =>
        await Send<T>(HttpMethod.Post, route, body, ct);

    /// <summary>
    /// JSON exchange used for the policy, challenges and leases. It serializes the body with the
    /// shared options and caps the response at 16384 bytes. Any HTTP, size, null or parse failure
    /// becomes an ACTIVATION_ code.
    /// </summary>
    private async Task<T> Send<T>(HttpMethod method, string route, object? body, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        var url = new Uri(_endpoint, route);
        using var request = new HttpRequestMessage(method, url);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new DomainValidationException($"ACTIVATION_HTTP_{(int)response.StatusCode}");
        if (response.Content.Headers.ContentLength > 16_384) throw new DomainValidationException("ACTIVATION_RESPONSE_TOO_LARGE");
        await using var input = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        int read;
        // Each read asks for at most the room left up to 16,385 bytes. After 16,384 bytes only one
        // more byte is requested, and receiving it throws.
        while ((read = await input.ReadAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, 16_385 - buffer.Length)), deadline.Token)
            .ConfigureAwait(false)) > 0)
        {
            buffer.Write(chunk, 0, read);
            if (buffer.Length > 16_384) throw new DomainValidationException("ACTIVATION_RESPONSE_TOO_LARGE");
        }
        try
        {
            // A JSON null body deserializes to null and is reported as an empty response.
            return JsonSerializer.Deserialize<T>(buffer.ToArray(), Json) ??
                   throw new DomainValidationException("ACTIVATION_EMPTY_RESPONSE");
        }
        catch (JsonException) { throw new DomainValidationException("ACTIVATION_INVALID_RESPONSE"); }
    }

    /// <summary>
    /// Consent must be non-blank and at most 80 characters. The version must be at most 40
    /// characters and parse with Version.TryParse: 2.1.0 passes, 2.1-beta fails.
    /// </summary>
    private static void ValidateInput(string consent, string version)
    {
        if (string.IsNullOrWhiteSpace(consent) || consent.Length > 80 || version is null ||
            version.Length > 40 || !Version.TryParse(version, out _))
            throw new DomainValidationException("ACTIVATION_INVALID_INPUT");
    }

    /// <summary>
    /// Disposing the HttpClient also disposes its handler, including one passed to the constructor.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Downloads the artifact described by the offer and returns a read-only in-memory stream, but
    /// only after its length and SHA-256 have been verified.
    /// </summary>
    public async Task<Stream> DownloadUpdateAsync(
        IDeviceIdentity identity, Guid grantId, string installedVersion,
        ControlledUpdateOffer offer, CancellationToken ct = default)
    {
        var query = new UpdateDownloadQuery(Guid.NewGuid(), grantId, installedVersion, offer);
        var purpose = ControlledUpdateDownloadContract.RequestHash(query);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One two-minute deadline covers the challenge, the transfer and the verification. The
        // inner Send used by Challenge still applies its own 15-second limit to that exchange.
        deadline.CancelAfter(TimeSpan.FromMinutes(2));
        try
        {
            var challenge = await Challenge(identity, ActivationPurpose.UpdateDownload, purpose, deadline.Token);
            deadline.Token.ThrowIfCancellationRequested();
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_endpoint, "v1/updates/download"))
            {
                Content = new ByteArrayContent(ControlledUpdateDownloadContract.Serialize(
                    new UpdateDownloadRequest(query, Proof(identity, challenge))))
            };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var response = await _http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
            // Only 200 counts as success here, unlike SendFeedback, which accepts any 2xx status.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new DomainValidationException($"UPDATE_DOWNLOAD_HTTP_{(int)response.StatusCode}");
            // The headers must declare exactly the offered size, no content encoding and an
            // octet-stream type. A missing Content-Length never equals the offered size, so it is
            // refused.
            if (response.Content.Headers.ContentLength != offer.ArtifactBytes ||
                response.Content.Headers.ContentEncoding.Count != 0 ||
                !string.Equals(response.Content.Headers.ContentType?.MediaType,
                    "application/octet-stream", StringComparison.OrdinalIgnoreCase))
                throw new DomainValidationException("UPDATE_DOWNLOAD_HEADERS_INVALID");
            await using var input = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            // The additional one-byte read requires a true EOF after the exact declared range.
            var bytes = new byte[checked((int)offer.ArtifactBytes)];
            // If the body ends early, ReadExactlyAsync throws EndOfStreamException, an
            // IOException, which the outer catch reports as a transfer failure.
            await input.ReadExactlyAsync(bytes, deadline.Token).ConfigureAwait(false);
            if (await input.ReadAsync(new byte[1], deadline.Token).ConfigureAwait(false) != 0)
                throw new DomainValidationException("UPDATE_DOWNLOAD_LENGTH_INVALID");
            // The verified read-only in-memory snapshot is returned instead of the network stream.
            var snapshot = new MemoryStream(bytes, 0, bytes.Length, publiclyVisible: false, writable: false);
            try
            {
                // The verifier checks the bytes against the offered length and SHA-256. Any
                // failure or cancellation disposes the snapshot before rethrowing.
                await UpdatePackageContentVerifier.VerifyAsync(snapshot, offer.ArtifactBytes,
                    offer.ArtifactSha256, deadline.Token).ConfigureAwait(false);
                deadline.Token.ThrowIfCancellationRequested();
                // The position is reset so the caller reads from the first byte, whatever position
                // the verifier left.
                snapshot.Position = 0;
                return snapshot;
            }
            catch { snapshot.Dispose(); throw; }
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException)
        {
            // Network and stream failures map to one code. Validation errors, overflow and
            // cancellation pass through unchanged.
            throw new DomainValidationException("UPDATE_DOWNLOAD_TRANSFER_FAILED");
        }
    }
}
