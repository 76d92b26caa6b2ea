/*
 * Records that group process, session and desktop details for document generation.
 */
namespace PrintSplitter.Rendering;

internal sealed record OfficeGenerationAnchor(int Pid, long StartTicks, int Session, string Path, string? Sid, string? AuthenticationId, bool Elevated);
internal sealed record OfficeGenerationContext(OfficeGenerationAnchor Self, OfficeGenerationAnchor Explorer, string? WindowStation, string? ThreadDesktop, string? InputDesktop, bool SessionActive);
