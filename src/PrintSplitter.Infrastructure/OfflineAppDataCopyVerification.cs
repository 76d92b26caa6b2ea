/*
 * Reads back what the other OfflineAppDataCopy parts write. VerifyAsync checks an app-data-<id>
 * copy against its copy-manifest.json. InspectRecoveryPreparationCoreAsync checks the
 * .restore-pending.json of the current data against both copies and requires the current data to
 * still equal the rollback copy. OpenStagedRecoveryAsync takes the lease and reopens a stage made
 * by StageRecoveryAsync. RollbackRecoveryCommitAsync puts the entries a commit archived back in
 * place. Every failed check throws the same Invalid exception.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PrintSplitter.Infrastructure;

public static partial class OfflineAppDataCopy
{
    /// <summary>
    /// Requires exactly copy-manifest.json and data in the copy, a manifest that lists every file
    /// and directory of data with its length and hash, and files that still match it. Returns the
    /// same summary CreateAsync returned for the copy.
    /// </summary>
    public static async Task<OfflineAppDataCopyResult> VerifyAsync(
        string directoryPath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        directoryPath = ExistingDirectory(directoryPath);
        var name = Path.GetFileName(directoryPath);
        if (!name.StartsWith("app-data-", StringComparison.Ordinal) ||
            !Guid.TryParseExact(name["app-data-".Length..], "N", out var id) || name != "app-data-" + id.ToString("N"))
            throw Invalid();
        var top = Directory.EnumerateFileSystemEntries(directoryPath).Select(Path.GetFileName).Order(StringComparer.Ordinal);
        var payload = Path.Combine(directoryPath, "data");
        var manifestPath = Path.Combine(directoryPath, "copy-manifest.json");
        if (!top.SequenceEqual(["copy-manifest.json", "data"]) || !Directory.Exists(payload) || !File.Exists(manifestPath))
            throw Invalid();
        CheckPlain(manifestPath);
        byte[] manifest;
        await using (var file = new FileStream(manifestPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (file.Length is <= 0 or > MaximumManifestBytes) throw Invalid();
            manifest = new byte[file.Length];
            await file.ReadExactlyAsync(manifest, cancellationToken);
        }
        Entry[] entries;
        string[] directories;
        try
        {
            using var document = JsonDocument.Parse(manifest);
            var root = document.RootElement;
            Fields(root, "Schema", "Files", "Directories", "ExcludedRootEntries", "RestoreAuthorized", "InstallationAuthorized");
            if (root.GetProperty("Schema").GetInt32() != 1 || root.GetProperty("RestoreAuthorized").GetBoolean() ||
                root.GetProperty("InstallationAuthorized").GetBoolean() ||
                !root.GetProperty("ExcludedRootEntries").EnumerateArray().Select(x => x.GetString())
                    .SequenceEqual([".instance.lock", "Backups/"]))
                throw Invalid();
            entries = root.GetProperty("Files").EnumerateArray().Select(item =>
            {
                Fields(item, "Path", "Bytes", "Sha256");
                var entry = new Entry(Relative(item.GetProperty("Path"), payload), item.GetProperty("Bytes").GetInt64(),
                    item.GetProperty("Sha256").GetString()!);
                if (entry.Bytes < 0 || entry.Sha256.Length != 64 ||
                    entry.Sha256.Any(c => !(c is >= '0' and <= '9' or >= 'A' and <= 'F'))) throw Invalid();
                return entry;
            }).ToArray();
            directories = root.GetProperty("Directories").EnumerateArray().Select(item => Relative(item, payload)).ToArray();
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException or KeyNotFoundException)
        {
            throw Invalid();
        }
        var inventory = Inventory(payload, excludeRootEntries: false);
        ValidateNames(inventory.Files, inventory.Directories, payload);
        if (!inventory.Files.SequenceEqual(entries.Select(entry => entry.Path)) ||
            !inventory.Directories.SequenceEqual(directories)) throw Invalid();
        long bytes = 0;
        foreach (var expected in entries)
        {
            if (await Inspect(Path.Combine(payload, expected.Path), expected.Path, cancellationToken) != expected)
                throw Invalid();
            bytes = checked(bytes + expected.Bytes);
        }
        return new OfflineAppDataCopyResult(directoryPath, entries.Length, bytes,
            Convert.ToHexString(SHA256.HashData(manifest)));
    }

    /// <summary>
    /// Reads the prepared marker written by PrepareRecoveryAsync. Both copies must verify to the
    /// directories and manifest hashes it names, and the current data must still equal the rollback
    /// copy apart from the marker. The caller holds the lease.
    /// </summary>
    private static async Task<OfflineRecoveryInspection> InspectRecoveryPreparationCoreAsync(
        string currentRoot, string directoryPath, string rollbackDirectory, CancellationToken cancellationToken)
    {
        var marker = Path.Combine(currentRoot, OfflineRecoveryGuard.MarkerFileName);
        CheckPlain(marker);
        byte[] bytes;
        await using (var file = new FileStream(marker, FileMode.Open, FileAccess.Read, FileShare.Read))
            bytes = await ReadRecoveryRecordAsync(file, cancellationToken);
        var target = await VerifyAsync(directoryPath, cancellationToken);
        var rollback = await VerifyAsync(rollbackDirectory, cancellationToken);
        Guid operationId;
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            Fields(root, "Schema", "OperationId", "Stage", "Target", "TargetManifestSha256", "Rollback",
                "RollbackManifestSha256", "RestoreAuthorized", "InstallationAuthorized");
            operationId = root.GetProperty("OperationId").GetGuid();
            if (root.GetProperty("Schema").GetInt32() != 1 || operationId == Guid.Empty ||
                root.GetProperty("Stage").GetString() != "Prepared" ||
                root.GetProperty("Target").GetString() != target.DirectoryPath ||
                root.GetProperty("TargetManifestSha256").GetString() != target.ManifestSha256 ||
                root.GetProperty("Rollback").GetString() != rollback.DirectoryPath ||
                root.GetProperty("RollbackManifestSha256").GetString() != rollback.ManifestSha256 ||
                root.GetProperty("RestoreAuthorized").GetBoolean() || root.GetProperty("InstallationAuthorized").GetBoolean())
                throw Invalid();
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException or KeyNotFoundException)
        {
            throw Invalid();
        }
        await RequireRecoveryBaselineAsync(currentRoot, rollback.DirectoryPath, markerPresent: true, cancellationToken);
        return new OfflineRecoveryInspection(operationId, target.ManifestSha256, rollback.ManifestSha256);
    }

    /// <summary>
    /// Takes the current data lease and reopens the recovery-stage-&lt;id&gt; directory that
    /// StageRecoveryAsync made for the prepared operation. The returned stage keeps the lease.
    /// </summary>
    private static async Task<OfflineStagedRecovery> OpenStagedRecoveryAsync(
        string currentRoot, string directoryPath, string rollbackDirectory, string stageDirectory,
        string workingDirectory, CancellationToken cancellationToken,
        Func<string, string, CancellationToken, Task>? inspectProtectedData)
    {
        cancellationToken.ThrowIfCancellationRequested();
        currentRoot = ExistingDirectory(currentRoot);
        stageDirectory = ExistingDirectory(stageDirectory);
        workingDirectory = ExistingDirectory(workingDirectory);
        if (Within(stageDirectory, currentRoot) || Within(workingDirectory, currentRoot) ||
            Within(workingDirectory, stageDirectory)) throw Invalid();
        var marker = Path.Combine(currentRoot, ".instance.lock");
        CheckPlain(marker);
        var lease = new FileStream(marker, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        try
        {
            var inspected = await InspectRecoveryPreparationCoreAsync(currentRoot, ExistingDirectory(directoryPath),
                ExistingDirectory(rollbackDirectory), cancellationToken);
            var leaf = "app-data-" + inspected.OperationId.ToString("N");
            if (Path.GetFileName(stageDirectory) != "recovery-stage-" + inspected.OperationId.ToString("N"))
                throw Invalid();
            var result = Path.Combine(stageDirectory, "stage-result.json");
            CheckPlain(result);
            byte[] bytes;
            await using (var file = new FileStream(result, FileMode.Open, FileAccess.Read, FileShare.Read))
                bytes = await ReadRecoveryRecordAsync(file, cancellationToken);
            try
            {
                using var document = JsonDocument.Parse(bytes);
                var root = document.RootElement;
                Fields(root, "Schema", "OperationId", "Candidate", "TargetManifestSha256", "RollbackManifestSha256",
                    "RestoreAuthorized", "InstallationAuthorized");
                if (root.GetProperty("Schema").GetInt32() != 1 ||
                    root.GetProperty("OperationId").GetGuid() != inspected.OperationId ||
                    root.GetProperty("Candidate").GetString() != leaf ||
                    root.GetProperty("TargetManifestSha256").GetString() != inspected.TargetManifestSha256 ||
                    root.GetProperty("RollbackManifestSha256").GetString() != inspected.RollbackManifestSha256 ||
                    root.GetProperty("RestoreAuthorized").GetBoolean() || root.GetProperty("InstallationAuthorized").GetBoolean())
                    throw Invalid();
            }
            catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException or KeyNotFoundException)
            {
                throw Invalid();
            }
            var staged = await VerifyAsync(Path.Combine(stageDirectory, leaf), cancellationToken);
            if (staged.ManifestSha256 != inspected.TargetManifestSha256) throw Invalid();
            var payload = Path.Combine(staged.DirectoryPath, "data");
            // As at preparation, an Activation entry on either side needs the protected-data check.
            if (ExistsPlain(Path.Combine(currentRoot, "Activation")) || ExistsPlain(Path.Combine(payload, "Activation")))
            {
                if (inspectProtectedData is null) throw Invalid();
                await inspectProtectedData(payload, currentRoot, cancellationToken);
            }
            return new OfflineStagedRecovery(new OfflineRecoveryPreparation(lease, inspected.OperationId), staged.DirectoryPath);
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Undoes a completed commit: the current data must still hold exactly what the commit
    /// installed, and the archive's originals what it moved out. After the caller authorizes the
    /// reversed change list, each installed entry moves to rolled-back in the archive and each
    /// original moves back, and the current data must then equal the rollback copy.
    /// </summary>
    public static async Task<OfflineRecoveryCommit> RollbackRecoveryCommitAsync(
        string currentRoot, string directoryPath, string rollbackDirectory, string archiveDirectory,
        Func<OfflineRecoveryChanges, CancellationToken, Task> authorizeChanges,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(authorizeChanges);
        cancellationToken.ThrowIfCancellationRequested();
        currentRoot = ExistingDirectory(currentRoot);
        archiveDirectory = ExistingDirectory(archiveDirectory);
        var marker = Path.Combine(currentRoot, ".instance.lock");
        CheckPlain(marker);
        await using var lease = new FileStream(marker, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        OfflineRecoveryGuard.EnsureNormalStartupAllowed(currentRoot);
        var target = await VerifyAsync(directoryPath, cancellationToken);
        var rollback = await VerifyAsync(rollbackDirectory, cancellationToken);
        ValidateRecoveryLocations(currentRoot, target.DirectoryPath, rollback.DirectoryPath);
        OfflineRecoveryChanges changes;
        try
        {
            await using var file = new FileStream(Path.Combine(archiveDirectory, "changes.json"),
                FileMode.Open, FileAccess.Read, FileShare.Read);
            changes = JsonSerializer.Deserialize<OfflineRecoveryChanges>(await ReadRecoveryRecordAsync(file, cancellationToken))
                ?? throw Invalid();
            await using var completed = new FileStream(Path.Combine(archiveDirectory, "completed-marker.json"),
                FileMode.Open, FileAccess.Read, FileShare.Read);
            using var record = JsonDocument.Parse(await ReadRecoveryRecordAsync(completed, cancellationToken));
            if (record.RootElement.GetProperty("OperationId").GetGuid() != changes.OperationId ||
                record.RootElement.GetProperty("ArchiveDirectory").GetString() != archiveDirectory)
                throw Invalid();
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException or KeyNotFoundException)
        {
            throw Invalid();
        }
        if (archiveDirectory != Path.Combine(currentRoot, "Backups", "recovery-commit-" + changes.OperationId.ToString("N")) ||
            changes.TargetManifestSha256 != target.ManifestSha256 ||
            changes.RollbackManifestSha256 != rollback.ManifestSha256) throw Invalid();
        var originals = Path.Combine(archiveDirectory, "originals");
        var installed = changes.Entries.Where(x => x.Candidate is not null).ToDictionary(x => x.Name, x => x.Candidate!);
        var archived = changes.Entries.Where(x => x.Kind != RecoveryChangeKind.Unchanged && x.Current is not null)
            .ToDictionary(x => x.Name, x => x.Current!);
        static bool Same(Dictionary<string, RecoveryTreeEntry> actual, Dictionary<string, RecoveryTreeEntry> expected) =>
            actual.OrderBy(x => x.Key, StringComparer.Ordinal).SequenceEqual(expected.OrderBy(x => x.Key, StringComparer.Ordinal));
        if (!Same(await RecoveryTreesAsync(currentRoot, true, cancellationToken), installed) ||
            !Same(await RecoveryTreesAsync(originals, false, cancellationToken), archived)) throw Invalid();
        var reversed = new OfflineRecoveryChanges(changes.OperationId, changes.TargetManifestSha256,
            changes.RollbackManifestSha256, changes.Entries.Select(x => new RecoveryChange(x.Name, x.Kind switch
            {
                RecoveryChangeKind.Add => RecoveryChangeKind.ArchiveOnly,
                RecoveryChangeKind.ArchiveOnly => RecoveryChangeKind.Add,
                _ => x.Kind
            }, x.Candidate, x.Current)).ToArray());
        await authorizeChanges(reversed, cancellationToken);
        var rolledBack = Path.Combine(archiveDirectory, "rolled-back");
        if (ExistsPlain(rolledBack)) throw Invalid();
        Directory.CreateDirectory(rolledBack);
        foreach (var change in reversed.Entries.Where(x => x.Kind != RecoveryChangeKind.Unchanged))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (change.Current is not null)
                MoveRecoveryEntry(Path.Combine(currentRoot, change.Name), Path.Combine(rolledBack, change.Name),
                    change.Current.IsDirectory);
            if (change.Candidate is not null)
                MoveRecoveryEntry(Path.Combine(originals, change.Name), Path.Combine(currentRoot, change.Name),
                    change.Candidate.IsDirectory);
        }
        if (!Same(await RecoveryTreesAsync(currentRoot, true, cancellationToken),
            await RecoveryTreesAsync(Path.Combine(rollback.DirectoryPath, "data"), false, cancellationToken))) throw Invalid();
        return new OfflineRecoveryCommit(changes.OperationId, archiveDirectory);
    }
}
