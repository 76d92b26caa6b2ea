/*
 * Checks invitation codes and turns redemption and renewal requests into uppercase hex SHA-256
 * digests. Redemption first hashes the normalized invitation code, then puts only that digest,
 * with the consent and version fields, into JSON tagged with an operation name.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public static class ActivationRequestBinding
{
    public static bool IsCommercialCode(string? code)
    {
        var normalized = code?.Trim().ToUpperInvariant();
        // Accepts PS followed by four to six dash-led groups of four letters or digits, e.g.
        // PS-AB12-CD34-EF56-GH78; null yields false.
        return normalized is not null && Regex.IsMatch(normalized, @"^PS(-[A-Z0-9]{4}){4,6}$", RegexOptions.CultureInvariant);
    }
    public static string InvitationHash(string code)
    {
        var normalized = code?.Trim().ToUpperInvariant();
        var legacy = normalized is { Length: 64 } && normalized.All(Uri.IsHexDigit);
        var commercial = IsCommercialCode(normalized);
        if (!legacy && !commercial) throw new DomainValidationException("INVALID_INVITATION");
        // Hashes the trimmed uppercase form, so letter case and surrounding spaces never change
        // the digest.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized!)));
    }
    public static string RedeemHash(RedeemActivationRequest request)
        => Hash(new { operation = "redeem-v1", invitationHash = InvitationHash(request.InvitationCode), request.DiagnosticConsent, request.ConsentVersion, request.ClientVersion });
    public static string RenewHash(RenewLicenseRequest request)
    {
        if (request.GrantId == Guid.Empty) throw new DomainValidationException("INVALID_GRANT");
        return Hash(new { operation = "renew-v1", request.GrantId, request.DiagnosticConsent, request.ConsentVersion, request.ClientVersion });
    }
    private static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
}
