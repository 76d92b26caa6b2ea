/*
 * Keeps follow-ups in a SQLite outbox under the data root and returns them for delivery until a
 * receipt arrives, then holds those receipts for display. A single meta row records whether the
 * outbox is on and which binding owns it. Every read or write except initialization and clearing
 * runs in one transaction: it checks the binding with Match, removes expired rows with Prune, then
 * does its work. The identities table keeps each follow-up's payload hash after its pending row is
 * gone, so stored payloads can be checked and repeated ids recognized. InitializeAsync must run
 * before the other methods, because it creates the tables and the meta row.
 */
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PrintSplitter.Application;

namespace PrintSplitter.Infrastructure;

/// <summary>
/// maxRows caps the pending row count and maxBytes caps the total UTF-8 payload size of pending
/// rows; each throws when outside 1 to 100 or 1 to 1,048,576.
/// </summary>
public sealed class SqliteUserFeedbackFollowupOutbox(
    string dataRoot,
    TimeProvider? timeProvider = null,
    int maxRows = 100,
    long maxBytes = 1048576) : IUserFeedbackFollowupOutbox
{
    private readonly string _path = Path.Combine(Path.GetFullPath(dataRoot), "UserFeedback", "followup-outbox.db");
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;
    private readonly int _maxRows = maxRows < 1 || maxRows > 100 ? throw new ArgumentOutOfRangeException(nameof(maxRows)) : maxRows;
    private readonly long _maxBytes = maxBytes < 1 || maxBytes > 1_048_576 ? throw new ArgumentOutOfRangeException(nameof(maxBytes)) : maxBytes;
    /// <summary>
    /// Current time in Unix milliseconds from the injected TimeProvider, used for every deadline,
    /// retry time and retention comparison.
    /// </summary>
    private long Now => _time.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// The path is checked for links both before and after the directory is created, so a link
    /// placed in between is still rejected.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        CheckPath();
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        CheckPath();
        await using var db = await Open(ct);
        // DELETE journal mode uses a -journal sidecar rather than -wal and -shm; CheckPath covers
        // all three. The CHECK(id=1) constraint and INSERT OR IGNORE keep exactly one meta row.
        await Exec(db, null, """
            PRAGMA journal_mode=DELETE;
            CREATE TABLE IF NOT EXISTS meta(id INTEGER PRIMARY KEY CHECK(id=1),binding TEXT,enabled INTEGER NOT NULL DEFAULT 0);
            INSERT OR IGNORE INTO meta(id) VALUES(1);
            CREATE TABLE IF NOT EXISTS identities(id TEXT PRIMARY KEY,hash TEXT NOT NULL,deadline INTEGER NOT NULL,retain_until INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS pending(id TEXT PRIMARY KEY,payload TEXT NOT NULL,bytes INTEGER NOT NULL,created INTEGER NOT NULL,deadline INTEGER NOT NULL,next_try INTEGER NOT NULL,attempts INTEGER NOT NULL DEFAULT 0,paused INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS receipts(id TEXT PRIMARY KEY,payload TEXT NOT NULL,receipt TEXT NOT NULL,confirmed INTEGER NOT NULL);
            """, ct);
    }

    public async Task EnableAsync(UserFeedbackOutboxBinding binding, CancellationToken ct = default)
    {
        ValidateBinding(binding);
        await using var db = await Open(ct);
        await using var tx = db.BeginTransaction();
        // Once the outbox is enabled, Match only accepts the stored binding, so enabling again
        // with a different binding throws. While disabled, any valid binding is stored.
        if (await Scalar(db, tx, "SELECT enabled FROM meta WHERE id=1", ct) == 1) await Match(db, tx, binding, ct);
        await using var cmd = Command(db, tx, "UPDATE meta SET enabled=1,binding=$binding WHERE id=1");
        cmd.Parameters.AddWithValue("$binding", JsonSerializer.Serialize(binding));
        await cmd.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }

    public async Task DisableAndClearAsync(CancellationToken ct = default)
    {
        await using var db = await Open(ct);
        await using var tx = db.BeginTransaction();
        // All three tables are emptied together with the meta reset, so no data from the old
        // binding stays after consent is withdrawn.
        await Exec(db, tx, "DELETE FROM pending; DELETE FROM receipts; DELETE FROM identities; UPDATE meta SET enabled=0,binding=NULL WHERE id=1;", ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Returns false when the outbox is disabled, retention has already passed, or a limit is
    /// reached. Throws when the id already exists with a different payload. Returns true for a new
    /// row, or for a repeat whose pending or receipt row still exists.
    /// </summary>
    public async Task<bool> EnqueueAsync(UserFeedbackOutboxBinding binding, UserFeedbackFollowupBusiness business, CancellationToken ct = default)
    {
        ValidateBinding(binding);
        ValidateBusiness(binding, business);
        if (business.OriginalReceipt.ReceivedAtUtc > _time.GetUtcNow()) throw new ArgumentException("FOLLOWUP_ORIGINAL_RECEIPT_FUTURE");
        var payload = JsonSerializer.Serialize(business);
        var bytes = Encoding.UTF8.GetByteCount(payload);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
        // Retention runs for 90 days from the original receipt. ValidateBusiness rejects times
        // near DateTimeOffset.MaxValue, so AddDays(90) cannot overflow.
        var retain = business.OriginalReceipt.ReceivedAtUtc.AddDays(90).ToUnixTimeMilliseconds();
        await using var db = await Open(ct);
        await using var tx = db.BeginTransaction();
        // While disabled, this returns before Match, so no binding error is raised.
        if (await Scalar(db, tx, "SELECT enabled FROM meta WHERE id=1", ct) != 1) return false;
        await Match(db, tx, binding, ct);
        await Prune(db, tx, ct);
        // The transaction is committed before returning false so that the Prune deletions are
        // kept.
        if (retain <= Now)
        {
            await tx.CommitAsync(ct);
            return false;
        }
        // The delivery window is 14 days, but never longer than retention. For example, a receipt
        // 80 days old leaves 10 days of retention, so the deadline becomes that retention time.
        var deadline = Math.Min(checked(Now + (long)TimeSpan.FromDays(14).TotalMilliseconds), retain);
        var stored = false;
        await using (var query = Command(db, tx, "SELECT hash,deadline FROM identities WHERE id=$id", business.FollowupId))
        await using (var reader = await query.ExecuteReaderAsync(ct))
        {
            if (await reader.ReadAsync(ct))
            {
                stored = true;
                // The same id with a different payload hash is a conflict and never overwrites
                // stored data.
                if (reader.GetString(0) != hash) throw new InvalidDataException("FOLLOWUP_ID_CONFLICT");
                deadline = reader.GetInt64(1);
            }
        }
        if (stored)
        {
            // The identity outlives its pending row. After the deadline pruned that row, or after
            // a receipt was pruned, a repeat enqueue finds neither row and returns false instead
            // of queuing again.
            await using var idCmd = Command(db, tx, "SELECT (SELECT count(*) FROM pending WHERE id=$id)+(SELECT count(*) FROM receipts WHERE id=$id)", business.FollowupId);
            var exists = Convert.ToInt64(await idCmd.ExecuteScalarAsync(ct)) > 0;
            await tx.CommitAsync(ct);
            return exists;
        }
        // Limits are checked after Prune, so expired rows do not count against them. COALESCE
        // turns the empty-table sum into 0 rather than NULL, which Scalar could not convert. The
        // identities table is capped at 1000 rows, including those retained after delivery.
        if (await Scalar(db, tx, "SELECT count(*) FROM pending", ct) >= _maxRows || await Scalar(db, tx, "SELECT COALESCE(sum(bytes),0) FROM pending", ct) + bytes > _maxBytes || await Scalar(db, tx, "SELECT count(*) FROM identities", ct) >= 1000)
        {
            await tx.CommitAsync(ct);
            return false;
        }
        // Both inserts run in one transaction. next_try is set to now, so PeekAsync returns the
        // new row at once.
        await using (var cmd = Command(db, tx, "INSERT INTO identities VALUES($id,$hash,$deadline,$retain); INSERT INTO pending(id,payload,bytes,created,deadline,next_try) VALUES($id,$payload,$bytes,$now,$deadline,$now);", business.FollowupId))
        {
            cmd.Parameters.AddWithValue("$hash", hash);
            cmd.Parameters.AddWithValue("$deadline", deadline);
            cmd.Parameters.AddWithValue("$retain", retain);
            cmd.Parameters.AddWithValue("$payload", payload);
            cmd.Parameters.AddWithValue("$bytes", bytes);
            cmd.Parameters.AddWithValue("$now", Now);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
        return true;
    }

    /// <summary>
    /// PeekAsync returns only rows that are unpaused and due. ListPendingAsync returns every
    /// pending row, including paused and backed-off ones.
    /// </summary>
    public Task<IReadOnlyList<UserFeedbackFollowupOutboxItem>> PeekAsync(UserFeedbackOutboxBinding binding, int limit = 10, CancellationToken ct = default) => ReadPendingAsync(binding, limit, true, ct);
    public Task<IReadOnlyList<UserFeedbackFollowupOutboxItem>> ListPendingAsync(UserFeedbackOutboxBinding binding, int limit = 100, CancellationToken ct = default) => ReadPendingAsync(binding, limit, false, ct);

    private async Task<IReadOnlyList<UserFeedbackFollowupOutboxItem>> ReadPendingAsync(UserFeedbackOutboxBinding binding, int limit, bool readyOnly, CancellationToken ct)
    {
        ValidateBinding(binding);
        ValidateLimit(limit);
        await using var db = await Open(ct);
        await using var tx = db.BeginTransaction();
        if (await Scalar(db, tx, "SELECT enabled FROM meta WHERE id=1", ct) != 1) return [];
        await Match(db, tx, binding, ct);
        await Prune(db, tx, ct);
        var result = new List<UserFeedbackFollowupOutboxItem>();
        // $all=1 skips the readiness test. Rows come oldest first, and id breaks ties between rows
        // with the same created time.
        await using var cmd = Command(db, tx, "SELECT id,payload,attempts,deadline,paused FROM pending WHERE $all=1 OR (paused=0 AND next_try<=$now) ORDER BY created,id LIMIT $limit");
        cmd.Parameters.AddWithValue("$all", readyOnly ? 0 : 1);
        cmd.Parameters.AddWithValue("$now", Now);
        cmd.Parameters.AddWithValue("$limit", limit);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Each row is checked against its identity hash before parsing. A mismatch throws, the
            // transaction is left uncommitted, and so this call's pruning is rolled back as well.
            await VerifyPayload(db, tx, reader.GetString(0), reader.GetString(1), ct);
            result.Add(new(binding, Parse(binding, reader.GetString(0), reader.GetString(1)), reader.GetInt32(2), DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(3)), reader.GetInt64(4) == 1));
        }
        await tx.CommitAsync(ct);
        return result;
    }

    /// <summary>
    /// Ids that are not pending are ignored silently. Match throws when the outbox is disabled,
    /// because it requires enabled=1.
    /// </summary>
    public async Task FailedAsync(UserFeedbackOutboxBinding binding, Guid followupId, bool pause = false, CancellationToken ct = default)
    {
        ValidateBinding(binding);
        if (followupId == Guid.Empty) throw new ArgumentException("FOLLOWUP_ID_INVALID");
        await using var db = await Open(ct);
        await using var tx = db.BeginTransaction();
        await Match(db, tx, binding, ct);
        await Prune(db, tx, ct);
        await using var query = Command(db, tx, "SELECT attempts FROM pending WHERE id=$id", followupId);
        if (await query.ExecuteScalarAsync(ct) is { } old)
        {
            // Attempts stop at 20, which keeps the exponent and the stored count small.
            var attempts = Math.Min(Convert.ToInt32(old) + 1, 20);
            // MAX(paused,$pause) makes a pause permanent: a later call with pause=false never
            // unpauses the row.
            await using var cmd = Command(db, tx, "UPDATE pending SET attempts=$attempts,next_try=$next,paused=MAX(paused,$pause) WHERE id=$id", followupId);
            cmd.Parameters.AddWithValue("$attempts", attempts);
            // Backoff is 5 s × 2^(attempts−1), capped at one hour. Attempt 1 waits 5 s, attempt 10
            // waits 2,560 s, and from attempt 11 on (5,120 s) it waits 3,600 s.
            cmd.Parameters.AddWithValue("$next", checked(Now + (long)Math.Min(3_600_000, 5_000 * Math.Pow(2, attempts - 1))));
            cmd.Parameters.AddWithValue("$pause", pause ? 1 : 0);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
    }

    public async Task AcknowledgeAsync(UserFeedbackOutboxBinding binding, UserFeedbackFollowupReceipt receipt, CancellationToken ct = default)
    {
        ValidateBinding(binding);
        ArgumentNullException.ThrowIfNull(receipt);
        await using var db = await Open(ct);
        await using var tx = db.BeginTransaction();
        await Match(db, tx, binding, ct);
        await Prune(db, tx, ct);
        await using var query = Command(db, tx, "SELECT payload FROM pending WHERE id=$id", receipt.FollowupId);
        // For a pending follow-up, the payload is verified and the receipt is serialized by the
        // contract. The follow-up then moves to receipts, and its pending row is deleted in the
        // same statement.
        if (await query.ExecuteScalarAsync(ct) is string payload)
        {
            await VerifyPayload(db, tx, receipt.FollowupId.ToString("D"), payload, ct);
            var business = Parse(binding, receipt.FollowupId.ToString("D"), payload);
            var bytes = UserFeedbackFollowupContract.SerializeReceipt(receipt, business.ForHash(binding));
            await using var cmd = Command(db, tx, "INSERT INTO receipts VALUES($id,$payload,$receipt,$now); DELETE FROM pending WHERE id=$id;", receipt.FollowupId);
            cmd.Parameters.AddWithValue("$payload", payload);
            cmd.Parameters.AddWithValue("$receipt", Encoding.UTF8.GetString(bytes));
            cmd.Parameters.AddWithValue("$now", Now);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        else
        {
            await using var cmd = Command(db, tx, "SELECT payload,receipt FROM receipts WHERE id=$id", receipt.FollowupId);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // When neither table has the id, it was never queued, was pruned, or was cleared.
            if (!await reader.ReadAsync(ct)) throw new InvalidDataException("FOLLOWUP_ACK_UNKNOWN_OR_EXPIRED");
            await VerifyPayload(db, tx, receipt.FollowupId.ToString("D"), reader.GetString(0), ct);
            var business = Parse(binding, receipt.FollowupId.ToString("D"), reader.GetString(0));
            var old = UserFeedbackFollowupContract.ParseReceipt(Encoding.UTF8.GetBytes(reader.GetString(1)), business.ForHash(binding));
            UserFeedbackFollowupContract.ValidateReceipt(receipt, business.ForHash(binding));
            // A repeat acknowledgement succeeds without writing when it compares equal to the
            // stored receipt. Any difference is rejected.
            if (receipt != old) throw new InvalidDataException("FOLLOWUP_ACK_CONFLICT");
        }
        // Pruning again applies the 100-receipt cap to the receipt that was just inserted.
        await Prune(db, tx, ct);
        await tx.CommitAsync(ct);
    }

    public async Task<IReadOnlyList<UserFeedbackFollowupLocalReceipt>> ReadReceiptsAsync(UserFeedbackOutboxBinding binding, int limit = 100, CancellationToken ct = default)
    {
        ValidateBinding(binding);
        ValidateLimit(limit);
        await using var db = await Open(ct);
        await using var tx = db.BeginTransaction();
        if (await Scalar(db, tx, "SELECT enabled FROM meta WHERE id=1", ct) != 1) return [];
        await Match(db, tx, binding, ct);
        await Prune(db, tx, ct);
        var result = new List<UserFeedbackFollowupLocalReceipt>();
        // Newest confirmations come first. Prune already limits the table to 100 rows, which
        // matches the largest allowed limit.
        await using var cmd = Command(db, tx, "SELECT id,payload,receipt FROM receipts ORDER BY confirmed DESC,id DESC LIMIT $limit");
        cmd.Parameters.AddWithValue("$limit", limit);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            await VerifyPayload(db, tx, reader.GetString(0), reader.GetString(1), ct);
            var business = Parse(binding, reader.GetString(0), reader.GetString(1));
            result.Add(new(business, UserFeedbackFollowupContract.ParseReceipt(Encoding.UTF8.GetBytes(reader.GetString(2)), business.ForHash(binding))));
        }
        await tx.CommitAsync(ct);
        return result;
    }

    /// <summary>
    /// Stored payloads are checked the same way as new input, with a 4096-byte size cap added. The
    /// payload's FollowupId must also match the row id in "D" format, so a payload cannot be moved
    /// to another row.
    /// </summary>
    private static UserFeedbackFollowupBusiness Parse(UserFeedbackOutboxBinding binding, string id, string payload)
    {
        if (Encoding.UTF8.GetByteCount(payload) > 4096) throw new InvalidDataException("FOLLOWUP_STORAGE_INVALID");
        var business = JsonSerializer.Deserialize<UserFeedbackFollowupBusiness>(payload) ?? throw new InvalidDataException("FOLLOWUP_STORAGE_INVALID");
        ValidateBusiness(binding, business);
        if (business.FollowupId.ToString("D") != id) throw new InvalidDataException("FOLLOWUP_STORAGE_INVALID");
        return business;
    }
    private static void ValidateBusiness(UserFeedbackOutboxBinding binding, UserFeedbackFollowupBusiness business)
    {
        ArgumentNullException.ThrowIfNull(business);
        var receipt = business.OriginalReceipt;
        // The receipt must be schema version 1 with a zero UTC offset, fall after the Unix epoch,
        // leave 90 days of room before MaxValue, and have a valid hash.
        if (receipt is null || receipt.SchemaVersion != 1 || receipt.ReceivedAtUtc.Offset != TimeSpan.Zero || receipt.ReceivedAtUtc <= DateTimeOffset.UnixEpoch || receipt.ReceivedAtUtc > DateTimeOffset.MaxValue.AddDays(-90) || !ValidHash(receipt.RequestHash)) throw new ArgumentException("FOLLOWUP_ORIGINAL_RECEIPT_INVALID");
        // The returned value is not used, so this call matters only for whatever it throws.
        UserFeedbackFollowupContract.RequestHash(business.ForHash(binding));
    }
    /// <summary>
    /// Accepts exactly 64 uppercase hex characters, the form Convert.ToHexString produces.
    /// Lowercase input is rejected.
    /// </summary>
    private static bool ValidHash(string? value) => value is { Length: 64 } && value.All(c => char.IsAsciiHexDigitUpper(c) || char.IsAsciiDigit(c));
    private static void ValidateBinding(UserFeedbackOutboxBinding binding)
    {
        // ConsentVersion must be 1 to 80 characters, each an ASCII letter, a digit, '-', '.' or
        // '_'.
        if (binding is null || !ValidHash(binding.DeviceKeyHash) || binding.GrantId == Guid.Empty || binding.ConsentVersion is not { Length: > 0 and <= 80 } || binding.ConsentVersion.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_')) throw new ArgumentException("FOLLOWUP_BINDING_INVALID");
    }
    private static void ValidateLimit(int limit) { if (limit is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(limit)); }

    private static async Task Match(SqliteConnection db, SqliteTransaction tx, UserFeedbackOutboxBinding binding, CancellationToken ct)
    {
        // Bindings are compared by their exact JSON serialization, so equality depends on the
        // serializer output. A disabled outbox never matches.
        await using var cmd = Command(db, tx, "SELECT count(*) FROM meta WHERE id=1 AND enabled=1 AND binding=$binding");
        cmd.Parameters.AddWithValue("$binding", JsonSerializer.Serialize(binding));
        if (Convert.ToInt64(await cmd.ExecuteScalarAsync(ct)) != 1) throw new InvalidOperationException("FOLLOWUP_BINDING_MISMATCH");
    }
    private async Task Prune(SqliteConnection db, SqliteTransaction tx, CancellationToken ct)
    {
        // In order, this removes pending rows past their delivery deadline, then identities past
        // retention together with their receipts, then receipts confirmed over 90 days ago, then
        // all but the newest 100 receipts. LIMIT -1 OFFSET 100 selects every row after the first
        // 100.
        await using var cmd = Command(db, tx, "DELETE FROM pending WHERE deadline<=$now; DELETE FROM receipts WHERE id IN (SELECT id FROM identities WHERE retain_until<=$now); DELETE FROM identities WHERE retain_until<=$now; DELETE FROM receipts WHERE confirmed<=$cutoff; DELETE FROM receipts WHERE id IN (SELECT id FROM receipts ORDER BY confirmed DESC,id DESC LIMIT -1 OFFSET 100);");
        cmd.Parameters.AddWithValue("$now", Now); cmd.Parameters.AddWithValue("$cutoff", Now - (long)TimeSpan.FromDays(90).TotalMilliseconds);
        await cmd.ExecuteNonQueryAsync(ct);
    }
    private static async Task VerifyPayload(SqliteConnection db, SqliteTransaction tx, string id, string payload, CancellationToken ct)
    {
        await using var cmd = Command(db, tx, "SELECT hash FROM identities WHERE id=$id");
        cmd.Parameters.AddWithValue("$id", id);
        // A missing identity is treated like a hash mismatch. Both mean stored data cannot be
        // trusted.
        if (await cmd.ExecuteScalarAsync(ct) is not string hash || hash != Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)))) throw new InvalidDataException("FOLLOWUP_STORAGE_INTEGRITY");
    }
    private async Task<SqliteConnection> Open(CancellationToken ct)
    {
        CheckPath();
        // Pooling is off, so every call opens the file again after CheckPath. DefaultTimeout is 1
        // second, so a locked database fails quickly.
        var builder = new SqliteConnectionStringBuilder { DataSource = _path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false, DefaultTimeout = 1 };
        var db = new SqliteConnection(builder.ToString());
        // A page size of 4096 times 512 pages limits the database to 2 MiB. SQLite applies
        // page_size only to a new or vacuumed database. secure_delete overwrites freed content,
        // and synchronous=FULL syncs on each commit.
        try { await db.OpenAsync(ct); await Exec(db, null, "PRAGMA page_size=4096; PRAGMA max_page_count=512; PRAGMA secure_delete=ON; PRAGMA synchronous=FULL;", ct); return db; }
        catch { await db.DisposeAsync(); throw; }
    }
    private void CheckPath()
    {
        // The database file, each sidecar and every ancestor directory up to the root are checked
        // for symlinks and reparse points. GetDirectoryName returns null at the root, which ends
        // the walk.
        foreach (var artifact in new[] { _path, _path + "-journal", _path + "-wal", _path + "-shm" })
            for (var current = artifact; current is not null; current = Path.GetDirectoryName(current))
                if (new FileInfo(current).LinkTarget is not null || new DirectoryInfo(current).LinkTarget is not null || ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)) throw new IOException("Followup storage cannot use links");
    }
    /// <summary>
    /// $id is always bound as a lowercase "D"-format string, the same form Parse and VerifyPayload
    /// compare against.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection db, SqliteTransaction? tx, string sql, Guid? id = null)
    { var c = db.CreateCommand(); c.Transaction = tx; c.CommandText = sql; if (id is not null) c.Parameters.AddWithValue("$id", id.Value.ToString("D")); return c; }
    private static async Task Exec(SqliteConnection db, SqliteTransaction? tx, string sql, CancellationToken ct) { await using var cmd = Command(db, tx, sql); await cmd.ExecuteNonQueryAsync(ct); }
    /// <summary>
    /// Convert.ToInt64 turns a missing row (null) into 0, so a missing meta row reads as disabled.
    /// </summary>
    private static async Task<long> Scalar(SqliteConnection db, SqliteTransaction tx, string sql, CancellationToken ct) { await using var cmd = Command(db, tx, sql); return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct)); }
}
