/*
 * A single recovery entry point that runs recovery and returns a RecoveryReport.
 */
namespace PrintSplitter.Application;

public interface IRecoveryService
{
    Task<RecoveryReport> RecoverAsync(CancellationToken cancellationToken = default);
}
