/*
 * Prepares and stages a recovery of the current data from a verified copy. Preparation takes the
 * exclusive lease and checks the current data against the rollback copy before and after all other
 * checks. It compares print history, queues, configuration and refusal flags, then writes
 * .restore-pending.json with both manifest hashes under a new operation ID. Staging runs
 * preparation, copies the target's payload and manifest into recovery-stage-<id>.partial with a
 * hash check per file, verifies the result against the target and the recorded preparation, and
 * renames the directory. Both methods hand the lease to the returned object and release it on
 * failure.
 */
using System.Security.Cryptography;

namespace PrintSplitter.Infrastructure;

public static partial class OfflineAppDataCopy
{
    /// <summary>
    /// Takes the current data lease, checks that the current data still equals the rollback copy
    /// and that the copy to restore is consistent with it, then records a prepared recovery.
    /// The returned preparation keeps the lease.
    /// </summary>
    public static async Task<OfflineRecoveryPreparation> PrepareRecoveryAsync(
        string directoryPath,
        string rollbackDirectory,
        string currentRoot,
        CancellationToken cancellationToken = default,
        string? workingDirectory = null,
        Func<string, string, CancellationToken, Task>? inspectProtectedData = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        currentRoot = ExistingDirectory(currentRoot);
        // The startup check runs before the lease is taken and again after it, so its result also
        // holds while the lease is held.
        OfflineRecoveryGuard.EnsureNormalStartupAllowed(currentRoot);
        var marker = Path.Combine(currentRoot, ".instance.lock");
        CheckPlain(marker);
        // This stream is not in a using: on success it passes to the returned preparation, and
        // only the catch below disposes it.
        var lease = new FileStream(marker, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        try
        {
            OfflineRecoveryGuard.EnsureNormalStartupAllowed(currentRoot);
            var target = await VerifyAsync(directoryPath, cancellationToken);
            var rollback = await VerifyAsync(rollbackDirectory, cancellationToken);
            ValidateRecoveryLocations(currentRoot, target.DirectoryPath, rollback.DirectoryPath);
            await ValidateCurrentRefusalsCoreAsync(target.DirectoryPath, currentRoot, true, cancellationToken);
            // With markerPresent false, an existing .restore-pending.json appears in the current
            // file list but not in the rollback copy, so a second preparation fails here.
            await RequireRecoveryBaselineAsync(
                currentRoot, rollback.DirectoryPath, markerPresent: false, cancellationToken);
            if (workingDirectory is not null && Within(ExistingDirectory(workingDirectory), currentRoot))
                throw Invalid();
            // Print history is compared between the target and rollback copies only when the
            // current data has a print database, and that comparison needs a working directory.
            if (ExistsPlain(Path.Combine(currentRoot, "Data", "printsplitter.db")))
            {
                if (workingDirectory is null) throw Invalid();
                await ValidatePrintHistoryAsync(target.DirectoryPath, rollback.DirectoryPath,
                    currentRoot, workingDirectory, cancellationToken);
            }
            // Queue state is compared whenever the current data or the target has any queue file.
            if (HasQueueFiles(currentRoot) || HasQueueFiles(Path.Combine(target.DirectoryPath, "data")))
            {
                if (workingDirectory is null) throw Invalid();
                await ValidateQueueStateAsync(target.DirectoryPath, rollback.DirectoryPath,
                    workingDirectory, cancellationToken);
            }
            var payload = Path.Combine(target.DirectoryPath, "data");
            await RequireRecoveryConfigurationAsync(payload, currentRoot, cancellationToken);
            // An Activation entry on either side requires the caller's protected-data callback.
            if (ExistsPlain(Path.Combine(currentRoot, "Activation")) ||
                ExistsPlain(Path.Combine(payload, "Activation")))
            {
                if (inspectProtectedData is null) throw Invalid();
                await inspectProtectedData(payload, currentRoot, cancellationToken);
            }
            // The baseline and refusal checks run again after the slower checks, and both copies
            // must still verify unchanged.
            await RequireRecoveryBaselineAsync(
                currentRoot, rollback.DirectoryPath, markerPresent: false, cancellationToken);
            await ValidateCurrentRefusalsCoreAsync(target.DirectoryPath, currentRoot, true, cancellationToken);
            if (await VerifyAsync(target.DirectoryPath, cancellationToken) != target ||
                await VerifyAsync(rollback.DirectoryPath, cancellationToken) != rollback)
                throw Invalid();
            cancellationToken.ThrowIfCancellationRequested();
            var operationId = Guid.NewGuid();
            var record = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
            {
                Schema = 1,
                OperationId = operationId,
                Stage = "Prepared",
                Target = target.DirectoryPath,
                TargetManifestSha256 = target.ManifestSha256,
                Rollback = rollback.DirectoryPath,
                RollbackManifestSha256 = rollback.ManifestSha256,
                RestoreAuthorized = false,
                InstallationAuthorized = false
            });
            // CreateNew makes the write fail if a marker already exists; the record is flushed to
            // disk before the lease is handed over.
            using (var output = new FileStream(Path.Combine(currentRoot, ".restore-pending.json"),
                FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(record);
                output.Flush(true);
            }
            return new OfflineRecoveryPreparation(lease, operationId);
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Prepares a recovery and copies the verified copy into a new stage directory under the
    /// working directory. The returned stage keeps the current data lease.
    /// </summary>
    public static async Task<OfflineStagedRecovery> StageRecoveryAsync(
        string directoryPath,
        string rollbackDirectory,
        string currentRoot,
        string workingDirectory,
        CancellationToken cancellationToken = default,
        Func<string, string, CancellationToken, Task>? inspectProtectedData = null,
        IProgress<OfflineAppDataCopyProgress>? progress = null)
    {
        currentRoot = ExistingDirectory(currentRoot);
        workingDirectory = ExistingDirectory(workingDirectory);
        var target = await VerifyAsync(directoryPath, cancellationToken);
        var rollback = await VerifyAsync(rollbackDirectory, cancellationToken);
        if (Within(workingDirectory, currentRoot) || Within(workingDirectory, target.DirectoryPath) ||
            Within(workingDirectory, rollback.DirectoryPath)) throw Invalid();
        // Preparation writes the marker and keeps the lease; from here on, any failure disposes
        // it.
        var preparation = await PrepareRecoveryAsync(
            target.DirectoryPath, rollback.DirectoryPath, currentRoot, cancellationToken,
            workingDirectory, inspectProtectedData);
        try
        {
            var stem = Path.Combine(workingDirectory,
                "recovery-stage-" + preparation.OperationId.ToString("N"));
            var pending = stem + ".partial";
            // The stage is laid out as recovery-stage-<id>.partial\app-data-<id>\data, with
            // copy-manifest.json beside data and stage-result.json beside app-data-<id>.
            if (ExistsPlain(pending) || ExistsPlain(stem)) throw Invalid();
            var leaf = "app-data-" + preparation.OperationId.ToString("N");
            var staged = Path.Combine(pending, leaf);
            var payload = Path.Combine(staged, "data");
            Directory.CreateDirectory(payload);
            var source = Path.Combine(target.DirectoryPath, "data");
            // The payload is copied whole, with nothing excluded at its root.
            var inventory = Inventory(source, excludeRootEntries: false);
            foreach (var directory in inventory.Directories)
                Directory.CreateDirectory(Path.Combine(payload, directory));
            long totalBytes = 0;
            int files = 0;
            foreach (var relative in inventory.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var entry = await CopyRecoveryFileAsync(Path.Combine(source, relative),
                    Path.Combine(payload, relative), relative, cancellationToken);
                totalBytes = checked(totalBytes + entry.Bytes);
                progress?.Report(new OfflineAppDataCopyProgress(++files, inventory.Files.Length, totalBytes));
            }
            await CopyRecoveryFileAsync(Path.Combine(target.DirectoryPath, "copy-manifest.json"),
                Path.Combine(staged, "copy-manifest.json"), "copy-manifest.json", cancellationToken);
            // The staged directory must verify to the target's file count, byte total and manifest
            // hash.
            var verifiedStage = await VerifyAsync(staged, cancellationToken);
            if (verifiedStage.Files != target.Files || verifiedStage.Bytes != target.Bytes ||
                verifiedStage.ManifestSha256 != target.ManifestSha256) throw Invalid();
            // The marker must still name this operation and both manifest hashes.
            var inspected = await InspectRecoveryPreparationCoreAsync(
                currentRoot, target.DirectoryPath, rollback.DirectoryPath, cancellationToken);
            if (inspected.OperationId != preparation.OperationId ||
                inspected.TargetManifestSha256 != target.ManifestSha256 ||
                inspected.RollbackManifestSha256 != rollback.ManifestSha256) throw Invalid();
            var result = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
            {
                Schema = 1,
                OperationId = preparation.OperationId,
                Candidate = leaf,
                TargetManifestSha256 = target.ManifestSha256,
                RollbackManifestSha256 = rollback.ManifestSha256,
                RestoreAuthorized = false,
                InstallationAuthorized = false
            });
            await using (var output = new FileStream(Path.Combine(pending, "stage-result.json"),
                FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(result);
                output.Flush(true);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // The returned path points inside the renamed directory, not under its .partial name.
            Directory.Move(pending, stem);
            return new OfflineStagedRecovery(preparation, Path.Combine(stem, leaf));
        }
        catch
        {
            preparation.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Hashes the source, copies it to a new file, flushes the copy to disk and requires its entry
    /// to equal the source's. It returns the source entry, whose Bytes feed the progress total.
    /// </summary>
    private static async Task<Entry> CopyRecoveryFileAsync(
        string from, string to, string relative, CancellationToken ct)
    {
        var before = await Inspect(from, relative, ct);
        await using (var input = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            await using var output = new FileStream(to, FileMode.CreateNew,
                FileAccess.Write, FileShare.None);
            await input.CopyToAsync(output, ct);
            await output.FlushAsync(ct);
            output.Flush(true);
        }
        if (await Inspect(to, relative, ct) != before) throw Invalid();
        return before;
    }
}
