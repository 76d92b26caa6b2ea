/*
 * Defines the publication permit record and the signing rules for it. The bytes to sign are the
 * UTF-8 purpose string, one zero byte, then the payload. Private helpers check for a 64-character
 * uppercase hex digest and check that a JSON object has exactly a given set of property names.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public sealed record PublicationPermit(int Schema, string Purpose, Guid PermitId, string KeyId, PublicationArtifact Artifact, DateTimeOffset IssuedAtUtc, DateTimeOffset ExpiresAtUtc);

public static class PublicationPermitContract
{
    public const string Purpose = "printsplitter-publication-v1";

    /// <summary>
    /// The payload must be 1 to 4096 bytes. Example: a 10-byte payload yields the purpose bytes, a
    /// zero byte and those 10 bytes, while a null, empty or 4097-byte payload throws.
    /// </summary>
    public static byte[] SigningMessage(byte[] payload) => payload is null || payload.Length is 0 || payload.Length > 4096
        ? throw Invalid()
        : Encoding.UTF8.GetBytes(Purpose + "\0").Concat(payload).ToArray();

    private static bool Digest(string? text) => text is not null && Regex.IsMatch(text, @"\A[A-F0-9]{64}\z");
    private static void Exact(JsonElement element, string[] fields)
    {
        if (element.ValueKind != JsonValueKind.Object) throw Invalid();
        var actual = element.EnumerateObject().Select(p => p.Name).ToArray();
        // Rejects a non-object, a duplicated name, a missing name or an extra name.
        if (actual.Length != fields.Length || actual.Distinct(StringComparer.Ordinal).Count() != fields.Length || actual.Except(fields, StringComparer.Ordinal).Any()) throw Invalid();
    }
    private static DomainValidationException Invalid() => new("PUBLICATION_PERMIT_INVALID");
}
