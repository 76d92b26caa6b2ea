/*
 * The program's print store: one SQLite file holding batches, sources, child jobs, attempts,
 * events and learned printer metrics, in the tables PrintDatabaseBackup and OfflineAppDataCopy
 * read (schema_info, print_batches, print_sources, print_child_jobs, print_attempts,
 * print_events). Each write that the interface pairs with an event runs in one transaction, and a
 * batch status move is checked by StateTransitionGuard. Settings, units, lists and origins are
 * kept as JSON text; times as round-trip strings. Output profiles are kept by
 * PrinterOutputProfileStore under the data root that holds the database's Data folder.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Infrastructure;

public sealed class SqlitePrintStore(string databasePath, bool createSchema = true, bool integrityCheckOnInitialize = true)
    : IPrintStore
{
    private const int SchemaVersion = 1;
    private readonly string _path = Path.GetFullPath(databasePath);

    private const string Schema = """
        CREATE TABLE IF NOT EXISTS schema_info(version INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS print_batches(
            id TEXT PRIMARY KEY, name TEXT NOT NULL, status INTEGER NOT NULL, created_at_utc TEXT NOT NULL,
            frozen_at_utc TEXT, printer_pool TEXT NOT NULL, total_pages INTEGER NOT NULL,
            total_copies INTEGER NOT NULL, capability_hashes TEXT);
        CREATE TABLE IF NOT EXISTS print_sources(
            id TEXT PRIMARY KEY, batch_id TEXT NOT NULL REFERENCES print_batches(id), original_path TEXT NOT NULL,
            archive_path TEXT NOT NULL, file_name TEXT NOT NULL, format INTEGER NOT NULL, page_count INTEGER NOT NULL,
            sha256 TEXT NOT NULL, is_protected INTEGER NOT NULL, origin TEXT);
        CREATE TABLE IF NOT EXISTS print_child_jobs(
            id TEXT PRIMARY KEY, batch_id TEXT NOT NULL REFERENCES print_batches(id),
            source_id TEXT NOT NULL REFERENCES print_sources(id), sequence INTEGER NOT NULL,
            page_start INTEGER NOT NULL, page_end INTEGER NOT NULL, copy_start INTEGER NOT NULL,
            copy_count INTEGER NOT NULL, settings TEXT NOT NULL, candidate_printer_ids TEXT NOT NULL,
            assigned_printer_id TEXT, status INTEGER NOT NULL, unit TEXT);
        CREATE TABLE IF NOT EXISTS print_attempts(
            id TEXT PRIMARY KEY, child_job_id TEXT NOT NULL REFERENCES print_child_jobs(id),
            attempt_number INTEGER NOT NULL, status INTEGER NOT NULL, document_name TEXT NOT NULL,
            printer_id TEXT NOT NULL, windows_job_id INTEGER, print_ticket_xml TEXT NOT NULL, rendered_sha256 TEXT,
            created_at_utc TEXT NOT NULL, submitted_at_utc TEXT, updated_at_utc TEXT NOT NULL,
            error_code TEXT, error_message TEXT);
        CREATE TABLE IF NOT EXISTS print_events(
            id TEXT PRIMARY KEY, batch_id TEXT NOT NULL REFERENCES print_batches(id), child_job_id TEXT,
            attempt_id TEXT, occurred_at_utc TEXT NOT NULL, event_type TEXT NOT NULL, message TEXT NOT NULL,
            operator_reason TEXT);
        CREATE TABLE IF NOT EXISTS printer_metrics(
            printer_id TEXT PRIMARY KEY COLLATE NOCASE, completed_samples INTEGER NOT NULL,
            effective_impressions_per_minute REAL NOT NULL, last_updated_at_utc TEXT);
        CREATE INDEX IF NOT EXISTS ix_print_child_jobs_batch ON print_child_jobs(batch_id);
        CREATE INDEX IF NOT EXISTS ix_print_events_batch ON print_events(batch_id);
        """;

    /// <summary>
    /// Attempt states that no observation has settled yet: RecoveryService reconciles these at
    /// start, and an update offer warns while any is left.
    /// </summary>
    private static readonly AttemptStatus[] OpenAttemptStates =
    [
        AttemptStatus.Prepared, AttemptStatus.Submitting, AttemptStatus.Submitted,
        AttemptStatus.Processing, AttemptStatus.Unknown
    ];

    /// <summary>
    /// Open attempts, less an Unknown one whose child job the operator has since settled
    /// (UnknownResolutionService moves the child and leaves the attempt Unknown).
    /// </summary>
    private const string OpenAttemptsSql =
        "FROM print_attempts a JOIN print_child_jobs c ON c.id=a.child_job_id WHERE a.status IN ({0}) AND NOT (a.status=$unknownAttempt AND c.status<>$unknownChild)";

    /// <summary>Batch states with no print work under way or waiting for the operator.</summary>
    private static readonly BatchStatus[] SettledBatchStates =
    [
        BatchStatus.Draft, BatchStatus.Frozen, BatchStatus.CompletedReported, BatchStatus.Cancelled, BatchStatus.Archived,
        BatchStatus.CompletedWithErrors
    ];

    private SqliteConnection Open() => new(new SqliteConnectionStringBuilder
    {
        DataSource = _path,
        Mode = createSchema ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
        Pooling = false,
        ForeignKeys = true
    }.ToString());

    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var connection = Open();
        await connection.OpenAsync(ct).ConfigureAwait(false);
        return connection;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (createSchema) Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        if (integrityCheckOnInitialize &&
            !Equals(await ScalarAsync(connection, null, "PRAGMA integrity_check", cancellationToken).ConfigureAwait(false), "ok"))
            throw new InvalidDataException("PRINT_DATABASE_INTEGRITY_FAILED");
        if (createSchema)
        {
            await using var transaction = connection.BeginTransaction();
            await ExecuteAsync(connection, transaction, Schema, cancellationToken).ConfigureAwait(false);
            await ExecuteAsync(connection, transaction,
                "INSERT INTO schema_info(version) SELECT $version WHERE NOT EXISTS(SELECT 1 FROM schema_info)",
                cancellationToken, ("$version", SchemaVersion)).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        // A database written by a newer schema, or one without schema_info, is refused.
        if (await ScalarAsync(connection, null, "SELECT MAX(version) FROM schema_info", cancellationToken).ConfigureAwait(false)
            is not long version || version is < 1 or > SchemaVersion)
            throw new InvalidDataException("PRINT_DATABASE_SCHEMA_UNSUPPORTED");
    }

    public async Task SaveFrozenBatchAsync(FrozenBatchAggregate aggregate, CancellationToken cancellationToken = default)
    {
        var batch = aggregate.Batch;
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await ExecuteAsync(connection, transaction,
            "INSERT INTO print_batches VALUES($id,$name,$status,$created,$frozen,$pool,$pages,$copies,$hashes)",
            cancellationToken, ("$id", Id(batch.Id)), ("$name", batch.Name), ("$status", (int)batch.Status),
            ("$created", Time(batch.CreatedAtUtc)), ("$frozen", Time(batch.FrozenAtUtc)), ("$pool", Json(batch.PrinterPool)),
            ("$pages", batch.TotalPages), ("$copies", batch.TotalCopies),
            ("$hashes", batch.PrinterCapabilityHashes is null ? null : Json(batch.PrinterCapabilityHashes))).ConfigureAwait(false);
        foreach (var source in aggregate.Sources)
        {
            await ExecuteAsync(connection, transaction,
                "INSERT INTO print_sources VALUES($id,$batch,$original,$archive,$file,$format,$pages,$sha,$protected,$origin)",
                cancellationToken, ("$id", Id(source.Id)), ("$batch", Id(source.BatchId)), ("$original", source.OriginalPath),
                ("$archive", source.ArchivePath), ("$file", source.FileName), ("$format", (int)source.Format),
                ("$pages", source.PageCount), ("$sha", source.Sha256), ("$protected", source.IsProtected),
                ("$origin", source.Origin is null ? null : Json(source.Origin))).ConfigureAwait(false);
        }
        foreach (var job in aggregate.ChildJobs)
            await InsertChildJobAsync(connection, transaction, job, cancellationToken).ConfigureAwait(false);
        // The printer-array review that the freeze command carried is read back later as the
        // batch's PrinterArrayReviewed event.
        if (aggregate.ArrayReview is not null)
        {
            await InsertEventAsync(connection, transaction, new PrintEvent(Guid.NewGuid(), batch.Id, null, null,
                batch.FrozenAtUtc ?? batch.CreatedAtUtc, "PrinterArrayReviewed", aggregate.ArrayReview, null),
                cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null for an unknown batch id, though the interface declares no null (hence the !).
    /// Callers test the result with ??, is null or ?., except RecoveryService, which reads only
    /// batches that its recovery items name.
    /// </summary>
    public async Task<BatchSnapshot> GetBatchAsync(Guid batchId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return (await ReadSnapshotAsync(connection, null, batchId, cancellationToken).ConfigureAwait(false))!;
    }

    public async Task<IReadOnlyList<PrintBatch>> ListBatchesAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return await QueryAsync(connection, null, "SELECT * FROM print_batches ORDER BY created_at_utc DESC, rowid DESC",
            ReadBatch, cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateBatchStatusAsync(Guid batchId, BatchStatus status, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        var current = await ScalarAsync(connection, transaction, "SELECT status FROM print_batches WHERE id=$id",
            cancellationToken, ("$id", Id(batchId))).ConfigureAwait(false) as long?
            ?? throw new DomainValidationException(SR.Get("Infra.Common.BatchNotFound"));
        // Writing the status a batch already has is not a move, and changes nothing.
        if ((BatchStatus)current == status) return;
        StateTransitionGuard.Ensure((BatchStatus)current, status);
        await ExecuteAsync(connection, transaction, "UPDATE print_batches SET status=$status WHERE id=$id",
            cancellationToken, ("$status", (int)status), ("$id", Id(batchId))).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateChildJobAsync(PrintChildJob job, PrintEvent? auditEvent = null, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await UpdateChildJobAsync(connection, transaction, job, cancellationToken).ConfigureAwait(false);
        if (auditEvent is not null)
            await InsertEventAsync(connection, transaction, auditEvent, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task AddChildJobAsync(PrintChildJob job, PrintEvent auditEvent, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await InsertChildJobAsync(connection, transaction, job, cancellationToken).ConfigureAwait(false);
        await InsertEventAsync(connection, transaction, auditEvent, cancellationToken).ConfigureAwait(false);
        // An added job replaces the job its audit event names (a manual reprint, or an unknown
        // outcome's Reprint resolution): the ReplacementLinked event that assembly coverage,
        // execution and the licence read is written here.
        if (auditEvent.ChildJobId is Guid original && original != job.Id)
            await InsertEventAsync(connection, transaction, new PrintEvent(Guid.NewGuid(), job.BatchId, job.Id, null,
                auditEvent.OccurredAtUtc, "ReplacementLinked", JsonSerializer.Serialize(new ReplacementLink(original, job.Id)),
                auditEvent.OperatorReason), cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task AddEventAsync(PrintEvent auditEvent, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await InsertEventAsync(connection, null, auditEvent, cancellationToken).ConfigureAwait(false);
    }

    public async Task AddAttemptAsync(PrintAttempt attempt, PrintEvent auditEvent, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await ExecuteAsync(connection, transaction,
            "INSERT INTO print_attempts VALUES($id,$child,$number,$status,$document,$printer,$job,$ticket,$rendered,$created,$submitted,$updated,$code,$message)",
            cancellationToken, AttemptValues(attempt)).ConfigureAwait(false);
        await InsertEventAsync(connection, transaction, auditEvent, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateAttemptAndChildAsync(PrintAttempt attempt, PrintChildJob childJob, PrintEvent auditEvent, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        if (await ExecuteAsync(connection, transaction,
            "UPDATE print_attempts SET child_job_id=$child, attempt_number=$number, status=$status, document_name=$document, " +
            "printer_id=$printer, windows_job_id=$job, print_ticket_xml=$ticket, rendered_sha256=$rendered, created_at_utc=$created, " +
            "submitted_at_utc=$submitted, updated_at_utc=$updated, error_code=$code, error_message=$message WHERE id=$id",
            cancellationToken, AttemptValues(attempt)).ConfigureAwait(false) != 1)
            throw new DomainValidationException(SR.Get("Infra.Common.AttemptNotFound"));
        await UpdateChildJobAsync(connection, transaction, childJob, cancellationToken).ConfigureAwait(false);
        await InsertEventAsync(connection, transaction, auditEvent, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<RecoveryItem>> GetRecoveryItemsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var (open, values) = In("open", OpenAttemptStates.Cast<int>());
        var attempts = await QueryAsync(connection, null, "SELECT a.* " + string.Format(OpenAttemptsSql, open) + " ORDER BY a.rowid",
            ReadAttempt, cancellationToken, [.. values, .. UnknownValues]).ConfigureAwait(false);
        var items = new List<RecoveryItem>();
        foreach (var attempt in attempts)
        {
            var child = (await QueryAsync(connection, null, "SELECT * FROM print_child_jobs WHERE id=$id", ReadChildJob,
                cancellationToken, ("$id", Id(attempt.ChildJobId))).ConfigureAwait(false)).Single();
            items.Add(new RecoveryItem(child.BatchId, child, attempt));
        }
        return items;
    }

    public async Task<IReadOnlyList<PrinterMetric>> GetPrinterMetricsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return await QueryAsync(connection, null, "SELECT * FROM printer_metrics ORDER BY printer_id", reader => new PrinterMetric(
            reader.GetString(0), reader.GetInt32(1), reader.GetDouble(2), ReadTime(reader, 3)), cancellationToken).ConfigureAwait(false);
    }

    public async Task UpsertPrinterMetricAsync(PrinterMetric metric, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteAsync(connection, null,
            "INSERT INTO printer_metrics VALUES($printer,$samples,$rate,$updated) ON CONFLICT(printer_id) DO UPDATE SET " +
            "printer_id=excluded.printer_id, completed_samples=excluded.completed_samples, " +
            "effective_impressions_per_minute=excluded.effective_impressions_per_minute, last_updated_at_utc=excluded.last_updated_at_utc",
            cancellationToken, ("$printer", metric.PrinterId), ("$samples", metric.CompletedSamples),
            ("$rate", metric.EffectiveImpressionsPerMinute), ("$updated", Time(metric.LastUpdatedAtUtc))).ConfigureAwait(false);
    }

    /// <summary>
    /// Records the calibration binding that OutputCalibrationEvidence.Review later requires: one
    /// OutputCalibrationPrepared event on the batch's single child, whose message is the plan.
    /// </summary>
    public async Task PrepareOutputCalibrationAsync(Guid batchId, PrinterCapabilityProfile printer,
        string expectedFingerprint, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        var snapshot = await ReadSnapshotAsync(connection, transaction, batchId, cancellationToken).ConfigureAwait(false)
            ?? throw new DomainValidationException(SR.Get("Infra.Common.BatchNotFound"));
        if (snapshot.ChildJobs.Count != 1 || snapshot.Sources.Count != 1)
            throw new DomainValidationException(SR.Get("AppSvc.Calibration.DedicatedSinglePrinterRequired"));
        var job = snapshot.ChildJobs[0];
        // The queue read again after the freeze must still give the fingerprint seen before it.
        if (PrinterOutputProfile.Fingerprint(printer, job.Settings) != expectedFingerprint)
            throw new DomainValidationException(SR.Get("AppSvc.Calibration.QueueChanged"));
        await InsertEventAsync(connection, transaction, new PrintEvent(Guid.NewGuid(), batchId, job.Id, null, DateTimeOffset.UtcNow,
            "OutputCalibrationPrepared", JsonSerializer.Serialize(new OutputCalibrationPlan(job.Id, snapshot.Sources[0].Sha256,
                expectedFingerprint)), null), cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<PrinterOutputProfile> RegisterOutputProfileAsync(Guid batchId, PrinterCapabilityProfile printer,
        Guid attemptId, string expectedFingerprint, OutputStackOrder order, OutputFace face,
        string reason, CancellationToken cancellationToken = default)
    {
        var snapshot = await GetBatchAsync(batchId, cancellationToken).ConfigureAwait(false)
            ?? throw new DomainValidationException(SR.Get("Infra.Common.BatchNotFound"));
        var profile = OutputCalibrationEvidence.Review(snapshot, printer, attemptId, expectedFingerprint, order, face, reason,
            DateTimeOffset.UtcNow);
        await Profiles.SaveAsync(profile, cancellationToken).ConfigureAwait(false);
        return profile;
    }

    public async Task<PrinterOutputProfile?> GetLatestOutputProfileAsync(string printerId,
        CancellationToken cancellationToken = default) =>
        (await Profiles.LoadAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(p => p.PrinterId == printerId);

    /// <summary>The data root is the folder above the database's Data folder, as AppPaths lays it out.</summary>
    private PrinterOutputProfileStore Profiles => new(Path.GetDirectoryName(Path.GetDirectoryName(_path))!);

    /// <summary>
    /// Saves a selection (selectedIds given) or confirms the physical assembly (null), but only
    /// while the stored batch still yields the manifest whose fingerprint the operator saw.
    /// </summary>
    public async Task ApplyAssemblyReviewAsync(Guid batchId, string expectedFingerprint,
        IReadOnlyList<Guid>? selectedIds, string reason, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        var snapshot = await ReadSnapshotAsync(connection, transaction, batchId, cancellationToken).ConfigureAwait(false)
            ?? throw new DomainValidationException(SR.Get("Infra.Common.BatchNotFound"));
        var manifest = AssemblyManifestBuilder.Build(snapshot);
        if (AssemblyReviewService.Fingerprint(manifest) != expectedFingerprint)
            throw new DomainValidationException("ASSEMBLY_MANIFEST_CHANGED");
        var coverage = AssemblyCoverageValidator.Check(snapshot, selectedIds);
        if (!coverage.IsExact) throw new DomainValidationException(coverage.Error!);
        var (type, message) = selectedIds is null
            ? ("PhysicalAssemblyConfirmed", "AssemblySnapshot:" + expectedFingerprint)
            : ("AssemblySelectionChanged", JsonSerializer.Serialize(new AssemblySelection(manifest.SelectionVersion + 1, selectedIds)));
        await InsertEventAsync(connection, transaction, new PrintEvent(Guid.NewGuid(), batchId, null, null, DateTimeOffset.UtcNow,
            type, message, reason), cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> HasUnsettledPrintWorkAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var (settled, settledValues) = In("settled", SettledBatchStates.Cast<int>());
        var (open, openValues) = In("open", OpenAttemptStates.Cast<int>());
        return await ScalarAsync(connection, null,
            $"SELECT EXISTS(SELECT 1 FROM print_batches WHERE status NOT IN ({settled})) " +
            "OR EXISTS(SELECT 1 " + string.Format(OpenAttemptsSql, open) + ")",
            cancellationToken, [.. settledValues, .. openValues, .. UnknownValues]).ConfigureAwait(false) is 1L;
    }

    /// <summary>
    /// Writes a consistent copy named print-&lt;32 hex&gt;.db into the directory, then its manifest
    /// (schema, file name, SHA-256, bytes), and returns the backup as PrintDatabaseBackup verifies it.
    /// </summary>
    public async Task<PrintDatabaseBackup> CreateBackupAsync(string directory, CancellationToken cancellationToken = default)
    {
        var target = Path.Combine(Path.GetFullPath(directory), "print-" + Guid.NewGuid().ToString("N") + ".db");
        if (File.Exists(target)) throw new IOException("PRINT_BACKUP_EXISTS");
        await using (var source = await OpenAsync(cancellationToken).ConfigureAwait(false))
        await using (var destination = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = target, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false
        }.ToString()))
        {
            await destination.OpenAsync(cancellationToken).ConfigureAwait(false);
            source.BackupDatabase(destination);
        }
        byte[] hash;
        long length;
        await using (var file = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            length = file.Length;
            hash = await SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false);
        }
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Schema = 1, FileName = Path.GetFileName(target), Sha256 = Convert.ToHexString(hash), Bytes = length
        });
        await using (var output = new FileStream(target + ".manifest.json", FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await output.WriteAsync(manifest, cancellationToken).ConfigureAwait(false);
            output.Flush(true);
        }
        return await PrintDatabaseBackup.VerifyAsync(target, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<BatchSnapshot?> ReadSnapshotAsync(SqliteConnection connection, SqliteTransaction? transaction,
        Guid batchId, CancellationToken ct)
    {
        var id = ("$id", (object?)Id(batchId));
        var batch = (await QueryAsync(connection, transaction, "SELECT * FROM print_batches WHERE id=$id", ReadBatch, ct, id)
            .ConfigureAwait(false)).SingleOrDefault();
        if (batch is null) return null;
        var sources = await QueryAsync(connection, transaction, "SELECT * FROM print_sources WHERE batch_id=$id ORDER BY rowid",
            reader => new PrintSource(Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)), reader.GetString(2),
                reader.GetString(3), reader.GetString(4), (DocumentFormat)reader.GetInt32(5), reader.GetInt32(6), reader.GetString(7),
                reader.GetBoolean(8), FromJson<SourceOriginEvidence>(reader, 9)), ct, id).ConfigureAwait(false);
        var children = await QueryAsync(connection, transaction,
            "SELECT * FROM print_child_jobs WHERE batch_id=$id ORDER BY sequence, rowid", ReadChildJob, ct, id).ConfigureAwait(false);
        var attempts = await QueryAsync(connection, transaction,
            "SELECT a.* FROM print_attempts a JOIN print_child_jobs c ON c.id=a.child_job_id WHERE c.batch_id=$id " +
            "ORDER BY c.sequence, a.attempt_number, a.rowid", ReadAttempt, ct, id).ConfigureAwait(false);
        var events = await QueryAsync(connection, transaction, "SELECT * FROM print_events WHERE batch_id=$id ORDER BY rowid",
            reader => new PrintEvent(Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)), ReadGuid(reader, 2),
                ReadGuid(reader, 3), ReadTime(reader, 4)!.Value, reader.GetString(5), reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetString(7)), ct, id).ConfigureAwait(false);
        return new BatchSnapshot(batch, sources, children, attempts, events);
    }

    private static PrintBatch ReadBatch(SqliteDataReader reader) => new(Guid.Parse(reader.GetString(0)), reader.GetString(1),
        (BatchStatus)reader.GetInt32(2), ReadTime(reader, 3)!.Value, ReadTime(reader, 4),
        FromJson<string[]>(reader, 5)!, reader.GetInt32(6), reader.GetInt32(7),
        // Keyed without regard to case, as BatchFreezeService built it: the pool may name a printer in other case.
        FromJson<Dictionary<string, string>>(reader, 8) is { } hashes ? new Dictionary<string, string>(hashes, StringComparer.OrdinalIgnoreCase) : null);

    private static PrintChildJob ReadChildJob(SqliteDataReader reader) => new(Guid.Parse(reader.GetString(0)),
        Guid.Parse(reader.GetString(1)), Guid.Parse(reader.GetString(2)), reader.GetInt32(3), reader.GetInt32(4), reader.GetInt32(5),
        reader.GetInt32(6), reader.GetInt32(7), FromJson<PrintSettings>(reader, 8)!, FromJson<string[]>(reader, 9)!,
        reader.IsDBNull(10) ? null : reader.GetString(10), (ChildJobStatus)reader.GetInt32(11), FromJson<PrintUnit>(reader, 12));

    private static PrintAttempt ReadAttempt(SqliteDataReader reader) => new(Guid.Parse(reader.GetString(0)),
        Guid.Parse(reader.GetString(1)), reader.GetInt32(2), (AttemptStatus)reader.GetInt32(3), reader.GetString(4),
        reader.GetString(5), reader.IsDBNull(6) ? null : reader.GetInt32(6), reader.GetString(7),
        reader.IsDBNull(8) ? null : reader.GetString(8), ReadTime(reader, 9)!.Value, ReadTime(reader, 10), ReadTime(reader, 11)!.Value,
        reader.IsDBNull(12) ? null : reader.GetString(12), reader.IsDBNull(13) ? null : reader.GetString(13));

    private static (string, object?)[] AttemptValues(PrintAttempt attempt) =>
    [
        ("$id", Id(attempt.Id)), ("$child", Id(attempt.ChildJobId)), ("$number", attempt.AttemptNumber),
        ("$status", (int)attempt.Status), ("$document", attempt.DocumentName), ("$printer", attempt.PrinterId),
        ("$job", attempt.WindowsJobId), ("$ticket", attempt.PrintTicketXml), ("$rendered", attempt.RenderedSha256),
        ("$created", Time(attempt.CreatedAtUtc)), ("$submitted", Time(attempt.SubmittedAtUtc)),
        ("$updated", Time(attempt.UpdatedAtUtc)), ("$code", attempt.ErrorCode), ("$message", attempt.ErrorMessage)
    ];

    private static (string, object?)[] ChildJobValues(PrintChildJob job) =>
    [
        ("$id", Id(job.Id)), ("$batch", Id(job.BatchId)), ("$source", Id(job.SourceId)), ("$sequence", job.Sequence),
        ("$pageStart", job.PageStart), ("$pageEnd", job.PageEnd), ("$copyStart", job.CopyStart), ("$copyCount", job.CopyCount),
        ("$settings", Json(job.Settings)), ("$candidates", Json(job.CandidatePrinterIds)), ("$assigned", job.AssignedPrinterId),
        ("$status", (int)job.Status), ("$unit", job.Unit is null ? null : Json(job.Unit))
    ];

    private static Task<int> InsertChildJobAsync(SqliteConnection connection, SqliteTransaction transaction, PrintChildJob job,
        CancellationToken ct) => ExecuteAsync(connection, transaction,
        "INSERT INTO print_child_jobs VALUES($id,$batch,$source,$sequence,$pageStart,$pageEnd,$copyStart,$copyCount,$settings,$candidates,$assigned,$status,$unit)",
        ct, ChildJobValues(job));

    private static async Task UpdateChildJobAsync(SqliteConnection connection, SqliteTransaction transaction, PrintChildJob job,
        CancellationToken ct)
    {
        if (await ExecuteAsync(connection, transaction,
            "UPDATE print_child_jobs SET batch_id=$batch, source_id=$source, sequence=$sequence, page_start=$pageStart, " +
            "page_end=$pageEnd, copy_start=$copyStart, copy_count=$copyCount, settings=$settings, candidate_printer_ids=$candidates, " +
            "assigned_printer_id=$assigned, status=$status, unit=$unit WHERE id=$id", ct, ChildJobValues(job)).ConfigureAwait(false) != 1)
            throw new DomainValidationException(SR.Get("Infra.Common.ChildJobNotFound"));
    }

    private static Task<int> InsertEventAsync(SqliteConnection connection, SqliteTransaction? transaction, PrintEvent item,
        CancellationToken ct) => ExecuteAsync(connection, transaction,
        "INSERT INTO print_events VALUES($id,$batch,$child,$attempt,$occurred,$type,$message,$reason)", ct,
        ("$id", Id(item.Id)), ("$batch", Id(item.BatchId)), ("$child", Id(item.ChildJobId)), ("$attempt", Id(item.AttemptId)),
        ("$occurred", Time(item.OccurredAtUtc)), ("$type", item.EventType), ("$message", item.Message), ("$reason", item.OperatorReason));

    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        (string Name, object? Value)[] values)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    private static async Task<int> ExecuteAsync(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        CancellationToken ct, params (string, object?)[] values)
    {
        await using var command = Command(connection, transaction, sql, values);
        return await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private static async Task<object?> ScalarAsync(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        CancellationToken ct, params (string, object?)[] values)
    {
        await using var command = Command(connection, transaction, sql, values);
        return await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
    }

    private static async Task<IReadOnlyList<T>> QueryAsync<T>(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        Func<SqliteDataReader, T> read, CancellationToken ct, params (string, object?)[] values)
    {
        await using var command = Command(connection, transaction, sql, values);
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var rows = new List<T>();
        while (await reader.ReadAsync(ct).ConfigureAwait(false)) rows.Add(read(reader));
        return rows;
    }

    private static readonly (string, object?)[] UnknownValues =
        [("$unknownAttempt", (int)AttemptStatus.Unknown), ("$unknownChild", (int)ChildJobStatus.Unknown)];

    /// <summary>Parameter names for an IN list, such as "$open0,$open1", with their values.</summary>
    private static (string Names, (string, object?)[] Values) In(string name, IEnumerable<int> values)
    {
        var parameters = values.Select((value, index) => ("$" + name + index, (object?)value)).ToArray();
        return (string.Join(',', parameters.Select(p => p.Item1)), parameters);
    }

    private static string Id(Guid id) => id.ToString("D");
    private static string? Id(Guid? id) => id?.ToString("D");
    private static string? Time(DateTimeOffset? value) => value?.ToString("O", CultureInfo.InvariantCulture);
    private static string Json<T>(T value) => JsonSerializer.Serialize(value);

    private static Guid? ReadGuid(SqliteDataReader reader, int column) =>
        reader.IsDBNull(column) ? null : Guid.Parse(reader.GetString(column));

    private static DateTimeOffset? ReadTime(SqliteDataReader reader, int column) => reader.IsDBNull(column)
        ? null
        : DateTimeOffset.Parse(reader.GetString(column), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    private static T? FromJson<T>(SqliteDataReader reader, int column) where T : class =>
        reader.IsDBNull(column) ? null : JsonSerializer.Deserialize<T>(reader.GetString(column));
}
