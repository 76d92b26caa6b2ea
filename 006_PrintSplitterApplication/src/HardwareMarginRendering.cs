/*
 * Generates a calibration document in a work directory for the given print settings and returns
 * the paths of the document and of its metadata file.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public interface ICalibrationDocumentGenerator
{
    Task<CalibrationDocument> CreateAsync(string workDirectory, PrintSettings settings, CancellationToken cancellationToken = default);
}

public sealed record CalibrationDocument(string DocumentPath, string MetadataPath);
