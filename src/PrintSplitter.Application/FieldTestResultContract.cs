/*
 * Validates field-test assignments and result submissions, binds each result to the assignment it
 * must match, and converts both to and from size-limited UTF-8 JSON. Parsing checks the byte
 * length first, then uses a JsonDocument pass to require exactly the expected property names, then
 * deserializes and validates again through the snapshot methods. Serialization always validates
 * before writing and rejects output over the size limit. Every rejection uses one
 * DomainValidationException code, so callers cannot tell which check failed. The request hash is
 * taken over the serialized result, so it gets the same validation and size limit.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

/// <summary>Exact run-owned result submitted by the native reproducible-field-test helper, with no receipt, log, signing, bootstrap, or path authority.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FieldTestResultSubmission(int SchemaVersion,Guid ResultId,Guid RunId,Guid PlanId,int PlanRevision,string PlanSha256,Guid ReleaseId,Guid CandidateId,string SoftwareVersion,string ArtifactSha256,string StageId,string CaseId,int Attempt,FieldTestOutcome Outcome,long DurationMilliseconds,DiagnosticErrorCode? ErrorCode,Guid? DiagnosticEventId,FieldTestPrintObservation? Printing);

public static class FieldTestResultContract
{
    /// <summary>
    /// The two byte limits apply to UTF-8 JSON text, and MaximumCases caps how many entries CaseIds
    /// may hold.
    /// </summary>
    public const int MaximumResultBytes=4096,MaximumAssignmentBytes=12288,MaximumCases=64;
    public static FieldTestAssignment SnapshotAssignment(FieldTestAssignment assignment)
    {
        if(assignment is null||assignment.SchemaVersion!=1||assignment.PlanId==Guid.Empty||assignment.PlanRevision is<1 or>1000000||!Hash(assignment.PlanSha256)||assignment.ReleaseId==Guid.Empty||assignment.CandidateId==Guid.Empty||!Version(assignment.SoftwareVersion)||!Hash(assignment.ArtifactSha256)||!Identifier(assignment.StageId)||assignment.CaseIds is null||assignment.CaseIds.Count is<1 or>MaximumCases) throw Invalid();
        // ToArray copies the case list, so later changes to the caller's collection cannot reach
        // the returned assignment.
        var ids=assignment.CaseIds.ToArray();
        // Duplicates are found by ordinal comparison, so ["A","A"] gives a distinct count of 1
        // against a length of 2 and is rejected.
        if(ids.Any(id=>!Identifier(id))||ids.Distinct(StringComparer.Ordinal).Count()!=ids.Length) throw Invalid();
        // A copy of the record is returned with a read-only wrapper around the private array; all
        // other members are unchanged.
        return assignment with{CaseIds=new ReadOnlyCollection<string>(ids)};
    }
    public static FieldTestResultSubmission Snapshot(FieldTestResultSubmission result)
    {
        // Validates without copying and returns the same instance. DiagnosticEventId may be null
        // but not Guid.Empty. Duration is capped at 86,400,000 ms, which is 24 hours. A Printing
        // object needs a non-empty JobRef and at least one of its three observations, with counts
        // between 0 and 2000.
        if(result is null||result.SchemaVersion!=1||result.ResultId==Guid.Empty||result.RunId==Guid.Empty||result.PlanId==Guid.Empty||result.PlanRevision is<1 or>1000000||!Hash(result.PlanSha256)||result.ReleaseId==Guid.Empty||result.CandidateId==Guid.Empty||!Version(result.SoftwareVersion)||!Hash(result.ArtifactSha256)||!Identifier(result.StageId)||!Identifier(result.CaseId)||result.Attempt is<1 or>1000||!Enum.IsDefined(result.Outcome)||result.DurationMilliseconds is<0 or>86_400_000||result.ErrorCode is {} error&&!Enum.IsDefined(error)||result.DiagnosticEventId==Guid.Empty||result.Printing is {}printing&&(printing.JobRef==Guid.Empty||(printing.SystemState is{}state&&!Enum.IsDefined(state))||printing.SystemReportedImpressions is<0 or>2000||printing.OperatorConfirmedSheets is<0 or>2000||(printing.SystemState is null&&printing.SystemReportedImpressions is null&&printing.OperatorConfirmedSheets is null))) throw Invalid();
        return result;
    }
    public static FieldTestResultSubmission Bind(FieldTestResultSubmission result,FieldTestAssignment expected)
    {
        // Both sides are validated before comparison, so a malformed assignment is rejected even
        // when its fields equal the result's.
        result=Snapshot(result);expected=SnapshotAssignment(expected);
        // Hashes are compared with ordinal equality, which is enough because Hash accepts only
        // uppercase hex.
        if(result.PlanId!=expected.PlanId||result.PlanRevision!=expected.PlanRevision||result.PlanSha256!=expected.PlanSha256||result.ReleaseId!=expected.ReleaseId||result.CandidateId!=expected.CandidateId||result.SoftwareVersion!=expected.SoftwareVersion||result.ArtifactSha256!=expected.ArtifactSha256||result.StageId!=expected.StageId||!expected.CaseIds.Contains(result.CaseId,StringComparer.Ordinal)) throw Invalid();
        return result;
    }
    /// <summary>
    /// Validation runs before serialization, and the size check runs on the finished bytes.
    /// </summary>
    public static byte[] SerializeAssignment(FieldTestAssignment assignment)=>Bounded(JsonSerializer.SerializeToUtf8Bytes(SnapshotAssignment(assignment),Options),MaximumAssignmentBytes);
    public static byte[] Serialize(FieldTestResultSubmission result)=>Bounded(JsonSerializer.SerializeToUtf8Bytes(Snapshot(result),Options),MaximumResultBytes);
    public static FieldTestAssignment ParseAssignment(ReadOnlySpan<byte>bytes)
    {
        // Empty or oversized input is rejected before any parsing.
        if(bytes.Length is>MaximumAssignmentBytes or 0) throw Invalid();
        // The JsonDocument pass rejects missing, extra or duplicate property names, which
        // deserialization alone would not all catch. Only the exception types listed in Malformed
        // become the contract error; exceptions of other types propagate.
        try{using var document=JsonDocument.Parse(bytes.ToArray(),new JsonDocumentOptions{MaxDepth=4});Exact(document.RootElement,AssignmentFields);return SnapshotAssignment(JsonSerializer.Deserialize<FieldTestAssignment>(bytes,Options));}catch(Exception error) when(Malformed(error)){throw Invalid();}
    }
    /// <summary>
    /// Parses and validates the submission on its own, then checks it against the assignment.
    /// </summary>
    public static FieldTestResultSubmission Parse(ReadOnlySpan<byte>bytes,FieldTestAssignment expected)=>Bind(ParseSubmission(bytes),expected);
    public static FieldTestResultSubmission ParseSubmission(ReadOnlySpan<byte>bytes)
    {
        if(bytes.Length is>MaximumResultBytes or 0) throw Invalid();
        // Exact has already ensured that Printing is present, so GetProperty succeeds. A null
        // value is allowed, and an object must have exactly the printing fields.
        try{using var document=JsonDocument.Parse(bytes.ToArray(),new JsonDocumentOptions{MaxDepth=4});Exact(document.RootElement,ResultFields);var printing=document.RootElement.GetProperty("Printing");if(printing.ValueKind!=JsonValueKind.Null)Exact(printing,PrintingFields);return Snapshot(JsonSerializer.Deserialize<FieldTestResultSubmission>(bytes,Options));}catch(Exception error) when(Malformed(error)){throw Invalid();}
    }
    /// <summary>
    /// The fixed prefix separates this hash from other SHA-256 uses. The result is 64 uppercase hex
    /// characters, and an invalid result throws instead of being hashed.
    /// </summary>
    public static string RequestHash(FieldTestResultSubmission result)=>Convert.ToHexString(SHA256.HashData("printsplitter-field-test-result-v1\n"u8.ToArray().Concat(Serialize(result)).ToArray()));
    /// <summary>
    /// MaxDepth 4 matches the JsonDocument limit, so both passes reject the same deep nesting.
    /// </summary>
    private static readonly JsonSerializerOptions Options=new(){MaxDepth=4,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
    /// <summary>
    /// Using nameof keeps these lists in step with renamed members, because Options sets no naming
    /// policy.
    /// </summary>
    private static readonly string[]AssignmentFields={nameof(FieldTestAssignment.SchemaVersion),nameof(FieldTestAssignment.PlanId),nameof(FieldTestAssignment.PlanRevision),nameof(FieldTestAssignment.PlanSha256),nameof(FieldTestAssignment.ReleaseId),nameof(FieldTestAssignment.CandidateId),nameof(FieldTestAssignment.SoftwareVersion),nameof(FieldTestAssignment.ArtifactSha256),nameof(FieldTestAssignment.StageId),nameof(FieldTestAssignment.CaseIds)},ResultFields={nameof(FieldTestResultSubmission.SchemaVersion),nameof(FieldTestResultSubmission.ResultId),nameof(FieldTestResultSubmission.RunId),nameof(FieldTestResultSubmission.PlanId),nameof(FieldTestResultSubmission.PlanRevision),nameof(FieldTestResultSubmission.PlanSha256),nameof(FieldTestResultSubmission.ReleaseId),nameof(FieldTestResultSubmission.CandidateId),nameof(FieldTestResultSubmission.SoftwareVersion),nameof(FieldTestResultSubmission.ArtifactSha256),nameof(FieldTestResultSubmission.StageId),nameof(FieldTestResultSubmission.CaseId),nameof(FieldTestResultSubmission.Attempt),nameof(FieldTestResultSubmission.Outcome),nameof(FieldTestResultSubmission.DurationMilliseconds),nameof(FieldTestResultSubmission.ErrorCode),nameof(FieldTestResultSubmission.DiagnosticEventId),nameof(FieldTestResultSubmission.Printing)},PrintingFields={nameof(FieldTestPrintObservation.JobRef),nameof(FieldTestPrintObservation.SystemState),nameof(FieldTestPrintObservation.SystemReportedImpressions),nameof(FieldTestPrintObservation.OperatorConfirmedSheets)};
    /// <summary>
    /// Accepts 1 to 48 characters that start with an uppercase letter and continue with uppercase
    /// letters, digits, '_', '-' or '.'. For example, "STAGE_1" passes and "1STAGE" fails.
    /// </summary>
    private static bool Identifier(string? value)=>value is not null&&value.Length is>=1 and<=48&&value[0] is>='A'and<='Z'&&value.All(c=>c is>='A'and<='Z'or>='0'and<='9'or'_'or'-'or'.');
    /// <summary>
    /// Requires exactly 64 characters of uppercase hex, so lowercase digests are rejected.
    /// </summary>
    private static bool Hash(string? value)=>value is not null&&value.Length==64&&value.All(c=>c is>='0'and<='9'or>='A'and<='F');
    /// <summary>
    /// Only a DomainValidationException from the catalog check becomes false; any other exception
    /// propagates.
    /// </summary>
    private static bool Version(string? value){if(value is null)return false;try{ControlledUpdateCatalogContract.ValidateInstalledVersion(value);return true;}catch(DomainValidationException){return false;}}
    private static byte[]Bounded(byte[]bytes,int limit){if(bytes.Length>limit)throw Invalid();return bytes;}
    /// <summary>
    /// Rejects a non-object, an unknown name or a repeated name. SetEquals then rejects any
    /// required name that is missing.
    /// </summary>
    private static void Exact(JsonElement element,string[]fields){if(element.ValueKind!=JsonValueKind.Object)throw Invalid();HashSet<string>names=new(StringComparer.Ordinal);foreach(var p in element.EnumerateObject())if(!fields.Contains(p.Name,StringComparer.Ordinal)||!names.Add(p.Name))throw Invalid();if(!names.SetEquals(fields))throw Invalid();}
    private static bool Malformed(Exception error)=>error is JsonException or NotSupportedException or InvalidOperationException or FormatException or OverflowException;
    /// <summary>
    /// A new exception is created at each call site, and every check shares this one code.
    /// </summary>
    private static DomainValidationException Invalid()=>new("FIELD_TEST_CONTRACT_INVALID");
}
