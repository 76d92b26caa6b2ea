/*
 * Checks every message exchanged with the companion web session and throws a single
 * DomainValidationException code for any malformed or out-of-range value. Raw request bodies go
 * through a size check, strict JSON parsing with an exact property set, and then Snapshot. Server
 * replies are checked against a caller-supplied clock. The feedback and catalog checks first
 * re-check the WebSessionIdentity, so a view is never accepted once its session has expired.
 * Secrets are unpadded base64url encodings of 32 bytes, and hashes are uppercase SHA-256 hex.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

/// <summary>Strict correlation-only contract for the optional forwarded domain; it grants no data authority.</summary>
public static class WebSessionContract
{
    public const int MaximumRequestBytes = 2048;
    /// <summary>
    /// The __Host- prefix makes browsers accept this cookie only if it is set with Secure, with
    /// Path=/ and with no Domain.
    /// </summary>
    public const string CookieName = "__Host-PrintSplitterWeb";
    public static readonly TimeSpan MaximumHandoffLifetime = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan MaximumSessionLifetime = TimeSpan.FromMinutes(15);
    /// <summary>
    /// \A and \z anchor the whole string, so unlike $ a trailing newline cannot slip through; this
    /// accepts three or four dot-separated parts of 1 to 6 digits each.
    /// </summary>
    private static readonly Regex VersionSyntax = new(@"\A[0-9]{1,6}\.[0-9]{1,6}\.[0-9]{1,6}(\.[0-9]{1,6})?\z");

    public static WebSessionStartRequest ParseStart(ReadOnlySpan<byte> utf8Json)
    {
        EnsureRequestSize(utf8Json);
        try
        {
            // The span is copied to an array because JsonDocument.Parse needs memory it can hold;
            // MaxDepth caps the nesting so deeper bodies throw JsonException.
            using var document = JsonDocument.Parse(utf8Json.ToArray(), new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement; RequireProperties(root, "binding", "proof");
            var binding = root.GetProperty("binding"); RequireProperties(binding, "grantId", "consentVersion");
            var proof = root.GetProperty("proof"); RequireProperties(proof, "challengeId", "publicKeyBase64", "signatureBase64");
            // GetString() returns null for a JSON null, and GetGuid throws on a non-string;
            // Snapshot then rejects blank values, and the catch maps the exceptions to the same
            // invalid code.
            return Snapshot(new WebSessionStartRequest(
                new WebSessionStartBinding(binding.GetProperty("grantId").GetGuid(), binding.GetProperty("consentVersion").GetString()!),
                new ActivationProofRequest(proof.GetProperty("challengeId").GetGuid(), proof.GetProperty("publicKeyBase64").GetString()!, proof.GetProperty("signatureBase64").GetString()!)));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { throw Invalid(); }
    }

    public static WebSessionExchangeRequest ParseExchange(ReadOnlySpan<byte> utf8Json)
    {
        EnsureRequestSize(utf8Json);
        try
        {
            using var document = JsonDocument.Parse(utf8Json.ToArray(), new JsonDocumentOptions { MaxDepth = 2 });
            var root = document.RootElement; RequireProperties(root, "handoffCode");
            return Snapshot(new WebSessionExchangeRequest(root.GetProperty("handoffCode").GetString()!));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { throw Invalid(); }
    }

    public static string StartRequestHash(WebSessionStartBinding binding)
    {
        ValidateBinding(binding);
        // The hash is taken over a fixed operation tag plus both binding fields, serialized in a
        // fixed order, so an identical binding always gives the same uppercase hex digest.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { operation = "web-session-start-v1", binding.GrantId, binding.ConsentVersion })));
    }

    public static WebSessionStartRequest Snapshot(WebSessionStartRequest request)
    {
        if (request is null || request.Proof is null) throw Invalid(); ValidateBinding(request.Binding);
        if (request.Proof.ChallengeId == Guid.Empty || string.IsNullOrWhiteSpace(request.Proof.PublicKeyBase64) || string.IsNullOrWhiteSpace(request.Proof.SignatureBase64)) throw Invalid();
        // Returns a new record through with rather than the caller's instance.
        return request with { Binding = request.Binding with { ConsentVersion = request.Binding.ConsentVersion.Trim() } };
    }
    public static WebSessionStartResponse ValidateStart(WebSessionStartResponse? response, DateTimeOffset now)
    {
        // The handoff code must expire in UTC, strictly after now, and at most two minutes ahead;
        // with now 12:00:00, an expiry of 12:02:00 passes and 12:02:01 fails.
        if (response is null || response.SchemaVersion != 1 || !IsSecret(response.HandoffCode) || response.ExpiresAtUtc.Offset != TimeSpan.Zero || response.ExpiresAtUtc <= now || response.ExpiresAtUtc - now > MaximumHandoffLifetime) throw Invalid();
        return response;
    }
    public static WebSessionExchangeRequest Snapshot(WebSessionExchangeRequest request)
    {
        if (request is null || !IsSecret(request.HandoffCode)) throw Invalid();
        return request;
    }
    public static WebSessionExchangeResult ValidateExchange(WebSessionExchangeResult? result, DateTimeOffset now)
    {
        // Same rule as the handoff check, but the session token may live up to fifteen minutes.
        if (result is null || result.SchemaVersion != 1 || !IsSecret(result.SessionToken) || result.ExpiresAtUtc.Offset != TimeSpan.Zero || result.ExpiresAtUtc <= now || result.ExpiresAtUtc - now > MaximumSessionLifetime) throw Invalid();
        return result;
    }
    public static WebSessionIdentity ValidateIdentity(WebSessionIdentity? identity, DateTimeOffset now)
    {
        if (identity is null || identity.GrantId == Guid.Empty || !IsHash(identity.DeviceKeyHash) || string.IsNullOrWhiteSpace(identity.ConsentVersion) || identity.ConsentVersion.Length > 64 || identity.ConsentVersion.Trim() != identity.ConsentVersion || !IsHash(identity.SessionHash) || identity.ExpiresAtUtc.Offset != TimeSpan.Zero || identity.ExpiresAtUtc <= now || identity.ExpiresAtUtc - now > MaximumSessionLifetime) throw Invalid();
        return identity;
    }
    public static WebUpdateCatalogView ValidateCatalog(WebUpdateCatalogView? view, string installedVersion, WebSessionIdentity identity, DateTimeOffset now)
    {
        ValidateIdentity(identity, now);
        // A catalog window may span at most five minutes and must end before the session does;
        // Offer and Notes must be both present or both absent.
        if (view is null || view.SchemaVersion != 1 || view.GeneratedAtUtc.Offset != TimeSpan.Zero || view.ExpiresAtUtc.Offset != TimeSpan.Zero || view.GeneratedAtUtc > now || view.ExpiresAtUtc <= now || view.ExpiresAtUtc <= view.GeneratedAtUtc || view.ExpiresAtUtc - view.GeneratedAtUtc > TimeSpan.FromMinutes(5) || view.ExpiresAtUtc > identity.ExpiresAtUtc || (view.Offer is null) != (view.Notes is null)) throw Invalid();
        ControlledUpdateCatalogContract.QueryHash(new UpdateCatalogQuery(Guid.NewGuid(), identity.GrantId, installedVersion));
        if (view.Offer is null) return view;
        ControlledUpdateCatalogContract.ValidateOffer(view.Offer);
        // The offer must be strictly newer under Version ordering, so 1.2.10 beats 1.2.9 even
        // though it sorts lower as text.
        if (Version.Parse(view.Offer.Version) <= Version.Parse(installedVersion)) throw Invalid();
        // Notes is known to be non-null here because of the pairing check above; the view returned
        // carries the notes that the release-notes check gives back.
        return view with { Notes = ControlledReleaseNotesContract.Validate(view.Notes, view.Offer, view.Notes!.ManifestSha256) };
    }
    public static WebFeedbackStatusView ValidateFeedbackStatus(WebFeedbackStatusView? view, Guid submissionId, WebSessionIdentity identity, DateTimeOffset now)
    {
        // ValidateView throws when view is null, because a null schema version is not 1, so the
        // dereference that follows is reached only with a view present.
        ValidateIdentity(identity, now); ValidateView(view?.SchemaVersion, view?.SubmissionId, submissionId); ValidateReceipt(view!.Receipt, submissionId, now);
        if ((view.Receipt is null) != (view.Processing is null)) throw Invalid();
        if (view.Processing is { } status)
        {
            // Recorded must have revision 0, only AwaitingYourConfirmation carries a candidate fix
            // version, and that version must pass ValidVersion.
            if (!Enum.IsDefined(status.State) || status.IssueRevision < 0 || (status.State == UserFeedbackProcessing.Received && status.IssueRevision != 0) || (status.State == UserFeedbackProcessing.AwaitingYourConfirmation && !ValidVersion(status.CandidateFixVersion)) || (status.State != UserFeedbackProcessing.AwaitingYourConfirmation && status.CandidateFixVersion is not null)) throw Invalid();
        }
        return view;
    }
    public static WebFeedbackFollowupView ValidateFeedbackFollowups(WebFeedbackFollowupView? view, Guid submissionId, WebSessionIdentity identity, DateTimeOffset now)
    {
        ValidateIdentity(identity, now); ValidateView(view?.SchemaVersion, view?.SubmissionId, submissionId); ValidateReceipt(view!.Receipt, submissionId, now);
        if (view.Entries is null) throw Invalid();
        var entries = view.Entries.ToArray();
        // Null entries project to a null id, so two nulls count as a duplicate; entries without a
        // receipt are refused.
        if (entries.Length > 32 || (view.Receipt is null && entries.Length != 0) || entries.Select(entry => entry?.FollowupId).Distinct().Count() != entries.Length) throw Invalid();
        // Receipt! holds because a null receipt forces zero entries above, so this loop runs only
        // when a receipt exists; each follow-up must fall between that receipt and now.
        foreach (var entry in entries) if (entry is null || entry.FollowupId == Guid.Empty || entry.IssueRevision < 0 || !Enum.IsDefined(entry.Outcome) || entry.ReceivedAtUtc.Offset != TimeSpan.Zero || entry.ReceivedAtUtc <= DateTimeOffset.UnixEpoch || entry.ReceivedAtUtc > now || entry.ReceivedAtUtc < view.Receipt!.ReceivedAtUtc || !ValidVersion(entry.TestedVersion)) throw Invalid();
        // Pairs each entry with its successor; times must never decrease, though equal timestamps
        // are allowed.
        if (entries.Zip(entries.Skip(1), (first, second) => first.ReceivedAtUtc > second.ReceivedAtUtc).Any(reversed => reversed)) throw Invalid();
        // The materialized array replaces the caller's sequence, so later changes to that source
        // cannot change the validated view.
        return view with { Entries = entries };
    }
    public static string HashSecret(string secret)
    {
        if (!IsSecret(secret)) throw Invalid();
        // 32 bytes need 44 base64 characters including one '=' pad; the 43-character secret gets
        // that pad back and has the URL-safe characters mapped to standard ones before decoding.
        return Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(secret.Replace('-', '+').Replace('_', '/') + "=")));
    }
    private static void ValidateBinding(WebSessionStartBinding binding)
    {
        if (binding is null || binding.GrantId == Guid.Empty || string.IsNullOrWhiteSpace(binding.ConsentVersion) || binding.ConsentVersion.Length > 64 || binding.ConsentVersion.Trim() != binding.ConsentVersion) throw Invalid();
    }
    /// <summary>
    /// Empty bodies and bodies over 2048 bytes are refused before any parsing starts.
    /// </summary>
    private static void EnsureRequestSize(ReadOnlySpan<byte> utf8Json) { if (utf8Json.IsEmpty || utf8Json.Length > MaximumRequestBytes) throw Invalid(); }
    private static void RequireProperties(JsonElement element, params string[] required)
    {
        if (element.ValueKind != JsonValueKind.Object) throw Invalid();
        var names = new HashSet<string>(required, StringComparer.Ordinal);
        // Remove fails both for an unknown name and for a repeated name, so extra and duplicate
        // properties are rejected alike; missing ones are left in the set.
        foreach (var property in element.EnumerateObject()) if (!names.Remove(property.Name)) throw Invalid();
        if (names.Count != 0) throw Invalid();
    }
    private static void ValidateView(int? schemaVersion, Guid? actualSubmissionId, Guid expectedSubmissionId) { if (schemaVersion != 1 || expectedSubmissionId == Guid.Empty || actualSubmissionId != expectedSubmissionId) throw Invalid(); }
    private static void ValidateReceipt(WebSessionReceipt? receipt, Guid submissionId, DateTimeOffset now)
    { if (receipt is not null && (receipt.SubmissionId != submissionId || receipt.ReceiptId == Guid.Empty || receipt.ReceivedAtUtc.Offset != TimeSpan.Zero || receipt.ReceivedAtUtc <= DateTimeOffset.UnixEpoch || receipt.ReceivedAtUtc > now)) throw Invalid(); }
    private static bool ValidVersion(string? version) => version is { Length: > 0 and <= 40 } && VersionSyntax.IsMatch(version) && Version.TryParse(version, out _);
    private static bool IsSecret(string? value) => value is { Length: 43 } && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') && ValidBase64Url32(value);
    private static bool ValidBase64Url32(string value) { try { return Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + "=").Length == 32; } catch (FormatException) { return false; } }
    /// <summary>
    /// Matches the 64 uppercase characters that Convert.ToHexString produces for a 32-byte SHA-256
    /// digest; lowercase hex is refused.
    /// </summary>
    private static bool IsHash(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
    /// <summary>
    /// Every failure carries the same code, so callers cannot tell which check rejected the
    /// message.
    /// </summary>
    private static DomainValidationException Invalid() => new("WEB_SESSION_INVALID");
}
