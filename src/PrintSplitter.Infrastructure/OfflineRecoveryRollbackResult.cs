/*
 * Exit code, status and optional archive directory for a rollback command.
 */
namespace PrintSplitter.Infrastructure;

public sealed record OfflineRecoveryRollbackResult(int ExitCode, string Status, string? ArchiveDirectory = null);
