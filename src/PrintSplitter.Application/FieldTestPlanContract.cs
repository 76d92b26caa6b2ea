/*
 * Validates, hashes and serializes field-test plan requests and their replies under fixed byte
 * limits. Binding checks a request's proof fields and reduces the request to an outbox binding
 * keyed by the SHA-256 of the device public key. RequestHash hashes that binding with the request
 * id. Parsing enforces the size cap and an exact property set before any typed conversion, then
 * runs the same checks that serialization uses. Replies go through Validate, which ties them to
 * the request hash and to the caller's clock, and the JSON, format and overflow exceptions raised
 * while parsing become the one generic invalid error.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public static class FieldTestPlanContract
{
    /// <summary>
    /// Both limits count UTF-8 JSON bytes and are enforced when parsing and when serializing.
    /// </summary>
    public const int MaximumRequestBytes = 2048;
    public const int MaximumResponseBytes = 14336;
    public const string ResponseIssuedInFuture = "FIELD_TEST_PLAN_RESPONSE_ISSUED_IN_FUTURE";

    public static FieldTestOutboxBinding Binding(FieldTestPlanRequest? request)
    {
        // Lengths are checked on the base64 text before decoding, so a public key of at most 256
        // characters decodes to at most 192 bytes.
        if (request is null || request.RequestId == Guid.Empty || request.Proof is null ||
            request.Proof.ChallengeId == Guid.Empty ||
            request.Proof.PublicKeyBase64 is not { Length: > 0 and <= 256 } ||
            request.Proof.SignatureBase64 is not { Length: > 0 and <= 128 })
        {
            throw Invalid();
        }
        try
        {
            var publicKey = Convert.FromBase64String(request.Proof.PublicKeyBase64);
            // Text made only of whitespace passes the length check yet decodes to zero bytes,
            // hence the explicit empty test; the signature must decode to exactly 64 bytes.
            if (publicKey.Length == 0 ||
                Convert.FromBase64String(request.Proof.SignatureBase64).Length != 64)
            {
                throw Invalid();
            }
            // The device key is represented by the uppercase hex of its SHA-256; grant and consent
            // values are not checked here but passed on to FieldTestOutboxContract.Validate.
            return FieldTestOutboxContract.Validate(new FieldTestOutboxBinding(
                Convert.ToHexString(SHA256.HashData(publicKey)),
                request.GrantId,
                request.ConsentVersion,
                request.ConsentGeneration));
        }
        catch (FormatException) { throw Invalid(); }
    }

    public static string RequestHash(FieldTestPlanRequest request)
    {
        var binding = Binding(request);
        // The hash depends on the domain label and on this member order, so changing either
        // changes every hash and no existing reply's RequestHash will match. ChallengeId and the
        // signature are left out, so requests differing only there hash alike.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            Domain = "PrintSplitter.FieldTestPlan.v1", request.RequestId,
            binding.DeviceKeyHash, binding.GrantId, binding.ConsentVersion,
            binding.ConsentGeneration
        })));
    }

    public static byte[] SerializeRequest(FieldTestPlanRequest request)
    {
        // Called only for its exceptions; the binding itself is discarded.
        Binding(request);
        return Bounded(JsonSerializer.SerializeToUtf8Bytes(request), MaximumRequestBytes);
    }

    public static FieldTestPlanRequest ParseRequest(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length > MaximumRequestBytes || bytes.Length == 0) throw Invalid();
        try
        {
            // Depth 4 leaves room for the root object and the nested Proof object.
            using var document = JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions { MaxDepth = 4 });
            // Case-sensitive, so missing, extra or repeated properties are rejected before
            // deserialization could fill in defaults.
            Exact(document.RootElement, "RequestId", "GrantId", "ConsentVersion", "ConsentGeneration", "Proof");
            Exact(document.RootElement.GetProperty("Proof"), "ChallengeId", "PublicKeyBase64", "SignatureBase64");
            var request = JsonSerializer.Deserialize<FieldTestPlanRequest>(document.RootElement);
            Binding(request);
            return request!;
        }
        catch (Exception exception) when (Malformed(exception)) { throw Invalid(); }
    }

    public static byte[] SerializeResponse(FieldTestPlanResponse response, FieldTestPlanRequest request, DateTimeOffset now) =>
        Bounded(JsonSerializer.SerializeToUtf8Bytes(Validate(response, request, now)), MaximumResponseBytes);

    public static FieldTestPlanResponse ParseResponse(ReadOnlySpan<byte> bytes, FieldTestPlanRequest request, DateTimeOffset now)
    {
        if (bytes.Length > MaximumResponseBytes || bytes.Length == 0) throw Invalid();
        try
        {
            // Depth 6 leaves room for the nested assignment.
            using var document = JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions { MaxDepth = 6 });
            var root = document.RootElement;
            Exact(root, "SchemaVersion", "RequestId", "RequestHash", "IssuedAtUtc", "ExpiresAtUtc", "Assignment", "AssignmentExpiresAtUtc", "ExecutionAuthorized");
            // A JSON null means no assignment; otherwise its raw text is parsed again by its own
            // contract.
            var assignment = root.GetProperty("Assignment").ValueKind is JsonValueKind.Null ? null :
                FieldTestResultContract.ParseAssignment(Encoding.UTF8.GetBytes(root.GetProperty("Assignment").GetRawText()));
            var response = new FieldTestPlanResponse(
                root.GetProperty("SchemaVersion").GetInt32(),
                root.GetProperty("RequestId").GetGuid(),
                root.GetProperty("RequestHash").GetString()!,
                root.GetProperty("IssuedAtUtc").GetDateTimeOffset(),
                root.GetProperty("ExpiresAtUtc").GetDateTimeOffset(),
                assignment,
                root.GetProperty("AssignmentExpiresAtUtc").ValueKind is not JsonValueKind.Null ? root.GetProperty("AssignmentExpiresAtUtc").GetDateTimeOffset() : null,
                root.GetProperty("ExecutionAuthorized").GetBoolean());
            return Validate(response, request, now);
        }
        catch (Exception exception) when (Malformed(exception)) { throw Invalid(); }
    }

    private static FieldTestPlanResponse Validate(FieldTestPlanResponse? r, FieldTestPlanRequest request, DateTimeOffset now)
    {
        // A reply that sets ExecutionAuthorized is rejected as invalid, ahead of any binding or
        // time check.
        if (r is null || r.SchemaVersion != 1 || r.ExecutionAuthorized) throw Invalid();
        // RequestHash validates the request again, so a bad request throws the generic invalid
        // error here.
        if (r.RequestId != request.RequestId || r.RequestHash != RequestHash(request))
            throw new DomainValidationException("FIELD_TEST_PLAN_RESPONSE_BINDING_MISMATCH");
        // Issued 10:00:00Z and expiring 10:02:00Z passes, but 10:02:01Z fails. The assignment and
        // its expiry must be both present or both absent, and that expiry may not precede the
        // reply's expiry.
        if (r.IssuedAtUtc.Offset != TimeSpan.Zero || r.ExpiresAtUtc.Offset != TimeSpan.Zero ||
            r.ExpiresAtUtc <= r.IssuedAtUtc || r.ExpiresAtUtc - r.IssuedAtUtc > TimeSpan.FromMinutes(2) ||
            (r.Assignment is null) == r.AssignmentExpiresAtUtc.HasValue ||
            (r.AssignmentExpiresAtUtc is { } assignmentExpiry && (assignmentExpiry.Offset != TimeSpan.Zero || assignmentExpiry < r.ExpiresAtUtc)))
            throw new DomainValidationException("FIELD_TEST_PLAN_RESPONSE_LIFETIME_INVALID");
        // There is no skew allowance: a reply issued one tick after now is rejected, as is one
        // expiring exactly at now.
        if (r.IssuedAtUtc > now)
            throw new DomainValidationException(ResponseIssuedInFuture);
        if (r.ExpiresAtUtc <= now)
            throw new DomainValidationException("FIELD_TEST_PLAN_RESPONSE_EXPIRED");
        // The returned copy holds the assignment as passed through SnapshotAssignment, not the
        // instance that was received.
        return r with { Assignment = r.Assignment is null ? null : FieldTestResultContract.SnapshotAssignment(r.Assignment) };
    }

    private static byte[] Bounded(byte[] bytes, int maximum) => bytes.Length > maximum ? throw Invalid() : bytes;
    private static void Exact(JsonElement node, params string[] names)
    {
        if (node.ValueKind != JsonValueKind.Object) throw Invalid();
        var seen = new HashSet<string>(names, StringComparer.Ordinal);
        // Remove fails for an unknown name or for a second occurrence; any names left over
        // afterwards are missing properties.
        foreach (var property in node.EnumerateObject()) if (!seen.Remove(property.Name)) throw Invalid();
        if (seen.Count != 0) throw Invalid();
    }
    private static bool Malformed(Exception e) => e is JsonException or InvalidOperationException or FormatException or OverflowException;
    private static DomainValidationException Invalid() => new("FIELD_TEST_PLAN_INVALID");
}

/// <summary>
/// Disallow makes System.Text.Json reject unknown members when it deserializes these records.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FieldTestAssignment(
    int SchemaVersion, Guid PlanId, int PlanRevision, string PlanSha256,
    Guid ReleaseId, Guid CandidateId, string SoftwareVersion, string ArtifactSha256,
    string StageId, IReadOnlyList<string> CaseIds);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FieldTestPrintObservation(
    Guid JobRef, ChildJobStatus? SystemState, int? SystemReportedImpressions, int? OperatorConfirmedSheets);
