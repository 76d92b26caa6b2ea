/*
 * Checks a diagnostic batch, copies it, and fingerprints it with SHA-256 over its JSON form. Hash
 * always runs Snapshot first, so an invalid batch throws instead of being hashed. Consent passes
 * on the policy's own version, or on the fixed trial version when the policy offers an external
 * trial and names that version.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public sealed record DiagnosticBatchRequest(ActivationProofRequest Proof, Guid GrantId,string ConsentVersion, IReadOnlyList<DiagnosticEvent> Events);
/// <summary>
/// ResponseBody is left out of JSON serialization.
/// </summary>
public sealed record DiagnosticBatchReceipt(IReadOnlyList<Guid> AcceptedEventIds) { [JsonIgnore] public byte[]? ResponseBody { get; init; } }
public static class DiagnosticBatchBinding
{
    public static DiagnosticBatchRequest Snapshot(DiagnosticBatchRequest request)
    {
        // Needs 1 to 5 events, a non-empty grant ID and a non-blank consent version of at most 80
        // characters; every failure throws the same code.
        if (request is null || request.GrantId == Guid.Empty || string.IsNullOrWhiteSpace(request.ConsentVersion) || request.ConsentVersion.Length > 80 || request.Events is null || request.Events.Count is < 1 or > 5) throw new DomainValidationException("DIAGNOSTIC_INVALID_BATCH");
        foreach (var item in request.Events) DiagnosticSanitizer.Validate(item);
        // Copies each event's Methods into a new array, so later changes to the caller's list
        // don't reach the snapshot.
        var events = request.Events.Select(e=>e with { Methods = e.Methods.ToArray() }).ToArray();
        // Rejects duplicate event IDs and any event whose JSON exceeds 2048 bytes.
        if (events.Select(e=>e.EventId).Distinct().Count() != events.Length || events.Any(e=>JsonSerializer.SerializeToUtf8Bytes(e).Length > 2048)) throw new DomainValidationException("DIAGNOSTIC_INVALID_BATCH");
        return request with { Events = events };
    }
    /// <summary>
    /// The operation label is hashed too, so the same fields under another label give a different
    /// hash.
    /// </summary>
    public static string Hash(DiagnosticBatchRequest request) { request=Snapshot(request); return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new {operation="diagnostics-v1",request.GrantId,request.ConsentVersion,request.Events}))); }
}
public static class DiagnosticConsentVersions
{
    public const string DeviceTrial = "ps-diagnostic-consent-20261021-v2";
    public static bool Accepted(ActivationClientPolicy policy, string version) => !string.IsNullOrWhiteSpace(version) && (version==policy.ConsentVersion || (policy.ExternalTrialAvailable && policy.TrialConsentVersion==DeviceTrial && version==DeviceTrial));
}
public sealed record DiagnosticOutboxItem(DiagnosticEvent Event,int Occurrences,int Attempts);
public sealed record DiagnosticOutboxStats(bool Enabled,long Pending,long PayloadBytes,long Dropped,long Deduplicated);
