/*
 * Checks a print database backup against its JSON manifest and turns a checked backup into a
 * separate inspection copy whose row counts are shown to agree. VerifyAsync checks the backup's
 * name, its folder chain and the manifest, then compares the file's length and SHA-256.
 * CreateInspectionCopyAsync calls it, copies the file to a .partial name and hashes the copy
 * again. It then counts rows both with raw SQL through ReadInspectionCountsAsync and through
 * SqlitePrintStore, and only when all counts agree is the copy flushed and renamed to .db. Every
 * rejection throws the same exception from Invalid.
 */
using Microsoft.Data.Sqlite;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;


namespace PrintSplitter.Infrastructure;

public sealed record PrintDatabaseBackup(string FilePath, string Sha256)
{
    /// <summary>
    /// The manifest always sits beside the backup with this suffix appended, which is the same name
    /// VerifyAsync builds and reads.
    /// </summary>
    public string ManifestPath => FilePath + ".manifest.json";

    public static async Task<PrintDatabaseBackup> VerifyAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        // Only absolute paths are accepted, so the result never depends on the current directory;
        // GetFullPath then resolves segments such as "..".
        if (string.IsNullOrWhiteSpace(filePath) || !Path.IsPathFullyQualified(filePath))
            throw Invalid();
        filePath = Path.GetFullPath(filePath);

        const string prefix = "print-";
        var fileName = Path.GetFileName(filePath);
        // The length 41 is the prefix (6), plus 32 hex digits, plus ".db" (3). The round trip
        // through ToString("N") rejects uppercase hex: TryParseExact accepts it, but the formatted
        // form is lowercase, so each receipt id has exactly one accepted spelling.
        if (fileName.Length != 41 ||
            !fileName.StartsWith(prefix, StringComparison.Ordinal) ||
            !fileName.EndsWith(".db", StringComparison.Ordinal) ||
            !Guid.TryParseExact(fileName.AsSpan(6, 32), "N", out var receiptId) ||
            receiptId == Guid.Empty ||
            fileName.Substring(6, 32) != receiptId.ToString("N"))
        {
            throw Invalid();
        }

        // Walks from the backup's folder up to the root; a missing folder or a reparse point
        // (symbolic link or junction) anywhere in the chain rejects the path.
        for (var directory = new DirectoryInfo(Path.GetDirectoryName(filePath)!);
             directory is not null;
             directory = directory.Parent)
        {
            if (!directory.Exists ||
                (directory.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw Invalid();
            }
        }

        var manifestPath = filePath + ".manifest.json";
        foreach (var path in new[] { filePath, manifestPath })
        {
            // Both the backup and the manifest must exist, because File.GetAttributes throws for a
            // missing path before anything is opened.
            if ((File.GetAttributes(path) &
                (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            {
                throw Invalid();
            }
        }

        await using var metadataFile = new FileStream(
            manifestPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        // Rejects an empty manifest and caps it at 2048 bytes before buffering it, so the checked
        // cast below cannot overflow.
        if (metadataFile.Length is <= 0 or > 2048)
            throw Invalid();
        var metadata = new byte[checked((int)metadataFile.Length)];
        await metadataFile.ReadExactlyAsync(metadata, cancellationToken)
            .ConfigureAwait(false);

        long expectedLength;
        string expectedHash;
        try
        {
            // The low MaxDepth keeps the manifest shallow; deeper nesting makes Parse throw
            // JsonException, which is turned into Invalid.
            using var document = JsonDocument.Parse(metadata, new JsonDocumentOptions
            {
                MaxDepth = 2
            });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw Invalid();
            var names = root.EnumerateObject().Select(p => p.Name).ToArray();
            // Requires the four names exactly once each. With a duplicate such as Schema, Schema,
            // FileName, Sha256 the count is 4 but the set has only 3 entries, so SetEquals fails.
            // Schema must be 1, FileName must repeat the backup's own name and Bytes must be
            // positive.
            if (names.Length != 4 ||
                !new HashSet<string>(names, StringComparer.Ordinal).SetEquals(
                    new[] { "Schema",
                    "FileName",
                    "Sha256",
                    "Bytes" }) ||
                !root.GetProperty("Schema")
                    .TryGetInt32(out var metadataSchema) ||
                metadataSchema != 1 ||
                root.GetProperty("FileName")
                    .ValueKind != JsonValueKind.String ||
                root.GetProperty("FileName")
                    .GetString() != fileName ||
                root.GetProperty("Sha256")
                    .ValueKind != JsonValueKind.String ||
                !root.GetProperty("Bytes")
                    .TryGetInt64(out expectedLength) || expectedLength <= 0)
            {
                throw Invalid();
            }
            expectedHash = root.GetProperty(
                "Sha256").GetString()!;
            // Requires 64 uppercase hex digits, the exact form Convert.ToHexString produces below,
            // so a lowercase manifest hash is rejected rather than matched.
            if (expectedHash.Length != 64 ||
                expectedHash.Any(c => !(c is >= '0' and <= '9' or >= 'A' and <= 'F')))
                throw Invalid();
        }
        catch (JsonException)
        {
            throw Invalid();
        }
        catch (InvalidOperationException)
        {
            // TryGetInt32 and TryGetInt64 throw InvalidOperationException when the value is not a
            // JSON number, for example "Schema": "1", so that case also ends as Invalid.
            throw Invalid();
        }

        await using var file = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        // The length is checked before hashing, so a file of the wrong size is rejected without
        // being read.
        if (file.Length != expectedLength)
            throw Invalid();
        var actualHash = await SHA256.HashDataAsync(file, cancellationToken)
            .ConfigureAwait(false);
        if (Convert.ToHexString(actualHash) != expectedHash)
            throw Invalid();
        cancellationToken.ThrowIfCancellationRequested();
        // Returns the normalised full path and the manifest's uppercase hash, which
        // CreateInspectionCopyAsync compares against the copy.
        return new PrintDatabaseBackup(filePath, expectedHash);
    }

    public static async Task<PrintBackupInspection> CreateInspectionCopyAsync(
        string backupFilePath,
        string workingDirectory,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(workingDirectory) ||
            !Path.IsPathFullyQualified(workingDirectory))
        {
            throw Invalid();
        }

        workingDirectory = Path.GetFullPath(workingDirectory);
        // Applies the same ancestor check as VerifyAsync to the working directory, which must
        // already exist because nothing here creates it.
        for (var directory = new DirectoryInfo(workingDirectory);
             directory is not null;
             directory = directory.Parent)
        {
            if (!directory.Exists ||
                (directory.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw Invalid();
            }
        }

        var verified = await VerifyAsync(backupFilePath, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // A fresh GUID on each call keeps the names unique, and FileMode.CreateNew below still
        // fails rather than overwrite a .partial file that already exists.
        var completed = Path.Combine(
            workingDirectory,
            "inspection-" + Guid.NewGuid().ToString("N"));
        var partial = completed + ".partial";
        var copied = completed + ".db";
        await using (var source = new FileStream(
            verified.FilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read))
        await using (var target = new FileStream(
            partial,
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.None))
        {
            await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
            // Flushes the copy to disk, then rewinds it so the hash covers the bytes just written
            // rather than the source.
            target.Flush(true);
            target.Position = 0;
            if (Convert.ToHexString(await SHA256.HashDataAsync(target, cancellationToken)
                .ConfigureAwait(false)) != verified.Sha256)
            {
                throw Invalid();
            }
        }

        // First raw count, taken before the store opens the copy.
        var countsBeforeDomainRead = await ReadInspectionCountsAsync(partial, cancellationToken)
            .ConfigureAwait(false);
        var store = new SqlitePrintStore(partial, createSchema: false);
        await store.InitializeAsync(cancellationToken).ConfigureAwait(false);
        // Totals are summed from full snapshots of every batch; the checked additions throw
        // OverflowException instead of wrapping.
        long sources = 0, children = 0, attempts = 0, events = 0;
        var batches = await store.ListBatchesAsync(cancellationToken).ConfigureAwait(false);
        foreach (var batch in batches)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var snapshot = await store.GetBatchAsync(batch.Id, cancellationToken)
                .ConfigureAwait(false);
            // A batch that was listed but that GetBatchAsync does not return is treated as an
            // inconsistent copy.
            if (snapshot is null)
                throw Invalid();
            sources = checked(sources + snapshot.Sources.Count);
            children = checked(children + snapshot.ChildJobs.Count);
            attempts = checked(attempts + snapshot.Attempts.Count);
            events = checked(events + snapshot.Events.Count);
        }

        // The order must match the table list in ReadInspectionCountsAsync: batches, sources,
        // child jobs, attempts, events.
        long[] countsAfterDomainRead = { batches.Count, sources, children, attempts, events };
        var countsAfterStoreDisposition = await ReadInspectionCountsAsync(partial, cancellationToken)
            .ConfigureAwait(false);
        // All three counts must agree. Equal raw counts before and after show the rows did not
        // change while the store was used, and the store's totals must match the raw rows. For
        // example, 3 batches read through the store against 4 rows in print_batches rejects the
        // copy.
        if (!countsBeforeDomainRead.SequenceEqual(countsAfterStoreDisposition) ||
            !countsAfterDomainRead.SequenceEqual(countsAfterStoreDisposition))
        {
            throw Invalid();
        }

        // Reopens the finished file exclusively to flush it to disk once more before it is
        // renamed.
        using (var durable = new FileStream(
            partial,
            FileMode.Open,
            FileAccess.ReadWrite,
            FileShare.None))
        {
            durable.Flush(true);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The .db name appears here only after every check has passed; overwrite false makes an
        // existing target throw.
        File.Move(partial, copied, overwrite: false);
        return new PrintBackupInspection(
            copied,
            batches.Count,
            sources,
            children,
            attempts,
            events);
    }

    internal static async Task<long[]> ReadInspectionCountsAsync(
        string path,
        CancellationToken cancellationToken)
    {
        // Opens the file read-only, with pooling off and a private cache, so disposing the
        // connection closes the file instead of leaving it held in a pool.
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            Cache = SqliteCacheMode.Private
        }.ToString());
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check";
        // integrity_check returns the single text "ok" for a sound database, and any other result
        // rejects the file.
        if (!Equals(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), "ok"))
            throw Invalid();
        command.CommandText = "SELECT MAX(version) FROM schema_info";
        // An empty schema_info table yields NULL, which is not a long and is rejected, as is any
        // version below 1.
        if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not long version ||
            version < 1)
        {
            throw Invalid();
        }
        var values = new List<long>();
        // The table names are fixed literals, so the SQL built from them contains no outside
        // input.
        foreach (var table in new[] { "print_batches", "print_sources", "print_child_jobs",
            "print_attempts", "print_events" })
        {
            command.CommandText = "SELECT COUNT(*) FROM " + table;
            values.Add((long)(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!);
        }
        return values.ToArray();
    }

    /// <summary>
    /// Every failure uses one error code, so callers cannot tell which check failed.
    /// </summary>
    private static DomainValidationException Invalid()
        => new("PRINT_BACKUP_MANIFEST_INVALID");
}
