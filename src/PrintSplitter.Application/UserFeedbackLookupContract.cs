/*
 * Builds and checks the request and response for looking up submitted feedback, and rejects every
 * bad shape with one FEEDBACK_LOOKUP_INVALID error. Serializing either side validates it first and
 * caps the UTF-8 JSON at 2048 bytes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public sealed record UserFeedbackLookupRequest(ActivationProofRequest Proof,Guid GrantId,string ConsentVersion,Guid SubmissionId);
public sealed record UserFeedbackLookupResponse(int SchemaVersion,Guid SubmissionId,string LookupHash,UserFeedbackReceipt? Receipt);
public static class UserFeedbackLookupContract
{
    public const int MaximumRequestBytes=2048; public const int MaximumResponseBytes=2048;
    /// <summary>
    /// Hashes the UTF-8 JSON of the operation tag, grantId, consentVersion and submissionId in that
    /// order, so renaming or reordering these properties changes every hash; the result is 64
    /// uppercase hex characters.
    /// </summary>
    public static string RequestHash(Guid grantId,string consentVersion,Guid submissionId)
    { ValidateBinding(grantId,consentVersion,submissionId); var payload=JsonSerializer.SerializeToUtf8Bytes(new{operation="authenticated-feedback-lookup-v1",grantId,consentVersion,submissionId}); return Convert.ToHexString(SHA256.HashData(payload)); }
    /// <summary>
    /// Base64 lengths are capped before decoding; a 64-byte signature is 88 characters, under the
    /// 128 cap. Malformed Base64 maps to the same error, and the same request instance is returned.
    /// </summary>
    public static UserFeedbackLookupRequest Snapshot(UserFeedbackLookupRequest request) { if(request?.Proof is null || request.Proof.ChallengeId==Guid.Empty || request.Proof.PublicKeyBase64 is not {Length:>0 and <=256} || request.Proof.SignatureBase64 is not {Length:>0 and <=128}) throw Invalid(); ValidateBinding(request.GrantId,request.ConsentVersion,request.SubmissionId); try { var key=Convert.FromBase64String(request.Proof.PublicKeyBase64); var signature=Convert.FromBase64String(request.Proof.SignatureBase64); if(key.Length==0 || signature.Length!=64) throw Invalid(); } catch(FormatException) { throw Invalid(); } return request; }
    public static byte[] SerializeRequest(UserFeedbackLookupRequest request) { var data=JsonSerializer.SerializeToUtf8Bytes(Snapshot(request)); if(data.Length>MaximumRequestBytes) throw Invalid(); return data; }
    /// <summary>
    /// The lookup hash is recomputed from the expected request rather than taken from the response.
    /// A response with no receipt passes once these header checks hold.
    /// </summary>
    public static UserFeedbackLookupResponse ValidateResponse(UserFeedbackLookupResponse response,UserFeedbackLookupRequest expected)
    { expected=Snapshot(expected); if(response is null || response.SchemaVersion!=1 || response.SubmissionId!=expected.SubmissionId || response.LookupHash!=RequestHash(expected.GrantId,expected.ConsentVersion,expected.SubmissionId)) throw Invalid();
      // Lowercase hex fails here; the receipt's RequestHash is checked for form only and is not
      // compared with the lookup hash.
      if(response.Receipt is {} receipt) { if(receipt.SchemaVersion!=1 || receipt.SubmissionId!=expected.SubmissionId || receipt.ReceiptId==Guid.Empty || receipt.ReceivedAtUtc.Offset!=TimeSpan.Zero || receipt.ReceivedAtUtc<=DateTimeOffset.UnixEpoch || receipt.RequestHash is not {Length:64} || receipt.RequestHash.Any(c=>c is not ((>='0' and <='9') or (>='A' and <='F')))) throw Invalid(); }
      return response; }
    public static byte[] SerializeResponse(UserFeedbackLookupResponse response,UserFeedbackLookupRequest expected) { var data=JsonSerializer.SerializeToUtf8Bytes(ValidateResponse(response,expected)); if(data.Length>MaximumResponseBytes) throw Invalid(); return data; }
    /// <summary>
    /// consentVersion must be 1 to 80 characters and contain at least one non-whitespace character.
    /// </summary>
    private static void ValidateBinding(Guid grantId,string consentVersion,Guid submissionId) { if(grantId==Guid.Empty || submissionId==Guid.Empty || string.IsNullOrWhiteSpace(consentVersion) || consentVersion.Length>80) throw Invalid(); }
    public static UserFeedbackLookupResponse ParseResponse(byte[] utf8,UserFeedbackLookupRequest expected)
    { if(utf8.Length>MaximumResponseBytes) throw Invalid();
      try { using var document=JsonDocument.Parse(utf8); ExactFields(document.RootElement,"SchemaVersion","SubmissionId","LookupHash","Receipt"); return ValidateResponse(JsonSerializer.Deserialize<UserFeedbackLookupResponse>(utf8)!,expected); }
      catch(JsonException) { throw Invalid(); } }
    private static void ExactFields(JsonElement node,params string[] fields) { if(node.ValueKind!=JsonValueKind.Object) throw Invalid(); var seen=new HashSet<string>(StringComparer.Ordinal); foreach(var property in node.EnumerateObject()) if(Array.IndexOf(fields,property.Name)<0 || !seen.Add(property.Name)) throw Invalid(); if(seen.Count!=fields.Length) throw Invalid(); }
    private static DomainValidationException Invalid()=>new("FEEDBACK_LOOKUP_INVALID");
}
/// <summary>
/// Record equality compares all four fields, which the uploader's binding mismatch check relies on;
/// ConsentGeneration defaults to Guid.Empty.
/// </summary>
public sealed record UserFeedbackOutboxBinding(string DeviceKeyHash,Guid GrantId,string ConsentVersion,Guid ConsentGeneration=default);
public sealed record UserFeedbackOutboxItem(UserFeedbackOutboxBinding Binding,UserFeedbackSubmission Submission,int Attempts);
