/*
 * Cancels a prepared recovery while holding the exclusive lease. The preparation is first
 * inspected against the copy and the rollback copy; then .restore-pending.json in the current root
 * is renamed to .restore-cancelled-<operation id>.json, and that path is returned.
 */
namespace PrintSplitter.Infrastructure;

public static partial class OfflineAppDataCopy
{
    /// <summary>Renames the prepared recovery marker of the current data to a cancelled record.</summary>
    public static async Task<string> CancelRecoveryPreparationAsync(
        string currentRoot, string directoryPath, string rollbackDirectory,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        currentRoot = ExistingDirectory(currentRoot);
        directoryPath = ExistingDirectory(directoryPath);
        rollbackDirectory = ExistingDirectory(rollbackDirectory);
        ValidateRecoveryLocations(currentRoot, directoryPath, rollbackDirectory);
        var marker = Path.Combine(currentRoot, ".instance.lock");
        CheckPlain(marker);
        await using var lease = new FileStream(marker, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        var inspection = await InspectRecoveryPreparationCoreAsync(
            currentRoot, directoryPath, rollbackDirectory, cancellationToken);
        var prepared = Path.Combine(currentRoot, ".restore-pending.json");
        var cancelled = Path.Combine(currentRoot,
            ".restore-cancelled-" + inspection.OperationId.ToString("N") + ".json");
        if (ExistsPlain(cancelled)) throw Invalid();
        cancellationToken.ThrowIfCancellationRequested();
        CheckPlain(prepared);
        // overwrite: false makes the rename fail if a cancelled record for this operation appeared
        // after the check above.
        File.Move(prepared, cancelled, overwrite: false);
        return cancelled;
    }
}
