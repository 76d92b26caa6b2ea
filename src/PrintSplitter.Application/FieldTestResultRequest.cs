/*
 * Validates an upload request for one field-test result and serializes it. Binding derives the
 * outbox binding from the request's activation proof and consent fields. Snapshot, RequestHash and
 * Serialize all call Binding first, so a malformed proof fails every path with the same
 * FIELD_TEST_TRANSPORT_INVALID error.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public sealed record FieldTestResultRequest(ActivationProofRequest Proof,Guid GrantId,string ConsentVersion,Guid ConsentGeneration,FieldTestResultSubmission Submission);

public static class FieldTestResultTransportContract{public const int MaximumRequestBytes=6*1024;
 private static DomainValidationException Invalid()=>new("FIELD_TEST_TRANSPORT_INVALID");
 /// <summary>
 /// The key and signature lengths are checked as base64 text before decoding. The signature must
 /// then decode to exactly 64 bytes, which is 88 base64 characters with padding. The device key
 /// hash is the uppercase hex SHA-256 of the decoded key bytes. A FormatException from bad base64
 /// is turned into the same transport error.
 /// </summary>
 public static FieldTestOutboxBinding Binding(FieldTestResultRequest request){if(request?.Proof is null||request.Proof.ChallengeId==Guid.Empty||request.Proof.PublicKeyBase64 is not {Length:>0 and<=256}||request.Proof.SignatureBase64 is not {Length:>0 and<=128})throw Invalid();try{var key=Convert.FromBase64String(request.Proof.PublicKeyBase64);if(key.Length==0||Convert.FromBase64String(request.Proof.SignatureBase64).Length!=64)throw Invalid();return FieldTestOutboxContract.Validate(new FieldTestOutboxBinding(Convert.ToHexString(SHA256.HashData(key)),request.GrantId,request.ConsentVersion,request.ConsentGeneration));}catch(FormatException){throw Invalid();}}
 public static FieldTestResultRequest Snapshot(FieldTestResultRequest request){Binding(request);return request with{Submission=FieldTestResultContract.Snapshot(request.Submission)};}
 public static string RequestHash(FieldTestResultRequest request)=>FieldTestOutboxContract.RequestHash(Binding(request),request.Submission);
 /// <summary>
 /// The limit is 6144 bytes of UTF-8 JSON. It is measured on the serialized snapshot, not on the
 /// caller's request.
 /// </summary>
 public static byte[] Serialize(FieldTestResultRequest request){var bytes=JsonSerializer.SerializeToUtf8Bytes(Snapshot(request));if(bytes.Length>MaximumRequestBytes)throw Invalid();return bytes;}
 private static void Exact(JsonElement node,params string[] names){if(node.ValueKind!=JsonValueKind.Object)throw Invalid();var allowed=new HashSet<string>(names,StringComparer.Ordinal);foreach(var p in node.EnumerateObject()) if(!allowed.Remove(p.Name))throw Invalid();if(allowed.Count!=0)throw Invalid();}
}
