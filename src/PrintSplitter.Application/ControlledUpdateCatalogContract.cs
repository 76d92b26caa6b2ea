/*
 * Validates update-catalog requests and responses, and never fetches or installs anything.
 * QueryHash binds the request id, grant id and installed version into a SHA-256 hex digest over
 * fixed-shape JSON. SnapshotRequest checks the device proof's shape and the query, and
 * VerifyRequest passes the query hash to DeviceProofProtocol under the UpdateCatalog purpose.
 * Validate checks a response against the same hash, a short UTC validity window and an offer
 * strictly newer than the installed version. Every rejection throws the same
 * UPDATE_CATALOG_INVALID code, and both serializers validate before they enforce the byte cap.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

/// <summary>Validation-only update-catalog boundary; does not trigger downloads or installation.</summary>
public static class ControlledUpdateCatalogContract
{
    public const int MaximumResponseBytes = 2048;
    public const int MaximumRequestBytes = 2048;
    /// <summary>
    /// Accepts 1.2 through 1.9 with a patch of 0 or up to five digits and no leading zero: 1.4.12
    /// passes, while 1.1.0, 1.4.012 and 2.0.0 fail.
    /// </summary>
    private static readonly Regex VersionSyntax = new(
        @"\A1\.[2-9]\.(0|[1-9][0-9]{0,4})\z");
    /// <summary>
    /// Only uppercase hex is accepted, which is the form Convert.ToHexString produces; 64
    /// characters is one SHA-256 digest.
    /// </summary>
    private static readonly Regex HashSyntax = new("\\A[A-F0-9]{64}\\z");

    /// <summary>
    /// The Operation tag keeps this digest apart from the download hash, which is built the same
    /// way over similar fields.
    /// </summary>
    public static string QueryHash(UpdateCatalogQuery query)
    {
        if (query is null || query.RequestId == Guid.Empty || query.GrantId == Guid.Empty)
        {
            throw Invalid();
        }
        ValidateInstalledVersion(query.InstalledVersion);
        // Anonymous-type properties serialize in declaration order, so the same query always
        // yields the same bytes and hash.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Operation = "controlled-update-catalog-v1",
            query.RequestId,
            query.GrantId,
            query.InstalledVersion
        });
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    public static string ValidateInstalledVersion(string version)
    {
        ValidateVersion(version);
        return version;
    }

    /// <summary>
    /// Checks only the proof's shape, never its signature, and returns the same instance it was
    /// given.
    /// </summary>
    public static UpdateCatalogRequest SnapshotRequest(UpdateCatalogRequest request)
    {
        // The length caps on the base64 strings bound the input before anything is decoded.
        if (request?.Proof is null || request.Proof.ChallengeId == Guid.Empty ||
            request.Proof.PublicKeyBase64 is not { Length: > 0 and <= 256 } ||
            request.Proof.SignatureBase64 is not { Length: > 0 and <= 128 })
        {
            throw Invalid();
        }
        // Called only for its validation; the returned hash is discarded.
        QueryHash(request.Query);
        try
        {
            var publicKey = Convert.FromBase64String(request.Proof.PublicKeyBase64);
            using var key = ECDsa.Create();
            // The consumed length must equal the whole buffer, so a key followed by trailing bytes
            // is rejected.
            key.ImportSubjectPublicKeyInfo(publicKey, out var publicKeyLength);
            // The key must be on P-256, and the signature must decode to exactly 64 bytes, the raw
            // r‖s form for that curve.
            if (publicKeyLength != publicKey.Length ||
                key.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value ||
                Convert.FromBase64String(request.Proof.SignatureBase64).Length != 64)
            {
                throw Invalid();
            }
        }
        catch (Exception error) when (error is FormatException or CryptographicException or ArgumentException)
        {
            // Decode and import failures are mapped to the same validation error that shape
            // failures raise.
            throw Invalid();
        }
        return request;
    }

    public static byte[] SerializeRequest(UpdateCatalogRequest request)
    {
        // The cap applies to the serialized UTF-8 form, after the request has been validated.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(SnapshotRequest(request));
        if (bytes.Length > MaximumRequestBytes)
        {
            throw Invalid();
        }
        return bytes;
    }

    public static bool VerifyRequest(
        ActivationChallenge challenge,
        UpdateCatalogRequest request,
        DateTimeOffset now)
    {
        // The request is re-checked here, so a malformed proof throws instead of returning false.
        request = SnapshotRequest(request);
        return DeviceProofProtocol.Verify(
            challenge,
            request.Proof,
            ActivationPurpose.UpdateCatalog,
            QueryHash(request.Query),
            now);
    }

    public static UpdateCatalogResponse Validate(
        UpdateCatalogResponse response,
        UpdateCatalogQuery query,
        DateTimeOffset now)
    {
        // Hashing first also validates the query, so a bad query throws before the response is
        // examined.
        var expectedHash = QueryHash(query);
        // All three times must be UTC, and the window requires IssuedAt ≤ now < ExpiresAt with a
        // lifetime of at most 15 minutes: issued 12:00 and expiring 12:15 passes, while expiring
        // 12:16 fails.
        if (response is null || response.SchemaVersion != 1 || response.QueryHash != expectedHash ||
            now.Offset != TimeSpan.Zero || response.IssuedAtUtc.Offset != TimeSpan.Zero ||
            response.ExpiresAtUtc.Offset != TimeSpan.Zero || response.IssuedAtUtc > now ||
            response.ExpiresAtUtc <= now || response.ExpiresAtUtc <= response.IssuedAtUtc ||
            response.ExpiresAtUtc - response.IssuedAtUtc > TimeSpan.FromMinutes(15))
        {
            throw Invalid();
        }
        // A null offer means no update is available and is accepted.
        if (response.Offer is { } offer)
        {
            ValidateOffer(offer);
            // The version pattern guarantees that Version.Parse succeeds, and the comparison is
            // numeric: installed 1.4.9 with an offer of 1.4.10 passes, while an equal version
            // fails.
            if (Version.Parse(offer.Version) <= Version.Parse(query.InstalledVersion))
            {
                throw Invalid();
            }
        }
        return response;
    }

    public static void ValidateOffer(ControlledUpdateOffer offer)
    {
        if (offer is null)
        {
            throw Invalid();
        }
        ValidateVersion(offer.Version);
        // The artifact must be 1 to 268,435,456 bytes, and the kind must be exactly "msi" or
        // "setup", compared case-sensitively.
        if (offer.ReleaseId == Guid.Empty || offer.CandidateId == Guid.Empty ||
            offer.ArtifactSha256 is null || !HashSyntax.IsMatch(offer.ArtifactSha256) ||
            offer.ArtifactBytes is <= 0 or > 268_435_456L ||
            offer.PackageKind is not ("msi" or "setup"))
        {
            throw Invalid();
        }
    }

    public static byte[] Serialize(
        UpdateCatalogResponse response,
        UpdateCatalogQuery query,
        DateTimeOffset now)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(Validate(response, query, now));
        if (bytes.Length > MaximumResponseBytes)
        {
            throw Invalid();
        }
        return bytes;
    }

    private static void ValidateVersion(string? version)
    {
        // The longest string the pattern matches, 1.9.99999, is 9 characters, so the length cap
        // only rejects longer input early.
        if (version is null || version.Length > 9 || !VersionSyntax.IsMatch(version))
        {
            throw Invalid();
        }
    }

    public static UpdateCatalogResponse Parse(byte[] utf8, UpdateCatalogQuery query, DateTimeOffset now)
    {
        if (utf8.Length > MaximumResponseBytes) throw Invalid();
        try
        {
            using var document = JsonDocument.Parse(utf8);
            Exact(document.RootElement, "SchemaVersion", "QueryHash", "IssuedAtUtc", "ExpiresAtUtc", "Offer");
            return Validate(JsonSerializer.Deserialize<UpdateCatalogResponse>(utf8)!, query, now);
        }
        catch (JsonException) { throw Invalid(); }
    }

    /// <summary>
    /// Requires a JSON object whose property names match the given names exactly, each appearing
    /// once, with ordinal comparison.
    /// </summary>
    private static void Exact(JsonElement node, params string[] names)
    {
        if (node.ValueKind != JsonValueKind.Object)
        {
            throw Invalid();
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in node.EnumerateObject())
        {
            if (!names.Contains(property.Name, StringComparer.Ordinal) || !seen.Add(property.Name))
            {
                throw Invalid();
            }
        }
        // Duplicates and unknown names are already rejected, so equal counts mean every required
        // name is present.
        if (seen.Count != names.Length)
        {
            throw Invalid();
        }
    }

    private static DomainValidationException Invalid() =>
        new("UPDATE_CATALOG_INVALID");
}
