/*
 * Describes a release artifact by release and candidate ids, manifest and artifact hashes, size
 * and package kind; a null notes hash is omitted from JSON.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrintSplitter.Application;

public sealed record PublicationArtifact(Guid ReleaseId,Guid CandidateId,string ManifestSha256,
    string Version,string ArtifactSha256,long ArtifactBytes,string PackageKind,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] string? NotesSha256=null);
