/*
 * Validates the status reply for a submitted feedback report and turns it into UTF-8 JSON,
 * alongside records for queued feedback, receipts and outbox counts. Serialize always runs
 * Validate first and then enforces the byte limit, and every rejection throws the same domain
 * error.
 */
using System.Text.Json;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public sealed record UserFeedbackReceiptHistoryItem(UserFeedbackOutboxBinding Binding, UserFeedbackSubmission Submission, UserFeedbackReceipt Receipt);
public sealed record UserFeedbackOutboxStats(bool Enabled, long Pending, long Bytes);
public sealed record UserFeedbackProcessingStatus(UserFeedbackProcessing State, long IssueRevision, string? CandidateFixVersion);
public sealed record UserFeedbackStatusResponse(int SchemaVersion, Guid SubmissionId, string LookupHash, UserFeedbackReceipt? Receipt, UserFeedbackProcessingStatus? Processing);

public static class UserFeedbackStatusContract
{
    public const int MaximumResponseBytes = 2 * 1024;
    public static UserFeedbackStatusResponse Validate(UserFeedbackStatusResponse response, UserFeedbackLookupRequest expected)
    {
        if (response is null) throw Invalid();
        // The fields shared with a lookup reply are checked by rebuilding them as a
        // UserFeedbackLookupResponse and passing it to the lookup contract against the expected
        // request.
        UserFeedbackLookupContract.ValidateResponse(new UserFeedbackLookupResponse(response.SchemaVersion, response.SubmissionId, response.LookupHash, response.Receipt), expected);
        // A receipt and a processing status must be both present or both absent.
        if ((response.Receipt is null) != (response.Processing is null)) throw Invalid();
        if (response.Processing is { } status)
        {
            if (!Enum.IsDefined(status.State) || status.IssueRevision < 0 || status.State == UserFeedbackProcessing.Received && status.IssueRevision != 0 || status.State == UserFeedbackProcessing.AwaitingYourConfirmation &&
                (status.CandidateFixVersion is not { Length: > 0 and <= 40 } candidate || !System.Text.RegularExpressions.Regex.IsMatch(candidate, @"\A[0-9]{1,6}\.[0-9]{1,6}\.[0-9]{1,6}(\.[0-9]{1,6})?\z") || !Version.TryParse(candidate, out _)) || status.State != UserFeedbackProcessing.AwaitingYourConfirmation && status.CandidateFixVersion is not null) throw Invalid();
        }
        return response;
    }
    public static byte[] Serialize(UserFeedbackStatusResponse response, UserFeedbackLookupRequest expected)
    {
        // The size is measured on the encoded bytes, so the limit is 2048 UTF-8 bytes, not
        // characters.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(Validate(response, expected));
        if (bytes.Length > MaximumResponseBytes) throw Invalid();
        return bytes;
    }
    public static UserFeedbackStatusResponse Parse(byte[] utf8, UserFeedbackLookupRequest expected)
    {
        if (utf8.Length > MaximumResponseBytes) throw Invalid();
        try
        {
            using var document = JsonDocument.Parse(utf8);
            Exact(document.RootElement, "SchemaVersion", "SubmissionId", "LookupHash", "Receipt", "Processing");
            return Validate(JsonSerializer.Deserialize<UserFeedbackStatusResponse>(utf8)!, expected);
        }
        catch (JsonException) { throw Invalid(); }
    }
    static void Exact(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object) throw Invalid();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject()) if (!names.Contains(property.Name, StringComparer.Ordinal) || !seen.Add(property.Name)) throw Invalid();
        if (seen.Count != names.Length) throw Invalid();
    }
    /// <summary>
    /// All failures share this one code, so callers cannot tell which check failed.
    /// </summary>
    static DomainValidationException Invalid() => new("FEEDBACK_STATUS_INVALID");
}

public sealed record UserFeedbackRequest(ActivationProofRequest Proof, Guid GrantId, string ConsentVersion, UserFeedbackSubmission Submission);
public sealed record UserFeedbackReceipt(int SchemaVersion, Guid SubmissionId, Guid ReceiptId, string RequestHash, DateTimeOffset ReceivedAtUtc);
