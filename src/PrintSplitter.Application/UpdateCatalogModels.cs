/*
 * Records exchanged with the update catalog: a query with activation proof, and a signed-in-time
 * response carrying one offer.
 */
namespace PrintSplitter.Application;

public sealed record UpdateCatalogQuery(Guid RequestId, Guid GrantId, string InstalledVersion);
public sealed record UpdateCatalogRequest(UpdateCatalogQuery Query, ActivationProofRequest Proof);
/// <summary>
/// Release notes are checked against the ReleaseId, CandidateId and Version fields.
/// </summary>
public sealed record ControlledUpdateOffer(Guid ReleaseId, Guid CandidateId, string Version, string ArtifactSha256, long ArtifactBytes, string PackageKind);
public sealed record UpdateCatalogResponse(int SchemaVersion, string QueryHash, DateTimeOffset IssuedAtUtc, DateTimeOffset ExpiresAtUtc, ControlledUpdateOffer Offer);
