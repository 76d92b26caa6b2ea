/*
 * Cancels a prepared recovery from a nine-item command line that must carry both confirmation
 * flags, and reports the archive path returned by OfflineAppDataCopy.
 */
namespace PrintSplitter.Infrastructure;

public sealed record OfflineRecoveryCancellationResult(int ExitCode, string Status, string? ArchivePath = null);

public static class OfflineRecoveryCancellationCommand
{
    public static async Task<OfflineRecoveryCancellationResult> RunAsync(
        string[] args,
        CancellationToken cancellationToken = default,
        Action<string>? validatePrivateDirectory = null)
    {
        // Path values sit at indexes 2, 4 and 6. Indexes 7 and 8 must be the two confirmation
        // flags, which take no values, so leaving either out gives exit 2.
        if (args.Length != 9
            || args[0] != "--offline-recovery-cancel"
            || args[1] != "--current-root" || args[3] != "--backup" || args[5] != "--rollback"
            || args[7] != "--confirm-native-work-stopped" || args[8] != "--confirm-cancel-preparation"
            || new[] { args[2], args[4], args[6] }.Any(p => string.IsNullOrWhiteSpace(p) || !Path.IsPathFullyQualified(p)))
            return new OfflineRecoveryCancellationResult(2, "OFFLINE_RECOVERY_CANCEL_ARGUMENTS_INVALID");
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only the current root goes through the optional check, because this command takes no
            // stage or work directory.
            validatePrivateDirectory?.Invoke(args[2]);
            var archive = await OfflineAppDataCopy.CancelRecoveryPreparationAsync(args[2], args[4], args[6], cancellationToken);
            return new OfflineRecoveryCancellationResult(0, "OFFLINE_RECOVERY_PREPARATION_CANCELED_NO_DATA_REPLACED", archive);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        { return new OfflineRecoveryCancellationResult(130, "OFFLINE_RECOVERY_CANCEL_INTERRUPTED"); }
        catch (Exception) { return new OfflineRecoveryCancellationResult(1, "OFFLINE_RECOVERY_CANCEL_REFUSED"); }
    }
}
