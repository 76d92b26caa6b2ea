/*
 * Immutable records describe one worker run: a ticket fixes its nonce, request, plan hashes,
 * parent and executable within a validity window, and numbered, phased snapshots repeat those
 * fields alongside the worker's native modules and assemblies.
 */
using System.Security.Cryptography;
using PDFtoImage;

namespace PrintSplitter.Rendering;

internal sealed record OfficeRuntimeTicket(int Schema, string Scope,
    Guid Nonce, Guid RequestId, string RequestSha256, string PlanSha256, string Computer,
    OfficeWorkerIdentity Parent, string WorkerExecutable, DateTimeOffset CreatedUtc,
    DateTimeOffset NotAfterUtc, bool ProbeOnly);

/// <summary>
/// Each proof is optional and defaults to null, so an assembly may carry none or several.
/// </summary>
internal sealed record OfficeRuntimeAssembly(string Name, string Location, bool Dynamic,
    OfficeRuntimeAnonymousProof? AnonymousProof = null,
    OfficeRuntimePowerPointProof? PowerPointProof = null,
    OfficeRuntimeGeneratedDelegateProof? GeneratedDelegateProof = null);

/// <summary>
/// Sequence and Phase tell apart successive snapshots taken for the same nonce and request.
/// </summary>
internal sealed record OfficeRuntimeSnapshot(int Schema, string Scope,
    Guid Nonce, Guid RequestId, string RequestSha256, string TicketSha256, string PlanSha256,
    OfficeWorkerIdentity Parent, OfficeWorkerIdentity Worker,
    int Sequence, string Phase, DateTimeOffset ObservedUtc,
    IReadOnlyList<string> NativeModules, IReadOnlyList<OfficeRuntimeAssembly> Assemblies);
