/*
 * For each top-level entry of the current data and of a staged copy, computes a digest of its
 * whole tree, and from the two sets a list of changes; it then carries out a recovery from that
 * list. Describing reopens nothing new but rescans both trees and checks the stage against the
 * prepared operation. Commit repeats the description after authorization and again after copying,
 * and each time requires identical JSON. Commit archives replaced and removed entries under
 * Backups, installs the staged ones, records every move in a journal with one line per step, and
 * ends by moving the pending marker into the archive.
 */
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace PrintSplitter.Infrastructure;

public static partial class OfflineAppDataCopy
{
    /// <summary>
    /// Reads a whole record file of 1 to 65,536 bytes; an empty or larger file throws. The length
    /// is checked again after reading, so a file that grew in the meantime is refused.
    /// </summary>
    private static async Task<byte[]> ReadRecoveryRecordAsync(
        FileStream file, CancellationToken ct)
    {
        if (file.Length is <= 0 or > 65_536) throw Invalid();
        var bytes = new byte[(int)file.Length];
        await file.ReadExactlyAsync(bytes, ct);
        if (file.Length != bytes.Length) throw Invalid();
        return bytes;
    }
    /// <summary>
    /// Stages a verified copy and returns, for every top-level entry, whether a recovery would add,
    /// replace, remove or keep it, together with both manifest hashes. No file content is returned.
    /// </summary>
    public static async Task<OfflineRecoveryChanges> DescribeRecoveryChangesAsync(
        string currentRoot,
        string directoryPath,
        string rollbackDirectory,
        string stageDirectory,
        string workingDirectory,
        CancellationToken cancellationToken = default,
        Func<string, string, CancellationToken, Task>? inspectProtectedData = null)
    {
        // The stage is disposed in finally, on success and on failure alike; only the change list
        // leaves this method.
        var staged = await OpenStagedRecoveryAsync(currentRoot, directoryPath, rollbackDirectory,
            stageDirectory, workingDirectory, cancellationToken, inspectProtectedData);
        try
        {
            return await DescribeRecoveryChangesCoreAsync(
                staged, currentRoot, directoryPath, rollbackDirectory, cancellationToken);
        }
        finally { staged?.Dispose(); }
    }

    private static async Task<OfflineRecoveryChanges> DescribeRecoveryChangesCoreAsync(
        OfflineStagedRecovery staged,
        string currentRoot,
        string directoryPath,
        string rollbackDirectory,
        CancellationToken cancellationToken)
    {
        currentRoot = ExistingDirectory(currentRoot);
        var payload = Path.Combine(staged.DirectoryPath, "data");
        // The current data is scanned without the lock, Backups and the pending marker; the staged
        // payload is scanned with nothing excluded.
        var current = await RecoveryTreesAsync(currentRoot, current: true, cancellationToken);
        var candidate = await RecoveryTreesAsync(payload, current: false, cancellationToken);
        var names = current.Keys.Concat(candidate.Keys).Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal).ToArray();
        // The names are already distinct ordinally, so a pair that differs only in case, such as
        // Data and data, throws here.
        if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length) throw Invalid();
        var changes = names.Select(name =>
        {
            current.TryGetValue(name, out var before);
            candidate.TryGetValue(name, out var after);
            // An entry only in the candidate is Add, only in the current data is ArchiveOnly, with
            // equal digests is Unchanged, and otherwise ArchiveThenReplace. For example, a Data
            // directory with one changed file yields ArchiveThenReplace.
            var kind = before is null ? RecoveryChangeKind.Add
                : after is null ? RecoveryChangeKind.ArchiveOnly
                : before == after ? RecoveryChangeKind.Unchanged
                : RecoveryChangeKind.ArchiveThenReplace;
            return new RecoveryChange(name, kind, before, after);
        }).ToArray();
        // The prepared operation read from the current data must be the same one the stage belongs
        // to.
        var inspected = await InspectRecoveryPreparationCoreAsync(
            currentRoot, ExistingDirectory(directoryPath),
            ExistingDirectory(rollbackDirectory), cancellationToken);
        if (inspected.OperationId != staged.OperationId) throw Invalid();
        // Both trees are scanned again and must equal the first scans, so the change list
        // describes a state that held throughout the inspection.
        var revalidated = await RecoveryTreesAsync(currentRoot, current: true, cancellationToken);
        var revalidatedCurrentUnchanged = current.OrderBy(x => x.Key, StringComparer.Ordinal)
            .SequenceEqual(revalidated.OrderBy(x => x.Key, StringComparer.Ordinal));
        if (!revalidatedCurrentUnchanged) throw Invalid();
        var revalidatedPayload = await RecoveryTreesAsync(payload, current: false, cancellationToken);
        if (!candidate.OrderBy(x => x.Key, StringComparer.Ordinal)
            .SequenceEqual(revalidatedPayload.OrderBy(x => x.Key, StringComparer.Ordinal))) throw Invalid();
        // The staged copy's manifest hash must equal the target hash recorded by the preparation.
        if ((await VerifyAsync(staged.DirectoryPath, cancellationToken)).ManifestSha256 !=
            inspected.TargetManifestSha256) throw Invalid();
        return new OfflineRecoveryChanges(staged.OperationId,
            inspected.TargetManifestSha256, inspected.RollbackManifestSha256, changes);
    }

    /// <summary>
    /// Groups files and directories by first path segment. Each group gets a file count, a byte
    /// total and a SHA-256 over JSON holding whether the name is a directory, its sorted directory
    /// list and its file entries. For the current data, the lock, Backups and .restore-pending.json
    /// are left out; under any other root, these names at the top level throw, compared ignoring
    /// case. Example: a root file settings.json gives a non-directory entry with one file and no
    /// directories.
    /// </summary>
    private static async Task<Dictionary<string, RecoveryTreeEntry>> RecoveryTreesAsync(
        string root, bool current, CancellationToken ct)
    {
        var names = new[] { ".instance.lock", ".restore-pending.json", "Backups" };
        var inventory = Inventory(root, excludeRootEntries: current);
        var files = inventory.Files.Where(path => !current || path != ".restore-pending.json")
            .ToArray();
        ValidateNames(files, inventory.Directories, root);
        var all = files.Concat(inventory.Directories).Select(Top).Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal);
        var result = new Dictionary<string, RecoveryTreeEntry>(StringComparer.Ordinal);
        foreach (var name in all)
        {
            if (names.Contains(name, StringComparer.OrdinalIgnoreCase)) throw Invalid();
            var entries = new List<Entry>();
            long bytes = 0;
            foreach (var path in files.Where(path => Top(path) == name))
            {
                var entry = await Inspect(Path.Combine(root, path), path, ct);
                entries.Add(entry);
                bytes = checked(bytes + entry.Bytes);
            }
            var directories = inventory.Directories.Where(path => Top(path) == name).ToArray();
            var isDirectory = directories.Contains(name, StringComparer.Ordinal);
            var tree = JsonSerializer.SerializeToUtf8Bytes(
                new { IsDirectory = isDirectory, Directories = directories, Files = entries });
            result.Add(name, new RecoveryTreeEntry(isDirectory, entries.Count, bytes,
                Convert.ToHexString(SHA256.HashData(tree))));
        }
        return result;
    }

    /// <summary>
    /// Stages the copy, lets the caller authorize the described changes, then moves every replaced
    /// or removed entry into an archive under Backups and installs the staged entries, journaling
    /// each move. Returns the archive directory.
    /// </summary>
    public static async Task<OfflineRecoveryCommit> CommitRecoveryAsync(
        string currentRoot,
        string directoryPath,
        string rollbackDirectory,
        string stageDirectory,
        string workingDirectory,
        Func<OfflineRecoveryChanges, CancellationToken, Task> authorizeChanges,
        CancellationToken cancellationToken = default,
        Func<string, string, CancellationToken, Task>? inspectProtectedData = null,
        IProgress<string>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(authorizeChanges);
        currentRoot = ExistingDirectory(currentRoot);
        using var staged = await OpenStagedRecoveryAsync(currentRoot, directoryPath, rollbackDirectory,
            stageDirectory, workingDirectory, cancellationToken, inspectProtectedData);
        // The change list is built, passed to the caller, and built again. Any difference in its
        // JSON, such as one caused by a change made during authorization, aborts the commit before
        // anything moves.
        var changes = await DescribeRecoveryChangesCoreAsync(
            staged, currentRoot, directoryPath, rollbackDirectory, cancellationToken);
        await authorizeChanges(changes, cancellationToken);
        var authorized = await DescribeRecoveryChangesCoreAsync(staged,
            currentRoot, directoryPath, rollbackDirectory, cancellationToken);
        if (JsonSerializer.Serialize(changes) != JsonSerializer.Serialize(authorized))
            throw Invalid();
        var backups = Path.Combine(currentRoot, "Backups");
        // Backups must be a real directory if it exists, and it is created otherwise; the archive
        // named after the operation must not exist yet.
        if (ExistsPlain(backups) && !Directory.Exists(backups)) throw Invalid();
        Directory.CreateDirectory(backups);
        CheckPlain(backups);
        var archive = Path.Combine(backups, "recovery-commit-" + changes.OperationId.ToString("N"));
        if (ExistsPlain(archive)) throw Invalid();
        // The archive holds originals, for entries moved out, and incoming, for a full copy of the
        // staged payload; both sit under the current root.
        Directory.CreateDirectory(archive);
        var originals = Path.Combine(archive, "originals");
        Directory.CreateDirectory(originals);
        var incoming = Path.Combine(archive, "incoming");
        Directory.CreateDirectory(incoming);
        var payload = Path.Combine(staged.DirectoryPath, "data");
        // The whole staged payload is copied into incoming without a hash per file; the tree
        // digests below check the result.
        var inventory = Inventory(payload, false);
        foreach (var directory in inventory.Directories)
            Directory.CreateDirectory(Path.Combine(incoming, directory));
        foreach (var relative in inventory.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var source = Path.Combine(payload, relative);
            CheckPlain(source);
            var target = Path.Combine(incoming, relative);
            await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
            await using var output = new FileStream(target, FileMode.CreateNew,
                FileAccess.Write, FileShare.None);
            await input.CopyToAsync(output, cancellationToken);
            await output.FlushAsync(cancellationToken);
            output.Flush(true);
        }
        // The digests of incoming must equal the candidate digest of every entry that is not being
        // removed.
        var incomingTrees = await RecoveryTreesAsync(incoming, false, cancellationToken);
        var expected = changes.Entries.Where(x => x.Candidate is not null)
            .ToDictionary(x => x.Name, x => x.Candidate!);
        if (!incomingTrees.OrderBy(x => x.Key, StringComparer.Ordinal)
            .SequenceEqual(expected.OrderBy(x => x.Key, StringComparer.Ordinal))) throw Invalid();
        var authorizedAfterCopy = await DescribeRecoveryChangesCoreAsync(
            staged, currentRoot, directoryPath, rollbackDirectory, cancellationToken);
        if (JsonSerializer.Serialize(changes) != JsonSerializer.Serialize(authorizedAfterCopy))
            throw Invalid();
        // The prepared marker's bytes are saved as prepared.json, and the change list as
        // changes.json, before the marker is replaced.
        var marker = Path.Combine(currentRoot, ".restore-pending.json");
        var markerBytes = await File.ReadAllBytesAsync(marker, cancellationToken);
        await PersistRecoveryFileAsync(Path.Combine(archive, "prepared.json"), markerBytes, cancellationToken);
        await PersistRecoveryFileAsync(Path.Combine(archive, "changes.json"),
            JsonSerializer.SerializeToUtf8Bytes(changes), cancellationToken);
        var intent = new
        {
            Schema = 1,
            OperationId = changes.OperationId,
            Stage = "Replacing",
            ArchiveDirectory = archive,
            RestoreAuthorized = false,
            InstallationAuthorized = false
        };
        var intentBytes = JsonSerializer.SerializeToUtf8Bytes(intent);
        // The Replacing intent is written to disk inside the archive and then moved over the
        // marker. This way .restore-pending.json switches from the prepared record to one naming
        // the archive in a single rename.
        var intentPath = Path.Combine(archive, "replacing.json");
        await PersistRecoveryFileAsync(intentPath, intentBytes, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        File.Move(intentPath, marker, overwrite: true);
        using var journal = new FileStream(Path.Combine(archive, "moves.jsonl"),
            FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        // Appends one JSON line, such as {"Phase":"Archived","Name":"Data"}, and flushes it to
        // disk before the next move begins.
        void WriteJournal(string phase, string name)
        {
            var record = JsonSerializer.SerializeToUtf8Bytes(new { Phase = phase, Name = name });
            journal.Write(record);
            journal.WriteByte((byte)'\n');
            journal.Flush(true);
        }
        // Entries are handled in ordinal name order. A Replace first moves the current entry into
        // originals and then the incoming one into place, with an intent line before each move and
        // a completion line after it.
        foreach (var change in changes.Entries.Where(x => x.Kind != RecoveryChangeKind.Unchanged))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (change.Current is not null)
            {
                WriteJournal("ArchiveIntent", change.Name);
                MoveRecoveryEntry(Path.Combine(currentRoot, change.Name),
                    Path.Combine(originals, change.Name), change.Current.IsDirectory);
                WriteJournal("Archived", change.Name);
                progress?.Report("Archived");
            }
            if (change.Candidate is not null)
            {
                WriteJournal("InstallIntent", change.Name);
                MoveRecoveryEntry(Path.Combine(incoming, change.Name),
                    Path.Combine(currentRoot, change.Name), change.Candidate.IsDirectory);
                WriteJournal("Installed", change.Name);
                progress?.Report("Installed");
            }
        }
        // The current data, read without Backups and the marker, must now match the candidate
        // digests exactly.
        var currentTrees = await RecoveryTreesAsync(currentRoot, true, cancellationToken);
        if (!currentTrees.OrderBy(x => x.Key, StringComparer.Ordinal)
            .SequenceEqual(expected.OrderBy(x => x.Key, StringComparer.Ordinal))) throw Invalid();
        WriteJournal("Verified", string.Empty);
        cancellationToken.ThrowIfCancellationRequested();
        // Moving the marker into the archive as completed-marker.json leaves the current root
        // without .restore-pending.json.
        File.Move(marker, Path.Combine(archive, "completed-marker.json"));
        return new OfflineRecoveryCommit(changes.OperationId, archive);
    }

    /// <summary>
    /// Writes a new file, refusing an existing one, and flushes it to disk.
    /// </summary>
    private static async Task PersistRecoveryFileAsync(string path, byte[] bytes, CancellationToken ct)
    {
        await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await output.WriteAsync(bytes, ct);
        await output.FlushAsync(ct);
        output.Flush(true);
    }
    /// <summary>
    /// The source must be free of reparse points and the destination must not exist; files and
    /// directories are then moved by rename.
    /// </summary>
    private static void MoveRecoveryEntry(string source, string destination, bool directory)
    {
        CheckPlain(source);
        if (ExistsPlain(destination)) throw Invalid();
        if (directory) Directory.Move(source, destination);
        else File.Move(source, destination);
    }
}
