/*
 * Parses and cross-checks server acknowledgments for a diagnostic batch of one to five events, and
 * never performs an upload. Parse accepts only a small JSON object with a single acceptedEventIds
 * array of distinct non-empty GUID strings, and it keeps a copy of the raw body. Snapshot parses
 * that stored body again and requires its ids, the receipt's ids and the caller's expected ids to
 * be the same set. It then records the body with its SHA-256 hex digest under a freshly generated
 * receipt id.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public sealed record DiagnosticAcknowledgment(
    Guid ReceiptId,
    DateTimeOffset ReceivedAtUtc,
    IReadOnlyList<Guid> ExpectedEventIds,
    byte[] ResponseBody,
    string ResponseSha256);

/// <summary>
/// Bounded acknowledgment evidence for a diagnostic batch.
/// The host never owns a triggerable upload.
/// </summary>
public static class DiagnosticAcknowledgmentContract
{
    public const int MaximumBytes = 1024;

    public static DiagnosticBatchReceipt Parse(ReadOnlySpan<byte> body)
    {
        // Two bytes is the smallest possible JSON object, {}.
        if (body.Length is < 2 or > MaximumBytes)
        {
            throw new DomainValidationException("DIAGNOSTIC_ACK_INVALID");
        }
        try
        {
            // A depth of 4 leaves room for the object, the array and its string elements.
            using var document = JsonDocument.Parse(
                body.ToArray(),
                new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                // Shape failures throw JsonException so that a single catch maps them to the
                // domain error.
                throw new JsonException();
            }
            var properties = root.EnumerateObject().ToArray();
            // The only property allowed is exactly acceptedEventIds, matched case-sensitively, and
            // its value must be an array.
            if (properties.Length != 1 ||
                properties[0].Name != "acceptedEventIds" ||
                properties[0].Value.ValueKind != JsonValueKind.Array)
            {
                throw new JsonException();
            }
            var ids = new List<Guid>();
            foreach (var element in properties[0].Value.EnumerateArray())
            {
                // The Count == 5 test rejects a sixth id, so the array holds at most five.
                if (element.ValueKind != JsonValueKind.String ||
                    !element.TryGetGuid(out var id) ||
                    id == Guid.Empty ||
                    ids.Contains(id) ||
                    ids.Count == 5)
                {
                    throw new JsonException();
                }
                ids.Add(id);
            }
            // An empty array is rejected, so every receipt names at least one event.
            if (ids.Count == 0)
            {
                throw new JsonException();
            }
            return new DiagnosticBatchReceipt(ids.ToArray())
            {
                ResponseBody = body.ToArray()
            };
        }
        catch (JsonException)
        {
            throw new DomainValidationException("DIAGNOSTIC_ACK_INVALID");
        }
    }

    public static DiagnosticAcknowledgment Snapshot(
        IReadOnlyList<Guid> expected,
        DiagnosticBatchReceipt receipt,
        DateTimeOffset now)
    {
        // Both inputs are materialized into arrays first, so the values that are checked are also
        // the ones stored.
        var expectedIds = expected.ToArray();
        var body = receipt.ResponseBody?.ToArray();
        if (expectedIds.Length is < 1 or > 5 ||
            expectedIds.Any(id => id == Guid.Empty) ||
            expectedIds.Distinct().Count() != expectedIds.Length ||
            body is null)
        {
            throw new DomainValidationException("DIAGNOSTIC_ACK_EVIDENCE_REQUIRED");
        }
        // The stored body is parsed again instead of trusting AcceptedEventIds, so the body and
        // the receipt's ids must agree.
        var parsed = Parse(body);
        // The expected ids are distinct, so an equal count plus set equality means an exact match:
        // with expected [a, b], a receipt of [a, a] fails because b is missing.
        if (receipt.AcceptedEventIds is null ||
            receipt.AcceptedEventIds.Count != expectedIds.Length ||
            !expectedIds.ToHashSet().SetEquals(receipt.AcceptedEventIds) ||
            !expectedIds.ToHashSet().SetEquals(parsed.AcceptedEventIds))
        {
            throw new DomainValidationException("DIAGNOSTIC_ACK_MISMATCH");
        }
        // The offset of now is not checked here, and it is stored as received.
        return new DiagnosticAcknowledgment(
            Guid.NewGuid(),
            now,
            expectedIds,
            body,
            Convert.ToHexString(SHA256.HashData(body)));
    }
}
