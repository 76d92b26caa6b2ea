/*
 * Checks release notes against the offer they describe and the expected manifest hash, and returns
 * them with the changes list copied into a fresh read-only array. Serialize and ContentHash always
 * run Validate first. So only notes that pass every check become JSON bytes, or an uppercase hex
 * SHA-256 of those bytes.
 */
using PrintSplitter.Domain;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PrintSplitter.Application;

public sealed record ControlledReleaseNotes(int SchemaVersion, Guid ReleaseId, Guid CandidateId, string Version, string ManifestSha256, string Summary, IReadOnlyList<string> Changes);

public static class ControlledReleaseNotesContract
{
    public const int MaximumBytes = 16 * 1024;
    public static ControlledReleaseNotes Validate(ControlledReleaseNotes? value, ControlledUpdateOffer? offer, string expectedManifest)
    {
        // Version must equal the offer's and match 1.2 to 1.9 with a patch of 0 or at most five
        // digits with no leading zero: 1.4.12 passes, 1.10.0 and 1.4.07 fail. The hash must be 64
        // uppercase hex characters equal to expectedManifest.
        if (value is null || offer is null || value.SchemaVersion != 1 || value.ReleaseId == Guid.Empty || value.CandidateId == Guid.Empty || value.ReleaseId != offer.ReleaseId || value.CandidateId != offer.CandidateId || value.Version != offer.Version || value.Version is null || !Regex.IsMatch(value.Version, "\\A1\\.[2-9]\\.(0|[1-9][0-9]{0,4})\\z", RegexOptions.CultureInvariant) || value.ManifestSha256 is null || !Regex.IsMatch(value.ManifestSha256, "\\A[A-F0-9]{64}\\z") || value.ManifestSha256 != expectedManifest || value.Changes is null || value.Changes.Count is < 1 or > 20)
            throw Invalid();
        CheckText(value.Summary, 256);
        // Copying stops later edits to the caller's list from changing the returned notes.
        var changes = value.Changes.ToArray();
        foreach (var c in changes)
            CheckText(c, 512);
        var normalized = value with { Changes = Array.AsReadOnly(changes) };
        // The size limit applies to the whole serialized record, not only to the text fields.
        if (JsonSerializer.SerializeToUtf8Bytes(normalized).Length > MaximumBytes)
            throw Invalid();
        return normalized;
    }
    public static byte[] Serialize(ControlledReleaseNotes value, ControlledUpdateOffer offer, string expectedManifest)
    {
        return JsonSerializer.SerializeToUtf8Bytes(Validate(value, offer, expectedManifest));
    }
    public static string ContentHash(ControlledReleaseNotes value, ControlledUpdateOffer offer, string expectedManifest)
    {
        return Convert.ToHexString(SHA256.HashData(Serialize(value, offer, expectedManifest)));
    }
    private static void CheckText(string text, int maximum)
    {
        // Text must have no leading or trailing whitespace and no control characters.
        if (string.IsNullOrWhiteSpace(text) || text.Length > maximum || text != text.Trim() || text.Any(char.IsControl))
            throw Invalid();
        try
        {
            // A throwing encoder rejects unpaired surrogates that the checks above let through.
            _ = new UTF8Encoding(false, true).GetByteCount(text);
        }
        catch (EncoderFallbackException)
        {
            throw Invalid();
        }
    }
    private static DomainValidationException Invalid()
    {
        return new DomainValidationException("RELEASE_NOTES_INVALID");
    }
}
