/*
 * Checks that a queued field-test result is tied to a well-formed device key hash, grant and
 * consent, and derives a SHA-256 request hash from that binding plus the result's own hash. A
 * server receipt is accepted only if it parses strictly and repeats that hash. ParseReceipt bounds
 * and shape-checks the JSON and passes the receipt to ValidateReceipt, which recomputes
 * RequestHash, which calls Validate. Every failure raises the same error code.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public sealed record FieldTestOutboxStats(bool Enabled, long Pending, long Bytes, long ExpiredWithoutReceipt);
public static class FieldTestOutboxContract {
    public static FieldTestOutboxBinding Validate(FieldTestOutboxBinding binding) {
        // DeviceKeyHash must be exactly 64 uppercase hex characters, so lowercase hex is rejected.
        if (binding is null || binding.DeviceKeyHash?.Length is not 64 || binding.DeviceKeyHash.Any(c=>c is not ((>='0' and <='9') or (>='A' and <='F'))) ||
            binding.GrantId==Guid.Empty || binding.ConsentGeneration==Guid.Empty || binding.ConsentVersion is not { Length: >0 and <=80 } || binding.ConsentVersion.Any(c=>!(char.IsAsciiLetterOrDigit(c)||c is '-'or '.'or '_'))) throw Invalid();
        return binding;
    }
    public static string RequestHash(FieldTestOutboxBinding binding, FieldTestResultSubmission result) {
        Validate(binding);
        // The anonymous object's members set the serialized JSON, so renaming or reordering them
        // changes every hash.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { operation="authenticated-field-test-v1",binding.DeviceKeyHash,binding.GrantId,binding.ConsentVersion,binding.ConsentGeneration,resultHash=FieldTestResultContract.RequestHash(result)})));
    }
    public static FieldTestReceipt ValidateReceipt(FieldTestOutboxBinding binding, FieldTestResultSubmission result, FieldTestReceipt receipt) {
        // A receipt time with a +01:00 offset fails even for the same instant, and the hash is
        // recomputed, never taken from the receipt.
        if (receipt is null || receipt.SchemaVersion!=1 || receipt.ResultId!=result.ResultId || receipt.ReceiptId==Guid.Empty || receipt.ReceivedAtUtc.Offset!=TimeSpan.Zero || receipt.ReceivedAtUtc<=DateTimeOffset.UnixEpoch || receipt.RequestHash!=RequestHash(binding,result)) throw Invalid();
        return receipt;
    }
    public static FieldTestReceipt ParseReceipt(ReadOnlySpan<byte> utf8, FieldTestOutboxBinding binding, FieldTestResultSubmission result) {
        // Empty input, or input over 1024 bytes, is rejected before parsing.
        if (utf8.Length is > 1024 or 0) throw Invalid();
        // Malformed JSON or a mistyped value throws JsonException, which maps to the same error.
        try {
            using var doc = JsonDocument.Parse(utf8.ToArray(), new(){MaxDepth=2});
            var keys = new HashSet<string>(StringComparer.Ordinal){ "SchemaVersion","ResultId","ReceiptId","RequestHash","ReceivedAtUtc" };
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw Invalid();
            // An unknown or repeated name fails the Remove, and names left afterwards mean a
            // missing field.
            foreach (JsonProperty p in doc.RootElement.EnumerateObject()) if (!keys.Remove(p.Name)) throw Invalid();
            if (keys.Count != 0) throw Invalid();
            return ValidateReceipt(binding,result,JsonSerializer.Deserialize<FieldTestReceipt>(doc.RootElement)!);
        } catch (JsonException) { throw Invalid(); }
    }
    static DomainValidationException Invalid() => new("FIELD_TEST_BINDING_OR_RECEIPT_INVALID");
}
public sealed record FieldTestPlanRequest(ActivationProofRequest Proof, Guid RequestId, Guid GrantId, string ConsentVersion, Guid ConsentGeneration);
/// <summary>
/// ExecutionAuthorized is false when not given.
/// </summary>
public sealed record FieldTestPlanResponse(int SchemaVersion, Guid RequestId, string RequestHash, DateTimeOffset IssuedAtUtc, DateTimeOffset ExpiresAtUtc, FieldTestAssignment Assignment, DateTimeOffset? AssignmentExpiresAtUtc, bool ExecutionAuthorized=false);
