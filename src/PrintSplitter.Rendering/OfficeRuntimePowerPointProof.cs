/*
 * Holds one PowerPoint conversion's runtime proof: the module identity, emission descriptor and
 * hash, challenge hash, and the expression-provider assembly's identity.
 */
using System.Security.Cryptography;

namespace PrintSplitter.Rendering;

internal sealed record OfficeRuntimePowerPointProof(
    string Kind,
    Guid ModuleVersionId,
    bool OwnedReferenceEquals,
    string EmissionDescriptor,
    string EmissionSha256,
    bool RuntimeShapeMatches,
    string ChallengeSha256,
    string ProviderName,
    string? ProviderLocation,
    Guid ProviderModuleVersionId);
