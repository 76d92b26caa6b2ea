namespace PrintSplitter.Application;
/// <summary>Describes one installed conversion executable after centralized trust verification.</summary>
/// <param name="Family">Detected automation family.</param>
/// <param name="Kind">Document format handled by this executable.</param>
/// <param name="ProgId">ProgID whose CLSID resolved to the executable.</param>
/// <param name="ExecutablePath">Canonical machine-specific executable path.</param>
/// <param name="Version">Verified isolated executable version.</param>
/// <param name="Architecture">Unambiguously proven architecture, otherwise null.</param>
/// <param name="VerifiedForConversion">True only for a trusted, unambiguous Microsoft Word or Microsoft PowerPoint executable.</param>
/// <param name="ConversionBlockReason">Stable reason shown when <paramref name="VerifiedForConversion"/> is false.</param>
public sealed record OfficeEngineDescriptor(OfficeEngineFamily Family, OfficeDocumentKind Kind, string ProgId, string ExecutablePath, string Version, string Architecture, bool VerifiedForConversion = false, string? ConversionBlockReason = null);
