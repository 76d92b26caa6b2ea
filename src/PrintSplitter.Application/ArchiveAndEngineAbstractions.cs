/*
 * Ports for source archiving and Office conversion. A source is archived under its batch and
 * source id, and an archive path can later be checked against an expected SHA-256 string. Origin
 * evidence is archived per batch. Separately, installed Office engines are listed, and a worker is
 * run from a request file path within a timeout.
 */
using System.Runtime.CompilerServices;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public interface ISourceArchive
{
    Task<ArchivedSource> ArchiveAsync(Guid batchId, Guid sourceId, string originalPath, CancellationToken cancellationToken = default);
    Task<bool> VerifyAsync(string archivePath, string expectedSha256, CancellationToken cancellationToken = default);
    Task<SourceOriginEvidence> ArchiveOriginAsync(Guid batchId, SourceOriginEvidence origin, CancellationToken cancellationToken = default);
}

public enum OfficeDocumentKind { Docx, Xlsx, Pptx }
public enum OfficeEngineFamily { MicrosoftOffice, Wps }

/// <summary>
/// Any result or error object can implement this to expose a cleanup error code, and callers read
/// that code through a type check.
/// </summary>
public interface IOfficeCleanupUnconfirmed
{
    string CleanupErrorCode { get; }
}

public interface IOfficeWorkerRunner
{
    Task<OfficeWorkerResult> RunAsync(string requestPath, TimeSpan timeout, CancellationToken cancellationToken = default);
}

public interface IOfficeEngineCatalog
{
    Task<IReadOnlyList<OfficeEngineDescriptor>> GetInstalledAsync(CancellationToken cancellationToken = default);
}
