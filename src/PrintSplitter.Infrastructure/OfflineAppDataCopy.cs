/*
 * Copies the application data tree into a destination outside it, and only after every file has
 * been hashed. It then reads such copies back in separate working directories to count print
 * batches, sources, queue rows, templates and profiles, and it compares copies with each other and
 * with the current data. Every entry point resolves its directories and refuses paths that run
 * through reparse points or that overlap. While the current data is read, each entry point takes
 * the exclusive handle on the root's .instance.lock or reuses one it already holds. Results are
 * built in a .partial directory and renamed once complete. Entry records are compared before and
 * after each step, so any change throws the same IOException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text;
using Microsoft.Data.Sqlite;
using PrintSplitter.Domain;

namespace PrintSplitter.Infrastructure;

/// <summary>
/// Creates, verifies and inspects offline copies of the application data and restores the
/// current data from a staged copy.
/// </summary>
public static partial class OfflineAppDataCopy
{
    /// <summary>
    /// Upper bound of 16 MiB on the serialized manifest and review JSON; larger output throws
    /// before anything is written.
    /// </summary>
    private const int MaximumManifestBytes = 16_777_216;

    /// <summary>
    /// Returns the final copy path, the file count, the byte total and the uppercase hex SHA-256 of
    /// the manifest bytes. The destination must already exist and lie outside the data root,
    /// because a copy inside the root would be picked up by the root's own inventory.
    /// </summary>
    public static async Task<OfflineAppDataCopyResult> CreateAsync(
        string dataRoot,
        string privateDestination,
        CancellationToken cancellationToken = default,
        IProgress<OfflineAppDataCopyProgress>? progress = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        dataRoot = ExistingDirectory(dataRoot);
        privateDestination = ExistingDirectory(privateDestination);
        if (Within(privateDestination, dataRoot)) throw Invalid();
        var lockPath = Path.Combine(dataRoot, ".instance.lock");
        CheckPlain(lockPath);
        // The exclusive handle on the lock file is held until the method returns. Opening fails if
        // the lock file is missing or another handle already has it open.
        using var lease = new FileStream(lockPath,
            FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        // Files and directories come back as sorted relative paths, without the root's
        // .instance.lock and Backups, so those two never enter the copy.
        var inventory = Inventory(dataRoot);
        ValidateNames(inventory.Files, inventory.Directories, dataRoot);
        var entries = new List<Entry>();
        // Every source file is hashed before any copying starts; these entries are the reference
        // for the copy check, the later source recheck and the manifest.
        foreach (var relative in inventory.Files)
            entries.Add(await Inspect(Path.Combine(dataRoot, relative), relative, cancellationToken));
        cancellationToken.ThrowIfCancellationRequested();
        // A fresh GUID in N format names the copy. The .partial directory holds everything until
        // the manifest is on disk, and only the final rename makes app-data-<id> appear.
        var id = Guid.NewGuid().ToString("N");
        var pending = Path.Combine(privateDestination, "app-data-" + id + ".partial");
        var final = Path.Combine(privateDestination, "app-data-" + id);
        // An existing file or directory with the pending name is refused rather than reused.
        if (Directory.Exists(pending) || File.Exists(pending)) throw Invalid();
        Directory.CreateDirectory(pending);
        var payload = Path.Combine(pending, "data");
        Directory.CreateDirectory(payload);
        foreach (var directory in inventory.Directories)
            Directory.CreateDirectory(Path.Combine(payload, directory));
        long bytes = 0;
        var copied = 0;
        foreach (var expected in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var source = Path.Combine(dataRoot, expected.Path);
            CheckPlain(source);
            var destination = Path.Combine(payload, expected.Path);
            // The source stays open to writers and deleters, so the application may change it
            // during the copy; the rehash of the destination and the full source rescan below
            // detect that.
            await using (var input = new FileStream(source, FileMode.Open,
                FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                // CreateNew refuses an existing destination file instead of overwriting it.
                await using var output = new FileStream(destination, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None);
                await input.CopyToAsync(output, cancellationToken);
                await output.FlushAsync(cancellationToken);
                // Flush(true) asks the operating system to write the file through to disk, not
                // just empty the .NET buffer, before the copy is hashed.
                output.Flush(true);
            }
            // Entry is a record, so this compares path, length and hash together; any difference
            // throws.
            if (await Inspect(destination, expected.Path, cancellationToken) != expected) throw Invalid();
            // checked makes an overflowing byte total throw OverflowException instead of wrapping.
            bytes = checked(bytes + expected.Bytes);
            // For example, after the third of ten files totalling 4096 bytes, the report is (3,
            // 10, 4096).
            progress?.Report(new OfflineAppDataCopyProgress(++copied, entries.Count, bytes));
        }
        // Once everything is copied, the source must still have the same sorted file and directory
        // lists, and every source file must keep its earlier length and hash. Otherwise the copy
        // could mix old and new states, so it is refused.
        var after = Inventory(dataRoot);
        if (!inventory.Files.SequenceEqual(after.Files) ||
            !inventory.Directories.SequenceEqual(after.Directories)) throw Invalid();
        foreach (var expected in entries)
            if (await Inspect(Path.Combine(dataRoot, expected.Path),
                expected.Path, cancellationToken) != expected) throw Invalid();
        // The manifest records the entries, the directory list, the two root entries left out, and
        // both authorization flags as false.
        var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Schema = 1,
            Files = entries,
            Directories = inventory.Directories,
            ExcludedRootEntries = new[] { ".instance.lock", "Backups/" },
            RestoreAuthorized = false,
            InstallationAuthorized = false
        });
        if (manifestBytes.Length > MaximumManifestBytes) throw Invalid();
        // The manifest is written with CreateNew inside the pending directory and flushed to disk
        // before the rename, so this method never produces a final directory that lacks a
        // manifest.
        await using (var manifest = new FileStream(
            Path.Combine(pending, "copy-manifest.json"),
            FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await manifest.WriteAsync(manifestBytes, cancellationToken);
            await manifest.FlushAsync(cancellationToken);
            manifest.Flush(true);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // The rename makes the copy appear only when complete; a cancellation or failure before
        // this line leaves only the .partial directory behind.
        Directory.Move(pending, final);
        return new OfflineAppDataCopyResult(final, entries.Count, bytes,
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(manifestBytes)));
    }

    /// <summary>
    /// Walks the tree depth first, checks each directory and entry for reparse points, and returns
    /// paths relative to root, sorted ordinally. When excludeRootEntries is true, it skips only a
    /// root-level entry named .instance.lock and a root-level directory named Backups, matched
    /// ignoring case. For example, root\Backups\x is skipped, while root\Data\Backups is kept.
    /// </summary>
    private static (string[] Files, string[] Directories) Inventory(
        string root, bool excludeRootEntries = true)
    {
        var files = new List<string>();
        var directories = new List<string>();
        void Visit(string directory)
        {
            CheckPlain(directory);
            foreach (var path in Directory.EnumerateFileSystemEntries(directory))
            {
                CheckPlain(path);
                var relative = Path.GetRelativePath(root, path);
                // directory == root is true only on the first level, because deeper directories
                // arrive as enumeration results built from root plus a name.
                if (excludeRootEntries && directory == root &&
                    string.Equals(Path.GetFileName(path), ".instance.lock",
                        StringComparison.OrdinalIgnoreCase)) continue;
                if (Directory.Exists(path))
                {
                    if (excludeRootEntries && directory == root &&
                        string.Equals(Path.GetFileName(path), "Backups",
                            StringComparison.OrdinalIgnoreCase)) continue;
                    directories.Add(relative);
                    Visit(path);
                }
                else files.Add(relative);
            }
        }
        Visit(root);
        files.Sort(StringComparer.Ordinal);
        directories.Sort(StringComparer.Ordinal);
        return (files.ToArray(), directories.ToArray());
    }

    /// <summary>
    /// Hashes the whole file and compares its length before and after hashing, so a file that grows
    /// or shrinks while being read throws. A missing file also throws.
    /// </summary>
    private static async Task<Entry> Inspect(
        string path, string relative, CancellationToken ct)
    {
        CheckPlain(path);
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        var before = stream.Length;
        var hash = Convert.ToHexString(await System.Security.Cryptography.SHA256
            .HashDataAsync(stream, ct));
        if (stream.Length != before) throw Invalid();
        return new Entry(relative, before, hash);
    }
    /// <summary>
    /// Accepts only a fully qualified path to an existing directory. It returns the path normalized
    /// without a trailing separator, so C:\Data\ becomes C:\Data, and throws if the path or any
    /// ancestor is a reparse point.
    /// </summary>
    private static string ExistingDirectory(string path)
    {
        if (!Path.IsPathFullyQualified(path) || !Directory.Exists(path)) throw Invalid();
        path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        CheckPlain(path);
        return path;
    }
    /// <summary>
    /// True when child equals parent or starts with parent plus a separator, ignoring case. The
    /// separator keeps C:\Data2 from counting as inside C:\Data. The comparison is on strings only,
    /// so both arguments must already be full paths.
    /// </summary>
    private static bool Within(string child, string parent)
    {
        return string.Equals(child, parent, StringComparison.OrdinalIgnoreCase) ||
            child.StartsWith(Path.TrimEndingDirectorySeparator(parent) +
                Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Walks from the full path up to the volume root and throws if any level is a reparse point,
    /// such as a symbolic link or junction. File.GetAttributes throws for a missing level, so the
    /// whole path must exist.
    /// </summary>
    private static void CheckPlain(string path)
    {
        var current = Path.GetFullPath(path);
        while (current is not null)
        {
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw Invalid();
            current = Path.GetDirectoryName(current);
        }
    }
    /// <summary>
    /// Every failed check in these methods throws this one IOException message.
    /// </summary>
    private static IOException Invalid() => new("OFFLINE_APP_DATA_COPY_INVALID");

    /// <summary>
    /// Copies the print database of a verified copy into a private working directory, reads every
    /// batch through the store, checks that the counts are unchanged and inspects the source files.
    /// </summary>
    public static async Task<OfflineDatabaseInspection> InspectDatabaseAsync(
        string directoryPath,
        string originalRoot,
        string workingDirectory,
        CancellationToken cancellationToken = default)
    {
        var verified = await VerifyAsync(directoryPath, cancellationToken);
        workingDirectory = ExistingDirectory(workingDirectory);
        // The working directory must lie outside both the verified copy and the original root, so
        // the working database never sits in a tree that is hashed or compared.
        if (!Path.IsPathFullyQualified(originalRoot) || Within(workingDirectory, verified.DirectoryPath) ||
            Within(workingDirectory, Path.GetFullPath(originalRoot))) throw Invalid();
        var pending = Path.Combine(workingDirectory,
            "offline-inspection-" + Guid.NewGuid().ToString("N") + ".partial");
        Directory.CreateDirectory(pending);
        // The main database file must exist in the copy. The -wal and -shm files are copied only
        // when present, so any changes held in the WAL are part of what is read.
        var source = Path.Combine(verified.DirectoryPath, "data", "Data", "printsplitter.db");
        var target = Path.Combine(pending, "printsplitter.db");
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            if (suffix != "" && !File.Exists(source + suffix)) continue;
            var entry = await Inspect(source + suffix, "printsplitter.db" + suffix,
                cancellationToken);
            // Each file is hashed, copied and hashed again; the working file must match the entry
            // of its source.
            await using (var input = new FileStream(source + suffix, FileMode.Open,
                FileAccess.Read, FileShare.Read))
            {
                await using var output = new FileStream(target + suffix, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None);
                await input.CopyToAsync(output, cancellationToken);
                await output.FlushAsync(cancellationToken);
                output.Flush(true);
            }
            if (await Inspect(target + suffix, entry.Path, cancellationToken) != entry) throw Invalid();
        }
        // Counts are read before and after the store loads every batch, and they must not change.
        // They must also equal, in this order, batches, sources, child jobs, attempts and events
        // as summed from the snapshots.
        var before = await PrintDatabaseBackup.ReadInspectionCountsAsync(target, cancellationToken);
        // The store is opened on the working copy, so anything written during initialization lands
        // there and not in the verified copy.
        var store = new SqlitePrintStore(target, integrityCheckOnInitialize: false);
        await store.InitializeAsync(cancellationToken);
        var batches = await store.ListBatchesAsync(cancellationToken);
        var sources = new List<PrintSource>();
        long children = 0, attempts = 0, events = 0;
        foreach (var batch in batches)
        {
            // A batch that is listed but not returned by GetBatchAsync throws.
            var snapshot = await store.GetBatchAsync(batch.Id, cancellationToken)
                ?? throw Invalid();
            sources.AddRange(snapshot.Sources);
            children = checked(children + snapshot.ChildJobs.Count);
            attempts = checked(attempts + snapshot.Attempts.Count);
            events = checked(events + snapshot.Events.Count);
        }
        var after = await PrintDatabaseBackup.ReadInspectionCountsAsync(target, cancellationToken);
        if (!before.SequenceEqual(after) || !after.SequenceEqual(new[]
            { batches.Count, sources.Count, children, attempts, events }))
            throw Invalid();
        // Source files are then checked against the verified copy through InspectSourcesAsync,
        // which verifies the copy once more.
        var sourceInspections = await InspectSourcesAsync(
            verified.DirectoryPath, originalRoot, sources, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Dropping the last 8 characters removes .partial, so offline-inspection-<id>.partial
        // becomes offline-inspection-<id>.
        var final = pending[..^".partial".Length];
        Directory.Move(pending, final);
        return new OfflineDatabaseInspection(final, batches.Count, sources.Count, sourceInspections);
    }

    /// <summary>
    /// Checks that every print source of a verified copy has its archived file, and its original
    /// document where one is recorded, at the expected place with the recorded hash.
    /// </summary>
    public static async Task<IReadOnlyList<OfflineSourceInspection>> InspectSourcesAsync(
        string directoryPath,
        string originalRoot,
        IReadOnlyList<PrintSource> sources,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!Path.IsPathFullyQualified(originalRoot)) throw Invalid();
        // originalRoot is normalized without a trailing separator, so the Path.Combine results
        // below can equal stored paths exactly.
        originalRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(originalRoot));
        var verified = await VerifyAsync(directoryPath, cancellationToken);
        var payload = Path.Combine(verified.DirectoryPath, "data");
        // Requires a 64-character hex hash and a fully qualified stored path that equals
        // originalRoot joined with the expected relative path, compared ordinally and with case.
        // It then hashes that relative path inside the copy's data directory, compares the hashes
        // ignoring case, and returns the file's path in the copy.
        async Task<string> CheckSnapshot(string stored, string relative, string hash)
        {
            if (hash is null || hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c)) ||
                !Path.IsPathFullyQualified(stored)) throw Invalid();
            // Relative throws if the expected path is malformed or resolves outside the payload.
            Relative(relative, payload);
            if (!string.Equals(stored, Path.Combine(originalRoot, relative), StringComparison.Ordinal))
                throw Invalid();
            var target = Path.Combine(payload, relative);
            if (!string.Equals((await Inspect(target, relative, cancellationToken)).Sha256, hash,
                StringComparison.OrdinalIgnoreCase)) throw Invalid();
            return target;
        }
        // Each (batch, source) pair may appear only once; a repeat or an empty GUID throws.
        var seen = new HashSet<(Guid, Guid)>();
        var results = new List<OfflineSourceInspection>();
        foreach (var source in sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (source.BatchId == Guid.Empty || source.Id == Guid.Empty ||
                !seen.Add((source.BatchId, source.Id))) throw Invalid();
            // The extension must fit the format and is compared with case. For example, Jpeg
            // accepts .jpg and .jpeg but not .JPG, and any other format fails.
            var extension = Path.GetExtension(source.ArchivePath);
            var matches = source.Format switch
            {
                DocumentFormat.Pdf => extension == ".pdf",
                DocumentFormat.Png => extension == ".png",
                DocumentFormat.Jpeg => extension is ".jpg" or ".jpeg",
                DocumentFormat.Bmp => extension == ".bmp",
                DocumentFormat.Tiff => extension is ".tif" or ".tiff",
                _ => false
            };
            if (!matches) throw Invalid();
            // The archive file must sit at Batches\<batch GUID>\sources\<source GUID><ext>, with
            // both GUIDs in D format, for example Batches\<b>\sources\<s>.pdf.
            var archiveRelative = Path.Combine("Batches", source.BatchId.ToString("D"), "sources",
                source.Id.ToString("D") + extension);
            var archive = await CheckSnapshot(source.ArchivePath, archiveRelative, source.Sha256);
            string? original = null;
            if (source.Origin is { } origin)
            {
                // An origin adds a check of the original Office document, stored under originals
                // and named by its uppercased hash plus .docx, .xlsx or .pptx.
                var originalExtension = Path.GetExtension(origin.OriginalSnapshotPath);
                if (originalExtension is not (".docx" or ".xlsx" or ".pptx")) throw Invalid();
                var originalRelative = Path.Combine("Batches", source.BatchId.ToString("D"), "originals",
                    origin.OriginalSha256.ToUpperInvariant() + originalExtension);
                original = await CheckSnapshot(origin.OriginalSnapshotPath, originalRelative,
                    origin.OriginalSha256);
            }
            results.Add(new OfflineSourceInspection(source.BatchId, source.Id, archive, original));
        }
        return results;
    }

    /// <summary>
    /// Inspects the database, queues, task templates and output profiles of a verified copy under
    /// the current data lease and writes an inspection result into a new working directory.
    /// </summary>
    public static async Task<OfflineInspectionResult> CreateInspectionAsync(
        string directoryPath,
        string originalRoot,
        string currentRoot,
        string workingDirectory,
        CancellationToken cancellationToken = default,
        Func<string, string, CancellationToken, Task>? inspectProtectedData = null)
    {
        var verified = await VerifyAsync(directoryPath, cancellationToken);
        workingDirectory = ExistingDirectory(workingDirectory);
        currentRoot = ExistingDirectory(currentRoot);
        // The working directory must be outside the copy, the current root and the original root.
        if (!Path.IsPathFullyQualified(originalRoot) || Within(workingDirectory, verified.DirectoryPath) ||
            Within(workingDirectory, currentRoot) || Within(workingDirectory, Path.GetFullPath(originalRoot)))
            throw Invalid();
        var marker = Path.Combine(currentRoot, ".instance.lock");
        CheckPlain(marker);
        // The lease is held for the whole inspection, and the refusal check is told so, so it does
        // not open the lock file a second time.
        await using var _ = new FileStream(marker, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        // Refusal flags are compared both before and after the inspection, so a change in the
        // current data during the inspection throws.
        await ValidateCurrentRefusalsCoreAsync(verified.DirectoryPath, currentRoot,
            currentLeaseHeld: true, cancellationToken);
        var pending = Path.Combine(workingDirectory, "app-inspection-" + Guid.NewGuid().ToString("N") + ".partial");
        Directory.CreateDirectory(pending);
        // The database and queue inspections each create their own subdirectory inside the pending
        // directory.
        var database = await InspectDatabaseAsync(verified.DirectoryPath, originalRoot, pending, cancellationToken);
        var queues = await InspectQueuesAsync(verified.DirectoryPath, pending, cancellationToken);
        var payload = Path.Combine(verified.DirectoryPath, "data");
        // Templates and profiles are loaded straight from the copy's payload; only their counts go
        // into the result.
        var templates = await new TaskTemplateStore(payload).LoadAsync(cancellationToken);
        var profiles = await new PrinterOutputProfileStore(payload).LoadAsync(cancellationToken);
        // The callback receives the payload and the current root. DpapiVerified is true only when
        // a callback was supplied and returned without throwing.
        if (inspectProtectedData is not null)
            await inspectProtectedData(payload, currentRoot, cancellationToken);
        await ValidateCurrentRefusalsCoreAsync(verified.DirectoryPath, currentRoot,
            currentLeaseHeld: true, cancellationToken);
        // The copy must verify to the same result as at the start.
        if (await VerifyAsync(verified.DirectoryPath, cancellationToken) != verified)
            throw Invalid();
        var result = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Schema = 1,
            BackupManifestSha256 = verified.ManifestSha256,
            PrintBatches = database.Batches,
            PrintSources = database.Sources,
            Templates = templates.Count,
            OutputProfiles = profiles.Count,
            Queues = queues.Queues,
            DpapiVerified = inspectProtectedData is not null,
            LeaseSignatureVerified = false,
            RestoreAuthorized = false,
            InstallationAuthorized = false
        });
        await using (var output = new FileStream(Path.Combine(pending, "inspection-result.json"),
            FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await output.WriteAsync(result, cancellationToken);
            await output.FlushAsync(cancellationToken);
            output.Flush(true);
        }
        cancellationToken.ThrowIfCancellationRequested();
        var final = pending[..^".partial".Length];
        Directory.Move(pending, final);
        return new OfflineInspectionResult(
            final,
            database.Batches,
            database.Sources,
            templates.Count,
            profiles.Count);
    }

    /// <summary>
    /// Takes the current data lease and inspects the prepared recovery for the given copy and
    /// rollback copy.
    /// </summary>
    public static async Task<OfflineRecoveryInspection> InspectRecoveryPreparationAsync(
        string currentRoot,
        string directoryPath,
        string rollbackDirectory,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        currentRoot = ExistingDirectory(currentRoot);
        directoryPath = ExistingDirectory(directoryPath);
        rollbackDirectory = ExistingDirectory(rollbackDirectory);
        // None of the three directories may lie inside another one.
        ValidateRecoveryLocations(currentRoot, directoryPath, rollbackDirectory);
        var marker = Path.Combine(currentRoot, ".instance.lock");
        CheckPlain(marker);
        await using var lease = new FileStream(marker, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        return await InspectRecoveryPreparationCoreAsync(
            currentRoot, directoryPath, rollbackDirectory, cancellationToken);
    }

    /// <summary>
    /// Each pair is tested in both directions, so nesting either way throws, and so do identical
    /// paths.
    /// </summary>
    private static void ValidateRecoveryLocations(
        string current, string target, string rollback)
    {
        if (Within(target, current) || Within(current, target) ||
            Within(rollback, current) || Within(current, rollback) ||
            Within(target, rollback) || Within(rollback, target)) throw Invalid();
    }

    /// <summary>
    /// Requires the current data to equal the rollback copy's payload: the same sorted file and
    /// directory lists, and the same size and hash for each file. The current root is scanned
    /// without .instance.lock and Backups, and the payload with nothing excluded; copies from
    /// CreateAsync never hold those root entries, so the lists can match. When markerPresent is
    /// true, .restore-pending.json is dropped from the current list first. A final rescan of the
    /// current root must give the same lists.
    /// </summary>
    private static async Task RequireRecoveryBaselineAsync(
        string current, string rollback, bool markerPresent, CancellationToken ct)
    {
        var payload = Path.Combine(rollback, "data");
        var before = Inventory(current);
        var expected = Inventory(payload, false);
        ValidateNames(before.Files, before.Directories, current);
        var payloadFiles = markerPresent
            ? before.Files.Where(path => path != ".restore-pending.json").ToArray()
            : before.Files;
        if (!payloadFiles.SequenceEqual(expected.Files) ||
            !before.Directories.SequenceEqual(expected.Directories)) throw Invalid();
        foreach (var relative in payloadFiles)
        {
            var currentFile = await Inspect(Path.Combine(current, relative), relative, ct);
            var rollbackFile = await Inspect(Path.Combine(payload, relative), relative, ct);
            if (currentFile != rollbackFile) throw Invalid();
        }
        var after = Inventory(current);
        if (!before.Files.SequenceEqual(after.Files) || !before.Directories.SequenceEqual(after.Directories))
            throw Invalid();
    }

    /// <summary>
    /// Compares the print tables of a verified copy's database with those of a verified baseline
    /// copy. Schemas and rows must match exactly.
    /// </summary>
    public static async Task ValidatePrintHistoryAsync(
        string directoryPath,
        string baselineDirectory,
        string originalRoot,
        string workingDirectory,
        CancellationToken cancellationToken = default)
    {
        if (!Path.IsPathFullyQualified(originalRoot)) throw Invalid();
        var target = await VerifyAsync(directoryPath, cancellationToken);
        var baseline = await VerifyAsync(baselineDirectory, cancellationToken);
        workingDirectory = ExistingDirectory(workingDirectory);
        // The original root takes the place of the current data here, so it and the two copies
        // must not nest in each other.
        ValidateRecoveryLocations(Path.GetFullPath(originalRoot),
            target.DirectoryPath, baseline.DirectoryPath);
        if (Within(workingDirectory, target.DirectoryPath) ||
            Within(workingDirectory, baseline.DirectoryPath)) throw Invalid();
        // Each database is copied into its own working subdirectory before any SQL runs on it.
        var targetInspection = await InspectDatabaseAsync(
            target.DirectoryPath, originalRoot, workingDirectory, cancellationToken);
        var baselineInspection = await InspectDatabaseAsync(
            baseline.DirectoryPath, originalRoot, workingDirectory, cancellationToken);
        // The target's working database is opened read-only, with a private cache and no pooling;
        // query_only is then switched on, and the baseline's working database is attached under
        // the schema name baseline.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(targetInspection.DirectoryPath, "printsplitter.db"),
            Mode = SqliteOpenMode.ReadOnly, Pooling = false, Cache = SqliteCacheMode.Private
        };
        await using var connection = new SqliteConnection(builder.ToString());
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA query_only=ON";
        await command.ExecuteNonQueryAsync(cancellationToken);
        command.CommandText = "ATTACH DATABASE $path AS baseline";
        command.Parameters.AddWithValue("$path",
            Path.Combine(baselineInspection.DirectoryPath, "printsplitter.db"));
        await command.ExecuteNonQueryAsync(cancellationToken);
        command.Parameters.Clear();
        // Returns name:type pairs from table_info in column order, such as id:TEXT; an empty array
        // means the table is missing from that schema.
        async Task<string[]> Columns(string schema, string table)
        {
            command.CommandText = $"PRAGMA {schema}.table_info({table})";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var columns = new List<string>();
            while (await reader.ReadAsync(cancellationToken))
                columns.Add(reader.GetString(1) + ":" + reader.GetString(2));
            return columns.ToArray();
        }
        foreach (var table in new[]
        {
            "print_batches", "print_sources", "print_child_jobs",
            "print_attempts", "print_events"
        })
        {
            var baselineColumns = await Columns("baseline", table);
            var targetColumns = await Columns("main", table);
            // Both schemas must have the table, with the same column names, types and order.
            if (baselineColumns.Length == 0 || !baselineColumns.SequenceEqual(targetColumns))
                throw Invalid();
            // EXCEPT in each direction gives 0 only when every distinct row on one side also
            // appears on the other, so the two tables must hold the same set of rows.
            foreach (var (left, right) in new[] { ("baseline", "main"), ("main", "baseline") })
            {
                command.CommandText =
                    $"SELECT EXISTS(SELECT * FROM {left}.{table} EXCEPT SELECT * FROM {right}.{table})";
                if (!Equals(await command.ExecuteScalarAsync(cancellationToken), 0L))
                    throw Invalid();
            }
        }
        // Both copies must still verify unchanged after the comparison.
        if (await VerifyAsync(target.DirectoryPath, cancellationToken) != target ||
            await VerifyAsync(baseline.DirectoryPath, cancellationToken) != baseline)
            throw Invalid();
    }

    /// <summary>
    /// For each queue, these give the kind (used as the working file name and result key), the
    /// database path relative to the payload, the table that must hold exactly one settings row
    /// with id 1, and the tables whose rows are counted.
    /// </summary>
    private static readonly (string Kind, string FileName, string MetaTable, string[] Tables)[] QueueDefinitions =
    [
        ("feedback", Path.Combine("UserFeedback", "outbox.db"), "feedback_meta",
            ["feedback_meta", "feedback_queue", "feedback_receipts"]),
        ("followup", Path.Combine("UserFeedback", "followup-outbox.db"), "meta",
            ["meta", "identities", "pending", "receipts"]),
        ("diagnostics", Path.Combine("Diagnostics", "outbox.db"), "outbox_meta",
            ["outbox_meta", "diagnostic_events"])
    ];

    /// <summary>Inspects copies of the feedback, follow-up and diagnostics queue databases.</summary>
    public static async Task<OfflineQueuesInspection> InspectQueuesAsync(
        string directoryPath,
        string workingDirectory,
        CancellationToken cancellationToken = default)
    {
        var verified = await VerifyAsync(directoryPath, cancellationToken);
        workingDirectory = ExistingDirectory(workingDirectory);
        if (Within(workingDirectory, verified.DirectoryPath)) throw Invalid();
        var payload = Path.Combine(verified.DirectoryPath, "data");
        var pending = Path.Combine(workingDirectory,
            "queue-inspection-" + Guid.NewGuid().ToString("N") + ".partial");
        Directory.CreateDirectory(pending);
        var queues = new List<OfflineQueueInspection>();
        foreach (var definition in QueueDefinitions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var live = Path.Combine(payload, definition.FileName);
            // Without the main database, any leftover -wal, -shm or -journal file throws. With
            // none of them, the queue is recorded as absent with no counts.
            if (!File.Exists(live))
            {
                if (File.Exists(live + "-wal") || File.Exists(live + "-shm") ||
                    File.Exists(live + "-journal")) throw Invalid();
                queues.Add(new OfflineQueueInspection(definition.Kind, false, null,
                    new Dictionary<string, long>()));
                continue;
            }
            // The database and whichever sidecar files exist are copied into the pending directory
            // as <kind>.db with the same suffixes, each checked against its source hash.
            var target = Path.Combine(pending, definition.Kind + ".db");
            var sourceEntries = new List<(string Target, Entry Expected)>();
            foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
            {
                if (suffix != "" && !File.Exists(live + suffix)) continue;
                var entry = await Inspect(live + suffix, definition.FileName + suffix, cancellationToken);
                await using (var input = new FileStream(live + suffix, FileMode.Open,
                    FileAccess.Read, FileShare.Read))
                {
                    await using var output = new FileStream(target + suffix, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None);
                    await input.CopyToAsync(output, cancellationToken);
                    await output.FlushAsync(cancellationToken);
                    output.Flush(true);
                }
                if (await Inspect(target + suffix, entry.Path, cancellationToken) != entry) throw Invalid();
                sourceEntries.Add((target + suffix, entry));
            }
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = target,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
                Cache = SqliteCacheMode.Private
            };
            await using (var connection = new SqliteConnection(builder.ToString()))
            {
                await connection.OpenAsync(cancellationToken);
                await using var command = connection.CreateCommand();
                // integrity_check must return the single value ok. foreign_key_check must return
                // no row, which makes ExecuteScalar yield null.
                command.CommandText = "PRAGMA integrity_check";
                if (!Equals(await command.ExecuteScalarAsync(cancellationToken), "ok")) throw Invalid();
                command.CommandText = "PRAGMA foreign_key_check";
                if (await command.ExecuteScalarAsync(cancellationToken) is not null) throw Invalid();
                var counts = new Dictionary<string, long>();
                foreach (var table in definition.Tables)
                {
                    command.CommandText = "SELECT COUNT(*) FROM " + table;
                    counts.Add(table, (long)(await command.ExecuteScalarAsync(cancellationToken))!);
                }
                // The meta table must have exactly one row, and its row with id 1 must hold an
                // integer enabled of 0 or 1. A missing row, NULL or any other value throws.
                if (counts[definition.MetaTable] != 1) throw Invalid();
                command.CommandText = $"SELECT enabled FROM {definition.MetaTable} WHERE id=1";
                if (await command.ExecuteScalarAsync(cancellationToken) is not long enabled ||
                    enabled is not 0 and not 1) throw Invalid();
                queues.Add(new OfflineQueueInspection(definition.Kind, true, enabled == 1, counts));
            }
            // Opening the copies must leave them unchanged.
            foreach (var (sourcePath, expected) in sourceEntries)
            {
                if (await Inspect(sourcePath, expected.Path, cancellationToken) != expected)
                    throw Invalid();
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        var final = pending[..^".partial".Length];
        Directory.Move(pending, final);
        return new OfflineQueuesInspection(final, queues);
    }

    /// <summary>
    /// Compares each queue database of a verified copy with that of a verified baseline copy.
    /// Presence, schemas and rows must match exactly.
    /// </summary>
    public static async Task ValidateQueueStateAsync(
        string directoryPath,
        string baselineDirectory,
        string workingDirectory,
        CancellationToken cancellationToken = default)
    {
        var target = await VerifyAsync(directoryPath, cancellationToken);
        var baseline = await VerifyAsync(baselineDirectory, cancellationToken);
        workingDirectory = ExistingDirectory(workingDirectory);
        // The two copies may not nest in each other, and the working directory may not lie inside
        // either one.
        if (Within(target.DirectoryPath, baseline.DirectoryPath) || Within(baseline.DirectoryPath, target.DirectoryPath) ||
            Within(workingDirectory, target.DirectoryPath) || Within(workingDirectory, baseline.DirectoryPath))
            throw Invalid();
        // Both copies first pass the full queue inspection; each present queue's working databases
        // are then compared table by table.
        var targetInspection = await InspectQueuesAsync(
            target.DirectoryPath, workingDirectory, cancellationToken);
        var baselineInspection = await InspectQueuesAsync(
            baseline.DirectoryPath, workingDirectory, cancellationToken);
        foreach (var definition in QueueDefinitions)
        {
            // Single throws unless exactly one result exists for the kind; InspectQueuesAsync adds
            // one per definition.
            var before = baselineInspection.Queues.Single(q => q.Kind == definition.Kind);
            var after = targetInspection.Queues.Single(q => q.Kind == definition.Kind);
            // A queue present in one copy but absent in the other throws; a queue absent from both
            // is accepted.
            if (before.Present != after.Present) throw Invalid();
            if (!before.Present) continue;
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = Path.Combine(targetInspection.DirectoryPath,
                    definition.Kind + ".db"),
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
                Cache = SqliteCacheMode.Private
            };
            await using var connection = new SqliteConnection(builder.ToString());
            await connection.OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA query_only=ON";
            await command.ExecuteNonQueryAsync(cancellationToken);
            command.CommandText = "ATTACH DATABASE $path AS baseline";
            command.Parameters.AddWithValue("$path",
                Path.Combine(baselineInspection.DirectoryPath, definition.Kind + ".db"));
            await command.ExecuteNonQueryAsync(cancellationToken);
            command.Parameters.Clear();
            async Task<string[]> Columns(string schema, string table)
            {
                command.CommandText = $"PRAGMA {schema}.table_info({table})";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                var columns = new List<string>();
                while (await reader.ReadAsync(cancellationToken))
                    columns.Add(reader.GetString(1) + ":" + reader.GetString(2));
                return columns.ToArray();
            }
            foreach (var table in definition.Tables)
            {
                var baselineColumns = await Columns("baseline", table);
                var targetColumns = await Columns("main", table);
                // Both schemas must have the table, with identical column names, types and order.
                if (baselineColumns.Length == 0 || !baselineColumns.SequenceEqual(targetColumns))
                    throw Invalid();
                // Running EXCEPT both ways requires the two tables to hold the same set of
                // distinct rows.
                foreach (var (left, right) in new[] { ("baseline", "main"), ("main", "baseline") })
                {
                    command.CommandText =
                        $"SELECT EXISTS(SELECT * FROM {left}.{table} EXCEPT SELECT * FROM {right}.{table})";
                    if (!Equals(await command.ExecuteScalarAsync(cancellationToken), 0L))
                        throw Invalid();
                }
            }
        }
        if (await VerifyAsync(target.DirectoryPath, cancellationToken) != target ||
            await VerifyAsync(baseline.DirectoryPath, cancellationToken) != baseline)
            throw Invalid();
    }
    /// <summary>
    /// True if any queue database, or its -wal, -shm or -journal file, exists under root. A reparse
    /// point on the way throws instead of returning.
    /// </summary>
    private static bool HasQueueFiles(string root)
    {
        return QueueDefinitions.Any(definition => new[] { "", "-wal", "-shm", "-journal" }
            .Any(suffix => ExistsPlain(Path.Combine(root, definition.FileName) + suffix)));
    }

    /// <summary>
    /// Checks that the consent withdrawal flag and the denied lease flags of the current data are
    /// present unchanged in a verified copy.
    /// </summary>
    public static async Task ValidateCurrentRefusalsAsync(
        string directoryPath,
        string currentRoot,
        CancellationToken cancellationToken = default)
    {
        await ValidateCurrentRefusalsCoreAsync(
            directoryPath, currentRoot, currentLeaseHeld: false, cancellationToken);
    }

    /// <summary>
    /// Each refusal flag found in the current data must exist in the copy with the same size and
    /// hash. Flag names and the withdrawal flag's contents are checked as well. Only flags present
    /// in the current data are looked up.
    /// </summary>
    private static async Task ValidateCurrentRefusalsCoreAsync(
        string directoryPath,
        string currentRoot,
        bool currentLeaseHeld,
        CancellationToken cancellationToken)
    {
        var verified = await VerifyAsync(directoryPath, cancellationToken);
        currentRoot = ExistingDirectory(currentRoot);
        var marker = Path.Combine(currentRoot, ".instance.lock");
        CheckPlain(marker);
        // Without a lease from the caller, an exclusive handle on the lock is taken here; when the
        // caller holds the lease, the using variable holds null.
        await using var _ = currentLeaseHeld ? null : new FileStream(marker, FileMode.Open,
            FileAccess.ReadWrite, FileShare.None);
        var payload = Path.Combine(verified.DirectoryPath, "data");

        // Hashes the same relative path under the current root and in the payload; if the copy's
        // file is missing, Inspect throws.
        async Task Exact(string relative)
        {
            var expected = await Inspect(Path.Combine(currentRoot, relative), relative, cancellationToken);
            var actual = await Inspect(Path.Combine(payload, relative), relative, cancellationToken);
            if (expected != actual) throw Invalid();
        }
        var withdrawalRelative = Path.Combine("Activation", "consent-withdrawal.flag");
        var withdrawalPath = Path.Combine(currentRoot, withdrawalRelative);
        if (ExistsPlain(withdrawalPath))
        {
            await using var withdrawal = new FileStream(withdrawalPath,
                FileMode.Open, FileAccess.Read, FileShare.Read);
            // The withdrawal flag must be exactly 16 bytes that form a non-empty GUID before it is
            // compared.
            if (withdrawal.Length != 16) throw Invalid();
            var boundBytes = new byte[16];
            await withdrawal.ReadExactlyAsync(boundBytes, cancellationToken);
            if (new Guid(boundBytes) == Guid.Empty) throw Invalid();
            await Exact(withdrawalRelative);
        }
        var leasePath = Path.Combine(currentRoot, "Activation", "DeniedLeases");
        if (ExistsPlain(leasePath))
        {
            foreach (var path in Directory.EnumerateFileSystemEntries(leasePath))
            {
                CheckPlain(path);
                var name = Path.GetFileName(path);
                // A name must be 69 characters: 64 uppercase hex digits followed by .flag.
                // Lowercase hex, any other name and any subdirectory throw.
                if (name.Length != 69 || !name.EndsWith(".flag", StringComparison.Ordinal) ||
                    name[..64].Any(c => !(c is >= 'A' and <= 'F' or >= '0' and <= '9')) ||
                    Directory.Exists(path)) throw Invalid();
                await Exact(Path.Combine("Activation", "DeniedLeases", name));
            }
            return;
        }
    }

    /// <summary>
    /// Like CheckPlain, but missing levels are allowed. Each existing ancestor must still not be a
    /// reparse point, and the return value says whether the path exists as a file or a directory.
    /// </summary>
    private static bool ExistsPlain(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null;
            current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw Invalid();
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
        try { File.GetAttributes(path); return true; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    /// <summary>
    /// Describes the changes a recovery would make and writes them as an indented review file
    /// into a new directory under the working directory.
    /// </summary>
    public static async Task<OfflineRecoveryReview> CreateRecoveryReviewAsync(
        string currentRoot, string directoryPath, string rollbackDirectory,
        string stageDirectory, string workingDirectory,
        CancellationToken cancellationToken = default,
        Func<string, string, CancellationToken, Task>? inspectProtectedData = null)
    {
        // The change set is computed first. That call stages the copy and disposes the stage
        // before returning, so the review file is written afterwards.
        var changes = await DescribeRecoveryChangesAsync(
            currentRoot, directoryPath, rollbackDirectory, stageDirectory,
            workingDirectory, cancellationToken, inspectProtectedData);
        workingDirectory = ExistingDirectory(workingDirectory);
        // Indented JSON with enum values written as names, for example "Kind": "ArchiveThenReplace" instead
        // of a number.
        var json = new JsonSerializerOptions { WriteIndented = true };
        json.Converters.Add(new JsonStringEnumConverter());
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Schema = 1, ReviewOnly = true,
            RequiresFreshValidation = true, ChangeSet = changes
        }, json);
        if (bytes.Length > MaximumManifestBytes) throw Invalid();
        cancellationToken.ThrowIfCancellationRequested();
        var completed = Path.Combine(workingDirectory,
            "recovery-review-" + Guid.NewGuid().ToString("N"));
        var pending = completed + ".partial";
        // Neither the pending name nor the completed name may already exist.
        if (ExistsPlain(pending) || ExistsPlain(completed)) throw Invalid();
        Directory.CreateDirectory(pending);
        await using (var output = new FileStream(Path.Combine(pending, "recovery-review.json"),
            FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await output.WriteAsync(bytes, cancellationToken);
            await output.FlushAsync(cancellationToken);
            output.Flush(true);
        }
        cancellationToken.ThrowIfCancellationRequested();
        Directory.Move(pending, completed);
        return new OfflineRecoveryReview(changes.OperationId,
            Path.Combine(completed, "recovery-review.json"));
    }
    /// <summary>
    /// Loads the profile and template stores from both the payload and the current root, so an
    /// exception from any load stops the recovery. It then requires the OutputProfiles and
    /// TaskTemplates trees to be identical on both sides: the same file and directory lists, and
    /// the same size and hash for each file.
    /// </summary>
    private static async Task RequireRecoveryConfigurationAsync(
        string payload, string currentRoot, CancellationToken ct)
    {
        await new PrinterOutputProfileStore(payload).LoadAsync(ct);
        await new PrinterOutputProfileStore(currentRoot).LoadAsync(ct);
        await new TaskTemplateStore(payload).LoadAsync(ct);
        await new TaskTemplateStore(currentRoot).LoadAsync(ct);
        var current = Inventory(currentRoot);
        var proposed = Inventory(payload, false);
        var currentFiles = current.Files.Where(IsRecoveryConfiguration).ToArray();
        var currentDirectories = current.Directories.Where(IsRecoveryConfiguration).ToArray();
        if (!currentFiles.SequenceEqual(proposed.Files.Where(IsRecoveryConfiguration)) ||
            !currentDirectories.SequenceEqual(proposed.Directories.Where(IsRecoveryConfiguration)))
            throw Invalid();
        foreach (var relative in currentFiles)
        {
            var existing = await Inspect(Path.Combine(currentRoot, relative), relative, ct);
            var staged = await Inspect(Path.Combine(payload, relative), relative, ct);
            if (existing != staged) throw Invalid();
        }
    }
    /// <summary>
    /// Matches the two top-level names and anything below them, ignoring case. OutputProfilesOld
    /// does not match, because a separator must follow the name.
    /// </summary>
    private static bool IsRecoveryConfiguration(string path) =>
        new[] { "OutputProfiles", "TaskTemplates" }.Any(name =>
            path.Equals(name, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(name + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Requires a JSON object whose property names equal the expected names as an ordinal set. A
    /// missing, extra or repeated name throws; for example, {a,a} fails against an expected {a,b}.
    /// </summary>
    private static void Fields(JsonElement value, params string[] expected)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid();
        var names = value.EnumerateObject().Select(property => property.Name).ToArray();
        if (names.Length != expected.Length ||
            !names.Order(StringComparer.Ordinal).SequenceEqual(expected.Order(StringComparer.Ordinal)))
            throw Invalid();
    }

    private static string Relative(JsonElement value, string root) => Relative(value.GetString()!, root);

    private static void ValidateNames(string[] files, string[] directories, string root)
    {
        var all = files.Concat(directories).ToArray();
        if (all.Distinct(StringComparer.OrdinalIgnoreCase).Count() != all.Length) throw Invalid();
        foreach (var path in all)
            Relative(path, root);
    }

    /// <summary>
    /// Accepts a relative path only if it is non-empty and has no root and no colon. Every segment
    /// must be non-empty, must not be . or .., must not end in a dot or space, and must hold no
    /// invalid file-name character. Recombining the segments must give back the exact string, which
    /// rejects the non-native separator: on Windows, a/b becomes a\b and fails. Finally, the
    /// resolved path must stay inside root. The path is returned unchanged.
    /// </summary>
    private static string Relative(string path, string root)
    {
        if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path) || path.Contains(':')) throw Invalid();
        var parts = path.Split('/', '\\');
        if (parts.Any(part => part.Length == 0 || part is "." or ".." ||
            part.EndsWith('.') || part.EndsWith(' ') ||
            part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) throw Invalid();
        if (Path.Combine(parts) != path ||
            !Within(Path.GetFullPath(Path.Combine(root, path)), root)) throw Invalid();
        return path;
    }

    /// <summary>
    /// Returns the first segment of a relative path, for example Data for Data\printsplitter.db, or
    /// the whole name for a root-level file.
    /// </summary>
    private static string Top(string path) => path.Split(Path.DirectorySeparatorChar)[0];

    /// <summary>
    /// Record equality compares relative path, length and uppercase hex hash together; every != on
    /// entries relies on it.
    /// </summary>
    private sealed record Entry(string Path, long Bytes, string Sha256);
}
