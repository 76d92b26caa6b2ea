/*
 * Defines the records for an activation challenge and its answer, and the check that the answer is
 * genuine. CanonicalChallenge validates a stored challenge and serializes it to UTF-8 JSON, and
 * SigningMessage puts a fixed domain prefix in front of it. Verify rebuilds that message from the
 * server's stored challenge and checks the device's ECDSA signature against it, returning false
 * rather than throwing for expected failures.
 */
using System.Text.Json;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public sealed record ActivationChallenge(
    int Version,
    Guid Id,
    ActivationPurpose Purpose,
    string DeviceKeyHash,
    string RequestHash,
    string NonceBase64,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc);
public sealed record ActivationChallengeRequest(ActivationPurpose Purpose, string PublicKeyBase64, string RequestHash);
public sealed record ActivationProofRequest(Guid ChallengeId, string PublicKeyBase64, string SignatureBase64);
public sealed record RedeemActivationRequest(
    ActivationProofRequest Proof,
    string InvitationCode,
    bool DiagnosticConsent,
    string ConsentVersion,
    string ClientVersion);
public sealed record RenewLicenseRequest(
    ActivationProofRequest Proof,
    Guid GrantId,
    bool DiagnosticConsent,
    string ConsentVersion,
    string ClientVersion);

public static class DeviceProofProtocol
{
    /// <summary>
    /// The trailing NUL marks where the prefix ends and the challenge JSON begins.
    /// </summary>
    public const string DomainPrefix = "PrintSplitter.DeviceProof.v1\0";

    public static byte[] CanonicalChallenge(ActivationChallenge challenge)
    {
        // Both hashes must be 64 uppercase hex characters, times must be UTC, and the lifetime
        // must be positive and at most two minutes. 44 characters is the Base64 length of 32
        // bytes: ceil(32/3) = 11 groups of 4 characters.
        if (challenge is null ||
            challenge.Version != 1 ||
            challenge.Id == Guid.Empty ||
            !Enum.IsDefined(challenge.Purpose) ||
            !IsHash(challenge.DeviceKeyHash) ||
            !IsHash(challenge.RequestHash) ||
            challenge.NonceBase64 is null ||
            challenge.NonceBase64.Length != 44 ||
            challenge.IssuedAtUtc.Offset != TimeSpan.Zero ||
            challenge.ExpiresAtUtc.Offset != TimeSpan.Zero ||
            challenge.ExpiresAtUtc <= challenge.IssuedAtUtc ||
            challenge.ExpiresAtUtc - challenge.IssuedAtUtc > TimeSpan.FromMinutes(2))
        {
            throw new DomainValidationException("ACTIVATION_INVALID_CHALLENGE");
        }
        // A string of the right length can still be invalid Base64 or decode to fewer bytes, so
        // the decoded length is checked as well.
        if (Convert.FromBase64String(challenge.NonceBase64).Length != 32)
        {
            throw new DomainValidationException("ACTIVATION_INVALID_NONCE");
        }
        return JsonSerializer.SerializeToUtf8Bytes(challenge);
    }

    public static byte[] SigningMessage(byte[] canonicalChallenge)
    {
        ArgumentNullException.ThrowIfNull(canonicalChallenge);
        // Empty input is refused, and input is capped at 4096 bytes.
        if (canonicalChallenge.Length is < 1 or > 4096)
        {
            throw new ArgumentOutOfRangeException(nameof(canonicalChallenge));
        }
        var prefix = System.Text.Encoding.UTF8.GetBytes(DomainPrefix);
        var message = new byte[prefix.Length + canonicalChallenge.Length];
        prefix.CopyTo(message, 0);
        canonicalChallenge.CopyTo(message, prefix.Length);
        return message;
    }

    public static bool Verify(
        ActivationChallenge? stored,
        ActivationProofRequest? proof,
        ActivationPurpose expectedPurpose,
        string expectedRequestHash,
        DateTimeOffset serverNow)
    {
        if (stored is null || proof is null)
        {
            return false;
        }
        try
        {
            // These checks run before any decoding. serverNow must fall in [IssuedAtUtc,
            // ExpiresAtUtc), and the Base64 lengths are bounded.
            if (proof.ChallengeId != stored.Id ||
                stored.Purpose != expectedPurpose ||
                stored.RequestHash != expectedRequestHash ||
                serverNow >= stored.ExpiresAtUtc ||
                serverNow < stored.IssuedAtUtc ||
                proof.PublicKeyBase64 is null ||
                proof.PublicKeyBase64.Length > 256 ||
                proof.SignatureBase64 is null ||
                proof.SignatureBase64.Length > 128)
            {
                return false;
            }
            var publicKey = Convert.FromBase64String(proof.PublicKeyBase64);
            var signature = Convert.FromBase64String(proof.SignatureBase64);
            // The submitted key's SHA-256, as uppercase hex, must equal the hash bound into the
            // challenge, so only the registered key passes.
            if (signature.Length != 64 ||
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(publicKey)) != stored.DeviceKeyHash)
            {
                return false;
            }
            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out var consumed);
            // Bytes left over after the key structure are refused, and the key must be on the one
            // accepted curve.
            if (consumed != publicKey.Length ||
                ecdsa.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
            {
                return false;
            }
            // The message comes from the stored challenge, not from the request. A
            // DomainValidationException thrown while rebuilding it ends up as false.
            return ecdsa.VerifyData(
                SigningMessage(CanonicalChallenge(stored)),
                signature,
                System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception exception) when (
            exception is System.Security.Cryptography.CryptographicException or
            FormatException or
            ArgumentException or
            DomainValidationException)
        {
            return false;
        }
    }

    private static bool IsHash(string? value)
    {
        // The check needs uppercase to match Convert.ToHexString output. Null returns false.
        return value?.Length == 64 && value.All(c => char.IsAsciiHexDigitUpper(c));
    }
}
