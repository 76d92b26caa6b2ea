/*
 * Validates user feedback submissions, and the follow-up requests and receipts that confirm them,
 * and throws a DomainValidationException with a fixed code on any rejection. Parse checks the raw
 * JSON's size, shape and exact field set, then deserializes it, and Snapshot enforces the value
 * rules. Serialize and RequestHash both go through Snapshot, so a hash is only ever computed over
 * validated, size-checked JSON. A follow-up receipt is accepted only when its hash equals the one
 * recomputed from the request it confirms.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.Security.Cryptography;

using PrintSplitter.Domain;

namespace PrintSplitter.Application;

/// <summary>Canonical untrusted product feedback submission.</summary>
public static class UserFeedbackContract
{
    /// <summary>
    /// The same limit bounds the input Parse accepts and the output Serialize produces.
    /// </summary>
    public const int MaximumJsonBytes=4096;
    /// <summary>
    /// Names are compared ordinally, so a field spelled with different casing counts as unknown.
    /// </summary>
    private static readonly HashSet<string>Fields=new(StringComparer.Ordinal)
    {"SchemaVersion","SubmissionId","SoftwareVersion","Area","Actions","Expected","Observed","DiagnosticEventId"};
    private static readonly System.Text.Json.JsonSerializerOptions Options=new()
    {MaxDepth=4,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};
    /// <summary>
    /// Returns a copy whose Actions is a read-only wrapper over a fresh array, so later changes to
    /// the caller's list cannot alter the validated value. A null item fails the first test because
    /// null is not equal to 1.
    /// </summary>
    public static UserFeedbackSubmission Snapshot(UserFeedbackSubmission item)
    {
        if(item?.SchemaVersion!=1||item.SubmissionId==Guid.Empty||item.SoftwareVersion==null||
            item.SoftwareVersion.Length>32||!Version.TryParse(item.SoftwareVersion,out _)||
            !Enum.IsDefined(item.Area)||!Enum.IsDefined(item.Expected)||!Enum.IsDefined(item.Observed)||
            item.Actions==null||item.Actions.Count<1||item.Actions.Count>16||
            item.DiagnosticEventId==Guid.Empty) throw Invalid();
        // Count and enum checks are repeated on the copied array, so the rules hold for the
        // collection that is actually kept.
        var actions=item.Actions.ToArray();
        if(actions.Length<1||actions.Length>16||actions.Any(action=>!Enum.IsDefined(action)))
            throw Invalid();
        return item with{Actions=new ReadOnlyCollection<FeedbackAction>(actions)};
    }
    public static UserFeedbackSubmission Parse(ReadOnlySpan<byte>utf8)
    {
        // Empty or oversized input is rejected before any parsing work.
        if(utf8.Length>MaximumJsonBytes||utf8.Length==0) throw Invalid();
        try
        {
            using var document=System.Text.Json.JsonDocument.Parse(utf8.ToArray(),
                new System.Text.Json.JsonDocumentOptions{MaxDepth=4});
            if(document.RootElement.ValueKind!=System.Text.Json.JsonValueKind.Object) throw Invalid();
            // The document parser keeps duplicate keys, so Add returning false catches them: a
            // second "Area" key fails here. SetEquals then rejects any object with a field
            // missing.
            HashSet<string>names=new(StringComparer.Ordinal);
            foreach(var property in document.RootElement.EnumerateObject())
                if(!Fields.Contains(property.Name)||!names.Add(property.Name)) throw Invalid();
            if(!names.SetEquals(Fields)) throw Invalid();
            // The bytes are deserialized again with Options, and the result is still passed
            // through Snapshot for the value rules.
            return Snapshot(System.Text.Json.JsonSerializer.Deserialize<UserFeedbackSubmission>(utf8,Options)!);
        }
        catch(System.Text.Json.JsonException){throw Invalid();}
        catch(NotSupportedException){throw Invalid();}
    }
    public static byte[]Serialize(UserFeedbackSubmission item)
    {
        var bytes=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(Snapshot(item),Options);
        if(bytes.Length>MaximumJsonBytes) throw Invalid();
        return bytes;
    }
    public static string RequestHash(UserFeedbackSubmission item)
    {
        // The fixed prefix separates this hash from hashes of the same bytes used for other
        // purposes. The result is 64 uppercase hex characters.
        var envelope=System.Text.Encoding.UTF8.GetBytes("printsplitter-feedback-submission-v1\n");
        var bytes=Serialize(item);
        return Convert.ToHexString(SHA256.HashData(envelope.Concat(bytes).ToArray()));
    }
    private static DomainValidationException Invalid()=>new("FEEDBACK_CONTRACT_INVALID");
}

/// <summary>Authenticated opt-in follow-up for an exact feedback submission.</summary>
public sealed record UserFeedbackFollowupRequest(ActivationProofRequest Proof,Guid GrantId,
    string ConsentVersion,Guid SubmissionId,Guid ReceiptId,Guid FollowupId,long IssueRevision,
    string TestedVersion,UserFeedbackFollowupOutcome Outcome);

public sealed record UserFeedbackFollowupReceipt(int SchemaVersion,Guid FollowupId,
    string RequestHash,DateTimeOffset ReceivedAtUtc);

public static class UserFeedbackFollowupContract
{
    public const int MaximumRequestBytes=4096;
    public const int MaximumReceiptBytes=1024;
    public static UserFeedbackFollowupRequest Snapshot(UserFeedbackFollowupRequest request)
    {
        ValidateBusiness(request);
        // The lookup snapshot is run only to validate the grant, consent and submission fields,
        // and its result is discarded.
        UserFeedbackLookupContract.Snapshot(new UserFeedbackLookupRequest(request.Proof,request.GrantId,
            request.ConsentVersion,request.SubmissionId));
        return request;
    }
    private static void ValidateBusiness(UserFeedbackFollowupRequest request)
    {
        if(request==null) throw Invalid();
        // The hash is called only for its validation and the value is discarded.
        _=UserFeedbackLookupContract.RequestHash(request.GrantId,request.ConsentVersion,request.SubmissionId);
        if(request.ReceiptId==Guid.Empty||request.FollowupId==Guid.Empty||request.IssueRevision<0||
            !Enum.IsDefined(request.Outcome)||request.TestedVersion is not{Length:>0}version||
            version.Length>40||
            !System.Text.RegularExpressions.Regex.IsMatch(version,
                @"\A[0-9]{1,6}\.[0-9]{1,6}\.[0-9]{1,6}(\.[0-9]{1,6})?\z")||
            !Version.TryParse(version,out _))
            throw Invalid();
    }
    public static string RequestHash(UserFeedbackFollowupRequest request)
    {
        ValidateBusiness(request);
        // Proof is left out of the hashed fields, so the hash depends only on the listed values
        // and the operation tag.
        return Convert.ToHexString(SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {operation="authenticated-feedback-followup-v1",request.GrantId,request.ConsentVersion,
            request.SubmissionId,request.ReceiptId,request.FollowupId,request.IssueRevision,
            request.TestedVersion,request.Outcome})));
    }
    public static byte[]SerializeRequest(UserFeedbackFollowupRequest request)
    {
        var bytes=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(Snapshot(request));
        if(bytes.Length>MaximumRequestBytes) throw Invalid(); return bytes;
    }
    public static UserFeedbackFollowupReceipt ValidateReceipt(UserFeedbackFollowupReceipt receipt,
        UserFeedbackFollowupRequest expected)
    {
        // The hash comparison is ordinal and case-sensitive, so a lowercase copy of the hash
        // fails. The receive time must carry a zero offset and be later than the Unix epoch.
        if(receipt==null||receipt.SchemaVersion!=1||receipt.FollowupId!=expected.FollowupId||
            receipt.RequestHash!=RequestHash(expected)||receipt.ReceivedAtUtc.Offset!=TimeSpan.Zero||
            receipt.ReceivedAtUtc<=DateTimeOffset.UnixEpoch)
            throw Invalid();
        return receipt;
    }
    public static byte[]SerializeReceipt(UserFeedbackFollowupReceipt receipt,
        UserFeedbackFollowupRequest expected)
    {
        // Only a receipt that has passed validation against its request is serialized.
        var bytes=System.Text.Json.JsonSerializer
            .SerializeToUtf8Bytes(ValidateReceipt(receipt,expected));
        if(bytes.Length>MaximumReceiptBytes) throw Invalid(); return bytes;
    }
    public static UserFeedbackFollowupReceipt ParseReceipt(byte[]utf8,UserFeedbackFollowupRequest expected)
    {
        if(utf8.Length>MaximumReceiptBytes) throw Invalid();
        try
        {
            using var document=System.Text.Json.JsonDocument.Parse(utf8);
            Exact(document.RootElement,"SchemaVersion","FollowupId","RequestHash","ReceivedAtUtc");
            return ValidateReceipt(System.Text.Json.JsonSerializer.Deserialize<UserFeedbackFollowupReceipt>(utf8)!,expected);
        }
        catch(System.Text.Json.JsonException) { throw Invalid(); }
    }
    /// <summary>
    /// Requires an object in which each listed name appears exactly once and no other name appears.
    /// When the listed names are distinct, the final count check means all of them were present.
    /// </summary>
    private static void Exact(System.Text.Json.JsonElement node,params string[]names)
    {
        if(node.ValueKind!=System.Text.Json.JsonValueKind.Object) throw Invalid();
        HashSet<string>seen=new(StringComparer.Ordinal);
        foreach(var property in node.EnumerateObject())
            if(!names.Contains(property.Name,StringComparer.Ordinal)||!seen.Add(property.Name)) throw Invalid();
        if(seen.Count!=names.Length) throw Invalid();
    }
    private static DomainValidationException Invalid()=>new("FEEDBACK_FOLLOWUP_INVALID");
}

/// <summary>Follow-up state of one feedback receipt within an issue.</summary>
public sealed record UserFeedbackFollowupEntry(Guid FollowupId,long IssueRevision,string TestedVersion,
    UserFeedbackFollowupOutcome Outcome,DateTimeOffset ReceivedAtUtc);
