/*
 * Checks a follow-up history returned for an earlier feedback submission, then serializes it
 * within a byte limit, and defines the records that carry a pending follow-up and its receipt.
 * Validate first passes the envelope fields through the lookup contract's response check against
 * the expected request, then applies the follow-up rules to the entries. Serialize runs Validate
 * before encoding, so invalid data is never serialized.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

/// <summary>
/// Entries allows null elements so that Validate can reject them explicitly rather than fail during
/// binding.
/// </summary>
public sealed record UserFeedbackFollowupHistory(
    int SchemaVersion,
    Guid SubmissionId,
    string LookupHash,
    UserFeedbackReceipt? Receipt,
    UserFeedbackFollowupEntry?[] Entries);

public static class UserFeedbackFollowupHistoryContract
{
    public const int MaximumResponseBytes = 16384;

    /// <summary>
    /// Throws on the first broken rule and otherwise returns the response holding the validated
    /// copy of the entry array.
    /// </summary>
    public static UserFeedbackFollowupHistory Validate(
        UserFeedbackFollowupHistory response,
        UserFeedbackLookupRequest expected)
    {
        if (response is null || response.Entries is null) throw Invalid();

        var entries = response.Entries.ToArray();

        // Reuse exact lookup success/error decoding for the envelope.  No
        // terminal state is created by the follow-up contract.
        _ = UserFeedbackLookupContract.ValidateResponse(
            new UserFeedbackLookupResponse(
                response.SchemaVersion,
                response.SubmissionId,
                response.LookupHash,
                response.Receipt),
            expected);

        // An entry list needs a receipt, so entries without one are rejected. The list may hold at
        // most 32 entries, and duplicate follow-up ids are rejected.
        if (entries.Length > 32
            || (response.Receipt is null && entries.Length != 0)
            || entries.Select(e => e?.FollowupId).Distinct().Count() != entries.Length)
        {
            throw Invalid();
        }

        foreach (var entry in entries)
        {
            // ReceivedAtUtc must carry a zero offset and be later than the Unix epoch. A value
            // with a +02:00 offset fails even when it names the same instant.
            if (entry is null || entry.FollowupId == Guid.Empty || entry.IssueRevision < 0
                || !Enum.IsDefined(entry.Outcome)
                || entry.ReceivedAtUtc.Offset != TimeSpan.Zero
                || entry.ReceivedAtUtc <= DateTimeOffset.UnixEpoch)
            {
                throw Invalid();
            }
            var v = entry.TestedVersion;
            if (v is null || v.Length is < 1 or > 40
                || !Regex.IsMatch(v, @"\A[0-9]{1,6}\.[0-9]{1,6}\.[0-9]{1,6}(\.[0-9]{1,6})?\z")
                || !Version.TryParse(v, out _))
            {
                throw Invalid();
            }
        }

        // Returning the copy means later edits to the caller's array cannot change what was
        // validated.
        return response with { Entries = entries };
    }

    public static byte[] Serialize(UserFeedbackFollowupHistory response, UserFeedbackLookupRequest expected)
    {
        // The size is checked after encoding, so a valid history whose UTF-8 JSON exceeds 16384
        // bytes still throws.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(Validate(response, expected));
        if (bytes.Length > MaximumResponseBytes) throw Invalid();
        return bytes;
    }

    public static UserFeedbackFollowupHistory Parse(byte[] utf8, UserFeedbackLookupRequest expected)
    {
        if (utf8.Length > MaximumResponseBytes) throw Invalid();
        try
        {
            using var document = JsonDocument.Parse(utf8);
            Exact(document.RootElement, "SchemaVersion", "SubmissionId", "LookupHash", "Receipt", "Entries");
            return Validate(JsonSerializer.Deserialize<UserFeedbackFollowupHistory>(utf8)!, expected);
        }
        catch (JsonException) { throw Invalid(); }
    }

    private static void Exact(JsonElement element, params string[] fields)
    {
        if (element.ValueKind != JsonValueKind.Object) throw Invalid();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!fields.Contains(property.Name, StringComparer.Ordinal) || !seen.Add(property.Name)) throw Invalid();
        }
        if (seen.Count != fields.Length) throw Invalid();
    }

    /// <summary>
    /// Every failure uses this single error code, so callers cannot tell which rule failed.
    /// </summary>
    private static DomainValidationException Invalid() =>
        new("FEEDBACK_FOLLOWUP_HISTORY_INVALID");
}

public sealed record UserFeedbackFollowupBusiness(
    UserFeedbackReceipt OriginalReceipt,
    Guid FollowupId,
    long IssueRevision,
    string TestedVersion,
    UserFeedbackFollowupOutcome Outcome)
{
    // Deliberately exclude device/install identifiers: recovery may run in a new install.
    public UserFeedbackFollowupRequest ForHash(UserFeedbackOutboxBinding binding) => new(
        null,
        binding.GrantId,
        binding.ConsentVersion,
        OriginalReceipt.SubmissionId,
        OriginalReceipt.ReceiptId,
        FollowupId,
        IssueRevision,
        TestedVersion,
        Outcome);
}

/// <summary>
/// Paused defaults to false. Attempts and ExpiresAtUtc travel with the binding and business data of
/// a queued follow-up.
/// </summary>
public sealed record UserFeedbackFollowupOutboxItem(
    UserFeedbackOutboxBinding Binding,
    UserFeedbackFollowupBusiness Business,
    int Attempts,
    DateTimeOffset ExpiresAtUtc,
    bool Paused = false);

/// <summary>
/// Pairs the sent business data with the receipt returned for it.
/// </summary>
public sealed record UserFeedbackFollowupLocalReceipt(
    UserFeedbackFollowupBusiness Business,
    UserFeedbackFollowupReceipt Receipt);
