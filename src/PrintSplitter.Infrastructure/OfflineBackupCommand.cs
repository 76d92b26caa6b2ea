/*
 * Checks a fixed six-argument command line, copies the source root into the private destination,
 * then reopens the copy to verify it. Every outcome becomes an exit code and status, and no
 * exception reaches the caller.
 */
namespace PrintSplitter.Infrastructure;

/// <summary>Redacted outcome of an offline AppData backup attempt.</summary>
public sealed record OfflineBackupCommandResult(int ExitCode, string Status, string? BackupDirectory = null);

/// <summary>Entry layer for copying saved private data after the native owner has stopped. It never restores or repairs.</summary>
public static class OfflineBackupCommand
{
    public static async Task<OfflineBackupCommandResult> RunAsync(
        string[] args,
        CancellationToken cancellationToken = default,
        Action<string>? validatePrivateDirectory = null)
    {
        // All six arguments must appear in exactly this order, and both paths must be fully
        // qualified, so a relative path returns 2.
        if (args.Length != 6 || args[0] != "--offline-backup" || args[1] != "--source-root" ||
            args[3] != "--private-destination" || args[5] != "--confirm-native-work-stopped" ||
            new[] { args[2], args[4] }.Any(x => string.IsNullOrWhiteSpace(x) || !Path.IsPathFullyQualified(x)))
        {
            return new(2, "OFFLINE_BACKUP_ARGUMENTS_INVALID");
        }
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // If this optional check throws, the run ends with status 1 before anything is copied.
            validatePrivateDirectory?.Invoke(args[4]);
            var created = await OfflineAppDataCopy.CreateAsync(args[2], args[4], cancellationToken);
            var reopened = await OfflineAppDataCopy.VerifyAsync(created.DirectoryPath, cancellationToken);
            // The backup is refused unless the reopened summary equals the one returned at
            // creation.
            if (reopened != created) return new(1, "OFFLINE_BACKUP_VERIFICATION_REFUSED");
            return new(0, "OFFLINE_BACKUP_CREATED_NO_RESTORE_AUTHORITY", created.DirectoryPath);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new(130, "OFFLINE_BACKUP_CANCELED");
        }
        catch (Exception)
        {
            return new(1, "OFFLINE_BACKUP_REFUSED");
        }
    }

}
