/*
 * Validates device requests to download an offered update by reusing the catalog contract's
 * checks. RequestHash checks the installed version and the offer by wrapping them in a synthetic
 * catalog response. It then hashes the ids, the version and the full offer under its own operation
 * tag. Snapshot also checks the proof through the catalog SnapshotRequest, and Verify passes the
 * hash to DeviceProofProtocol under the UpdateDownload purpose.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public sealed record UpdateDownloadQuery(
    Guid RequestId,
    Guid GrantId,
    string InstalledVersion,
    ControlledUpdateOffer Offer);

public sealed record UpdateDownloadRequest(
    UpdateDownloadQuery Query,
    ActivationProofRequest Proof);

/// <summary>Validation-only download proof; the host cannot request or verify a signed artifact.</summary>
public static class ControlledUpdateDownloadContract
{
    public const int MaximumRequestBytes = 2048;

    public static string RequestHash(UpdateDownloadQuery query)
    {
        if (query?.Offer is null)
        {
            throw Invalid();
        }
        var catalog = new UpdateCatalogQuery(
            query.RequestId,
            query.GrantId,
            query.InstalledVersion);
        var catalogHash = ControlledUpdateCatalogContract.QueryHash(catalog);
        // With a fixed epoch clock and a one-minute expiry, the synthetic response always passes
        // the time checks, so only the version and offer rules can reject it, including the rule
        // that the offer must be newer than the installed version.
        var now = DateTimeOffset.UnixEpoch;
        ControlledUpdateCatalogContract.Validate(
            new UpdateCatalogResponse(1, catalogHash, now, now.AddMinutes(1), query.Offer),
            catalog,
            now);
        // The whole offer is serialized, so changing any offer field changes the hash the device
        // must sign.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Operation = "controlled-update-download-v1",
            query.RequestId,
            query.GrantId,
            query.InstalledVersion,
            query.Offer
        });
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    public static UpdateDownloadRequest Snapshot(UpdateDownloadRequest request)
    {
        if (request is null)
        {
            throw Invalid();
        }
        RequestHash(request.Query);
        // The proof is checked by wrapping it in a catalog request built from the same ids and
        // version; the result is discarded.
        ControlledUpdateCatalogContract.SnapshotRequest(
            new UpdateCatalogRequest(
                new UpdateCatalogQuery(
                    request.Query.RequestId,
                    request.Query.GrantId,
                    request.Query.InstalledVersion),
                request.Proof));
        return request;
    }

    public static byte[] Serialize(UpdateDownloadRequest request)
    {
        // The cap is measured on the serialized form, after Snapshot has validated the request.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(Snapshot(request));
        if (bytes.Length > MaximumRequestBytes)
        {
            throw Invalid();
        }
        return bytes;
    }

    public static bool Verify(
        ActivationChallenge challenge,
        UpdateDownloadRequest request,
        DateTimeOffset now)
    {
        // A malformed request throws here rather than returning false.
        request = Snapshot(request);
        return DeviceProofProtocol.Verify(
            challenge,
            request.Proof,
            ActivationPurpose.UpdateDownload,
            RequestHash(request.Query),
            now);
    }

    /// <summary>
    /// Equal counts, all names distinct and no extra names together mean exactly the expected set,
    /// with ordinal comparison: {a, a} against {a, b} fails on the distinct count.
    /// </summary>
    private static void Exact(JsonElement value, params string[] fields)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw Invalid();
        }
        var actual = value.EnumerateObject().Select(p => p.Name).ToArray();
        if (actual.Length != fields.Length ||
            actual.Distinct(StringComparer.Ordinal).Count() != fields.Length ||
            actual.Except(fields, StringComparer.Ordinal).Any())
        {
            throw Invalid();
        }
    }

    private static DomainValidationException Invalid() =>
        new("UPDATE_DOWNLOAD_INVALID");
}
