/*
 * Checks, serializes and frames for signing the description of an installed release. Snapshot is
 * the single gate: any bad header, artifact field or file entry throws the same domain error, and
 * a valid value comes back as a copy with files sorted ordinally. Serialize runs Snapshot first,
 * so equal descriptors give equal bytes, capped at MaximumBytes.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public static class InstalledReleaseDescriptorContract
{
    public const string Purpose = "printsplitter-installed-release-v1";
    public const int MaximumBytes = 262_144;

    public static readonly IReadOnlyList<string> RequiredComponents = Array.AsReadOnly(
    [
        "PrintSplitter.App.exe", "PrintSplitter.App.dll", "PrintSplitter.Application.dll", "PrintSplitter.Domain.dll",
        "PrintSplitter.Infrastructure.dll", "PrintSplitter.Rendering.dll", "PrintSplitter.WindowsPrinting.dll"
    ]);

    /// <summary>
    /// Accepts only uppercase hex of the exact length: 64 characters for SHA-256 and 40 for the
    /// publisher thumbprint, so lowercase digests fail.
    /// </summary>
    private static bool Hash(string? value, int length = 64) => value is not null && value.Length == length && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
    /// <summary>
    /// Segments are split on forward slashes only. Each is 1 to 100 printable ASCII characters, is
    /// not . or .., has no leading space and no trailing space or dot, and its name before the
    /// first dot is not a reserved device name, so "docs/nul.txt" fails.
    /// </summary>
    public static bool SafeRelativePath(string? path)
    {
        if (string.IsNullOrEmpty(path) || path.Length > 240 || path.Any(c => c is < (char)32 or > (char)126 || ":\\*?\"<>|".Contains(c))) return false;
        var parts = path.Split('/'); if (parts.Length > 12) return false;
        if (!parts.All(p => p.Length is > 0 and <= 100 && p is not "." and not ".." && p[0] != ' ' && p[^1] is not ' ' and not '.' &&
            !Regex.IsMatch(p.Split('.')[0], "\\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))) return false;
        // The descriptor and its signature are refused in any casing, so neither can be listed
        // among the release's own files.
        return !new[] { "PrintSplitter.release.json", "PrintSplitter.release.sig" }.Contains(path, StringComparer.OrdinalIgnoreCase);
    }

    public static InstalledReleaseDescriptor Snapshot(InstalledReleaseDescriptor? value)
    {
        // Version must be 1.2 to 1.9, with a patch from 0 to 99999 and no leading zero: "1.9.12"
        // passes, while "1.10.0" and "1.3.07" fail. NotesSha256 must be absent.
        if (value is null || value.Schema != 1 || value.Purpose != Purpose || value.KeyId is null || !Regex.IsMatch(value.KeyId, "\\A[A-Za-z0-9_-]{1,64}\\z") ||
            !Hash(value.PublisherThumbprint, 40) || value.Artifact is null || value.Artifact.ReleaseId == Guid.Empty || value.Artifact.CandidateId == Guid.Empty ||
            !Hash(value.Artifact.ManifestSha256) || !Hash(value.Artifact.ArtifactSha256) || value.Artifact.Version is null ||
            !Regex.IsMatch(value.Artifact.Version, "\\A1\\.[2-9]\\.(0|[1-9][0-9]{0,4})\\z") || value.Artifact.ArtifactBytes is < 1 or > 268_435_456 ||
            value.Artifact.PackageKind is not ("msi" or "setup") || value.Artifact.NotesSha256 is not null || value.Files is null || value.Files.Count is < 7 or > 1024) throw Invalid();
        var files = value.Files.ToArray();
        // Paths must be unique ignoring case, sizes must total at most 1 GiB, and every required
        // component must appear with its exact casing.
        if (files.Any(f => f is null || !SafeRelativePath(f.RelativePath) || f.Bytes is < 0 or > 268_435_456 || !Hash(f.Sha256)) ||
            files.Select(f => f.RelativePath).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Length ||
            files.Sum(f => f.Bytes) > 1_073_741_824 ||
            RequiredComponents.Except(files.Select(f => f.RelativePath), StringComparer.Ordinal).Any()) throw Invalid();
        return value with { Files = new ReadOnlyCollection<InstalledReleaseFile>(files.OrderBy(f => f.RelativePath, StringComparer.Ordinal).ToArray()) };
    }
    public static byte[] Serialize(InstalledReleaseDescriptor value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(Snapshot(value));
        return bytes.Length <= MaximumBytes ? bytes : throw Invalid();
    }
    public static byte[] SigningMessage(byte[] payload)
    {
        if (payload is null || payload.Length is 0 or > MaximumBytes) throw Invalid();
        // The message is the purpose, a zero byte, then the payload, so the signature covers this
        // purpose as well as the bytes.
        return Encoding.UTF8.GetBytes(Purpose + "\0").Concat(payload).ToArray();
    }
    /// <summary>
    /// Returns the descriptor only when its exact JSON passes Snapshot, names the running version
    /// and the expected publisher, and carries a P-256 signature over SigningMessage by the trusted
    /// PEM key its KeyId names.
    /// </summary>
    public static InstalledReleaseDescriptor Authenticate(byte[] payload, byte[] signature,
        IReadOnlyDictionary<string, string> trustedKeys, string runningVersion, string publisherThumbprint)
    {
        var message = SigningMessage(payload);
        InstalledReleaseDescriptor descriptor;
        try
        {
            using var document = JsonDocument.Parse(payload);
            Exact(document.RootElement, ["Schema", "Purpose", "KeyId", "Artifact", "PublisherThumbprint", "Files"]);
            descriptor = Snapshot(JsonSerializer.Deserialize<InstalledReleaseDescriptor>(payload));
        }
        catch (JsonException) { throw Invalid(); }
        if (signature is not { Length: 64 } || !trustedKeys.TryGetValue(descriptor.KeyId, out var pem) ||
            descriptor.Artifact.Version != runningVersion || descriptor.PublisherThumbprint != publisherThumbprint) throw Invalid();
        try
        {
            using var key = System.Security.Cryptography.ECDsa.Create();
            key.ImportFromPem(pem);
            if (key.KeySize != 256 || !key.VerifyData(message, signature, System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw Invalid();
        }
        catch (Exception error) when (error is System.Security.Cryptography.CryptographicException or ArgumentException) { throw Invalid(); }
        return descriptor;
    }
    private static void Exact(JsonElement element, string[] expected)
    {
        if (element.ValueKind != JsonValueKind.Object) throw Invalid();
        var names = element.EnumerateObject().Select(p => p.Name).ToArray();
        // The distinct count catches a property name repeated in the JSON, which a plain set
        // comparison would miss.
        if (names.Length != expected.Length || names.Distinct(StringComparer.Ordinal).Count() != expected.Length || names.Except(expected, StringComparer.Ordinal).Any()) throw Invalid();
    }
    internal static DomainValidationException Invalid() => new("INSTALLED_RELEASE_IDENTITY_INVALID");
}
