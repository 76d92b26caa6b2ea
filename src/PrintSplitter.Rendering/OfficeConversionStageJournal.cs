/*
 * Declares immutable journal records: one worker identity, one entry per conversion stage, and one
 * final cleanup entry, the latter two both keyed by request id and request hash.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PrintSplitter.Application;

namespace PrintSplitter.Rendering;


/// <summary>
/// Carries the process start time beside its process id, path, user SID and session.
/// </summary>
internal sealed record OfficeWorkerIdentity(
    int ProcessId,
    long StartTimeUtcTicks,
    string ExecutablePath,
    string UserSid,
    int SessionId);

/// <summary>
/// NativeSessionId is nullable, and Sequence orders a request's stages.
/// </summary>
internal sealed record OfficeConversionStage(
    int Schema,
    Guid RequestId,
    string RequestSha256,
    string SnapshotPath,
    string SnapshotSha256,
    OfficeEngineDescriptor Engine,
    NormalizeOptions Options,
    OfficeWorkerIdentity Worker,
    OwnedOfficeProcess Native,
    string NativeUserSid,
    int? NativeSessionId,
    int Sequence,
    string Phase,
    string Observation,
    string ParentSha256,
    DateTimeOffset RecordedUtc);

/// <summary>
/// Stores the activation and Office-exit flags beside a text Disposition and the final stage's
/// sequence and hash.
/// </summary>
internal sealed record OfficeFinalCleanup(
    int Schema,
    Guid RequestId,
    string RequestSha256,
    OfficeWorkerIdentity Worker,
    OwnedOfficeProcess Native,
    string NativeUserSid,
    int? NativeSessionId,
    bool ActivationAttempted,
    bool OfficeExitConfirmed,
    string Disposition,
    int FinalSequence,
    string FinalStageSha256,
    DateTimeOffset RecordedUtc);
