/*
 * Generates a calibration document in a work directory for the given print settings and returns
 * its path and SHA-256 (CalibrationDocument in Contracts.cs).
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public interface ICalibrationDocumentGenerator
{
    Task<CalibrationDocument> CreateAsync(string workDirectory, PrintSettings settings, CancellationToken cancellationToken = default);
}
