/*
 * Parses fixed-position command lines for recovery inspection and recovery commit, passes the five
 * directories to OfflineAppDataCopy, and turns every outcome into an exit code and status. Exit
 * codes: 0 success, 1 refused, 2 bad arguments, 130 canceled through the caller's token, and 3
 * when a commit is declined. Exception details never reach the result.
 */
namespace PrintSplitter.Infrastructure;

public sealed record OfflineRecoveryCommandResult(int ExitCode, string Status, Guid? OperationId = null, string? ReportPath = null);

public static class OfflineRecoveryInspectionCommand
{
    public static async Task<OfflineRecoveryCommandResult> RunAsync(
        string[] args,
        CancellationToken cancellationToken = default,
        Func<string, string, CancellationToken, Task>? inspectProtectedData = null,
        Action<string>? validatePrivateDirectory = null)
    {
        // Flags sit at indexes 1, 3, 5, 7 and 9, with their values right after them, so a valid
        // line has exactly 11 items. Values such as "data" or "C:data" are not fully qualified and
        // get exit 2.
        if (args.Length != 11
            || args[0] != "--offline-recovery-inspect"
            || args[1] != "--current-root" || args[3] != "--backup" || args[5] != "--rollback" || args[7] != "--stage" || args[9] != "--work"
            || new[] { args[2], args[4], args[6], args[8], args[10] }.Any(p => string.IsNullOrWhiteSpace(p) || !Path.IsPathFullyQualified(p)))
            return new OfflineRecoveryCommandResult(2, "OFFLINE_RECOVERY_ARGUMENTS_INVALID");
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only the stage and work directories are checked here, and only when a validator is
            // supplied.
            validatePrivateDirectory?.Invoke(args[8]);
            validatePrivateDirectory?.Invoke(args[10]);
            var review = await OfflineAppDataCopy.CreateRecoveryReviewAsync(args[2], args[4], args[6], args[8], args[10], cancellationToken, inspectProtectedData);
            return new OfflineRecoveryCommandResult(0, "OFFLINE_RECOVERY_INSPECTED_NO_RESTORE_AUTHORITY", review.OperationId, review.ReportPath);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter keeps 130 for cancellation through the caller's token; other
            // cancellations fall through to exit 1.
            return new OfflineRecoveryCommandResult(130, "OFFLINE_RECOVERY_INSPECTION_CANCELED");
        }
        catch (Exception) { return new OfflineRecoveryCommandResult(1, "OFFLINE_RECOVERY_INSPECTION_REFUSED"); }
    }
}

public sealed record OfflineRecoveryCommitResult(int ExitCode, string Status, string? ArchiveDirectory = null);

public static class OfflineRecoveryCommitCommand
{
    public static async Task<OfflineRecoveryCommitResult> RunAsync(
        string[] args,
        Action<string> validatePrivateDirectory,
        Func<string, string, CancellationToken, Task> inspectProtectedData,
        Func<OfflineRecoveryChanges, CancellationToken, Task<bool>> confirmCommit,
        CancellationToken cancellationToken = default)
    {
        // This is the inspection layout plus a value-less flag at index 11, so a valid line has 12
        // items.
        if (args.Length != 12
            || args[0] != "--offline-recovery-commit"
            || args[1] != "--current-root" || args[3] != "--backup" || args[5] != "--rollback" || args[7] != "--stage" || args[9] != "--work" || args[11] != "--confirm-native-work-stopped"
            || new[] { args[2], args[4], args[6], args[8], args[10] }.Any(p => string.IsNullOrWhiteSpace(p) || !Path.IsPathFullyQualified(p)))
            return new OfflineRecoveryCommitResult(2, "OFFLINE_RECOVERY_COMMIT_ARGUMENTS_INVALID");
        try
        {
            // These checks run after argument validation and inside the try, so a null delegate
            // yields exit 1 rather than an exception.
            ArgumentNullException.ThrowIfNull(validatePrivateDirectory);
            ArgumentNullException.ThrowIfNull(inspectProtectedData);
            ArgumentNullException.ThrowIfNull(confirmCommit);
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var directory in new[] { args[2], args[4], args[6], args[8], args[10] }) validatePrivateDirectory(directory);
            // A false confirmation throws Declined from inside the commit call, which aborts it
            // and gives exit 3.
            var committed = await OfflineAppDataCopy.CommitRecoveryAsync(
                args[2], args[4], args[6], args[8], args[10],
                async (changes, ct) => { if (!await confirmCommit(changes, ct)) throw new Declined(); },
                cancellationToken, inspectProtectedData);
            return new OfflineRecoveryCommitResult(0, "OFFLINE_RECOVERY_COMMIT_COMPLETED", committed.ArchiveDirectory);
        }
        catch (Declined) { return new OfflineRecoveryCommitResult(3, "OFFLINE_RECOVERY_COMMIT_DECLINED"); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        { return new OfflineRecoveryCommitResult(130, "OFFLINE_RECOVERY_COMMIT_INTERRUPTED"); }
        catch (Exception) { return new OfflineRecoveryCommitResult(1, "OFFLINE_RECOVERY_COMMIT_REFUSED"); }
    }

    /// <summary>
    /// Carries a declined confirmation out through CommitRecoveryAsync.
    /// </summary>
    private sealed class Declined : Exception;
}
