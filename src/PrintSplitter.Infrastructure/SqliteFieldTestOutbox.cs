/*
 * Holds field-test results in a local SQLite file until a server receipt confirms them, tied to
 * the consent binding recorded in a single metadata row. Every public call opens its own
 * connection, takes a write lock with an immediate transaction, checks the stored binding, prunes
 * old rows, and then does its work. InitializeAsync must run first to create the tables. Results
 * move from pending (no receipt) to confirmed history. Delivery is PeekAsync, then either
 * FailedAsync, which schedules a retry, or AcknowledgeAsync.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PrintSplitter.Application;

namespace PrintSplitter.Infrastructure;

public sealed class SqliteFieldTestOutbox : IFieldTestOutbox
{
    /// <summary>
    /// Quota limits that EnqueueAsync enforces against unconfirmed rows only.
    /// </summary>
    private readonly string _path; private readonly TimeProvider _time; private readonly int _maxRows; private readonly long _maxBytes;
    public SqliteFieldTestOutbox(string dataRoot, TimeProvider? timeProvider=null, int maxRows=1000, long maxBytes=4194304)
    {
        // Both limits must lie in their ranges, at most 1000 rows and 4194304 bytes; a value
        // outside either range throws.
        if (maxRows is <1 or >1000 || maxBytes is <1 or >4194304) throw new ArgumentOutOfRangeException(nameof(maxRows));
        // The database always lives at the absolute dataRoot/FieldTests/outbox.db.
        _path=Path.Combine(Path.GetFullPath(dataRoot),"FieldTests","outbox.db"); _time=timeProvider??TimeProvider.System; _maxRows=maxRows; _maxBytes=maxBytes;
    }
    public async Task InitializeAsync(CancellationToken ct=default)
    {
        // The path is checked before the directory is created and again after, so a link that
        // already exists or appears along the path is rejected before SQLite opens the file.
        CheckPath();
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        CheckPath();
        await using var db=await Open(ct);
        // A rollback journal is used instead of WAL. The CHECK keeps field_meta to exactly one
        // row, and INSERT OR IGNORE seeds that row without resetting it. Times are Unix
        // milliseconds.
        await Exec(db,null,"""
PRAGMA journal_mode=DELETE;
CREATE TABLE IF NOT EXISTS field_meta(id INTEGER PRIMARY KEY CHECK(id=1), enabled INTEGER NOT NULL DEFAULT 0,
  binding TEXT, generation TEXT, expired INTEGER NOT NULL DEFAULT 0);
INSERT OR IGNORE INTO field_meta(id) VALUES(1);
CREATE TABLE IF NOT EXISTS field_results(id TEXT PRIMARY KEY, assignment TEXT NOT NULL, payload TEXT NOT NULL,
  bytes INTEGER NOT NULL, created INTEGER NOT NULL, next_try INTEGER NOT NULL, attempts INTEGER NOT NULL DEFAULT 0,
  receipt TEXT, confirmed INTEGER);
""",ct);
    }
    public async Task EnableAsync(FieldTestOutboxBinding binding, CancellationToken ct=default)
    {
        // The binding is validated and serialized before the database is touched.
        var key=BindingKey(binding); await using var db=await Open(ct);
        // deferred:false starts BEGIN IMMEDIATE, so the read-then-write below cannot interleave
        // with another writer.
        using var tx=db.BeginTransaction(deferred:false);
        // When the store is already enabled, it may only be re-enabled with the identical binding.
        // When it is disabled, the consent generation last stored must differ, because
        // DisableAndClearAsync leaves generation in place. For example, disabling and then
        // enabling with the same generation throws.
        if(await Scalar(db,tx,"SELECT enabled FROM field_meta WHERE id=1",ct)==1) await Match(db,tx,key,ct);
        else { await using var last=Command(db,tx,"SELECT generation FROM field_meta WHERE id=1");
            if((await last.ExecuteScalarAsync(ct) as string) is {} previous && previous==binding.ConsentGeneration.ToString("D")) throw new InvalidOperationException("FIELD_TEST_NEW_CONSENT_GENERATION_REQUIRED"); }
        await using var cmd=Command(db,tx,"UPDATE field_meta SET enabled=1,binding=$binding,generation=$generation WHERE id=1"); cmd.Parameters.AddWithValue("$binding",key); cmd.Parameters.AddWithValue("$generation",binding.ConsentGeneration.ToString("D")); await cmd.ExecuteNonQueryAsync(ct); await tx.CommitAsync(ct);
    }
    public async Task DisableAndClearAsync(CancellationToken ct=default)
    { await using var db=await Open(ct); using var tx=db.BeginTransaction(deferred:false); await Exec(db,tx,"DELETE FROM field_results; UPDATE field_meta SET enabled=0,binding=NULL,expired=0 WHERE id=1;",ct); await tx.CommitAsync(ct); }
    public async Task<bool> EnqueueAsync(FieldTestOutboxBinding binding, FieldTestAssignment trustedAssignment, FieldTestResultSubmission result, CancellationToken ct=default)
    {
        // Results are stored as their serialized UTF-8 text, so later duplicate checks compare
        // exact strings.
        var key=BindingKey(binding); var assignment=FieldTestResultContract.SnapshotAssignment(trustedAssignment); result=FieldTestResultContract.Bind(result,assignment); byte[] bytes=FieldTestResultContract.Serialize(result), planBytes=FieldTestResultContract.SerializeAssignment(assignment);
        string json=System.Text.Encoding.UTF8.GetString(bytes), plan=System.Text.Encoding.UTF8.GetString(planBytes);
        await using var db=await Open(ct);
        using var tx=db.BeginTransaction(deferred:false);
        // When disabled, the call reports false without raising an error.
        if(await Scalar(db,tx,"SELECT enabled FROM field_meta WHERE id=1",ct)!=1) return false;
        // Pruning happens before the quota count, so expired rows do not use up space.
        await Match(db,tx,key,ct); await Prune(db,tx,ct);
        await using(var idCmd=Command(db,tx,"SELECT payload,assignment FROM field_results WHERE id=$id"))
        { idCmd.Parameters.AddWithValue("$id",result.ResultId.ToString("D")); await using var reader=await idCmd.ExecuteReaderAsync(ct); if(await reader.ReadAsync(ct)){ if(reader.GetString(0)!=json || reader.GetString(1)!=plan) throw new InvalidDataException("FIELD_TEST_RESULT_CONFLICT"); await reader.DisposeAsync(); await tx.CommitAsync(ct); return true; } }
        // Only unconfirmed rows count toward quota. For example, with 4194304 allowed and 4194000
        // pending, a 400-byte entry gives 4194400, so it returns false. The commit still keeps the
        // prune.
        if(await Scalar(db,tx,"SELECT count(*) FROM field_results WHERE receipt IS NULL",ct)>=_maxRows || await Scalar(db,tx,"SELECT COALESCE(sum(bytes),0) FROM field_results WHERE receipt IS NULL",ct)+bytes.Length+planBytes.Length>_maxBytes)
        { await tx.CommitAsync(ct); return false; }
        // next_try equals created, so a new result is due at once.
        await using var cmd=Command(db,tx,"INSERT INTO field_results(id,assignment,payload,bytes,created,next_try) VALUES($id,$plan,$payload,$bytes,$now,$now)");
        cmd.Parameters.AddWithValue("$id",result.ResultId.ToString("D")); cmd.Parameters.AddWithValue("$plan",plan); cmd.Parameters.AddWithValue("$payload",json); cmd.Parameters.AddWithValue("$bytes",bytes.Length+planBytes.Length); cmd.Parameters.AddWithValue("$now",Now);
        await cmd.ExecuteNonQueryAsync(ct); await tx.CommitAsync(ct); return true;
    }
    public async Task<IReadOnlyList<FieldTestOutboxItem>> PeekAsync(FieldTestOutboxBinding binding,int limit=10,CancellationToken ct=default)
    {
        // Reads the oldest due items first. Peeking changes nothing but pruning, so items stay
        // queued until acknowledged or failed.
        CheckLimit(limit); var key=BindingKey(binding); await using var db=await Open(ct); using var tx=db.BeginTransaction(deferred:false);
        if(await Scalar(db,tx,"SELECT enabled FROM field_meta WHERE id=1",ct)!=1) return Array.Empty<FieldTestOutboxItem>();
        await Match(db,tx,key,ct); await Prune(db,tx,ct);
        var result=new List<FieldTestOutboxItem>();
        // Ordering by id breaks ties between equal created times, which keeps batches stable.
        await using var cmd=Command(db,tx,"SELECT id,assignment,payload,attempts FROM field_results WHERE receipt IS NULL AND next_try<=$now ORDER BY created,id LIMIT $limit");
        cmd.Parameters.AddWithValue("$now",Now); cmd.Parameters.AddWithValue("$limit",limit);
        await using(var reader=await cmd.ExecuteReaderAsync(ct)) while(await reader.ReadAsync(ct)) result.Add(ReadItem(reader,binding));
        await tx.CommitAsync(ct); return result;
    }
    public async Task FailedAsync(FieldTestOutboxBinding binding, Guid resultId, CancellationToken ct=default)
    {
        // Match throws when the store is disabled, so a failure report on a disabled store is an
        // error, not a no-op.
        var key=BindingKey(binding); if(resultId==Guid.Empty) throw new ArgumentException("FIELD_TEST_ID_INVALID"); await using var db=await Open(ct); using var tx=db.BeginTransaction(deferred:false);
        await Match(db,tx,key,ct); await Prune(db,tx,ct);
        await using var query=Command(db,tx,"SELECT attempts FROM field_results WHERE id=$id AND receipt IS NULL"); query.Parameters.AddWithValue("$id",resultId.ToString("D"));
        // An unknown or already confirmed ID changes nothing. Otherwise attempts is capped at 20
        // and the delay is 5000·2^(attempts−1) ms, capped at one hour: 5 s, 10 s, 20 s and so on.
        // Attempt 11 gives 5,120,000, which is capped to 3,600,000.
        if(await query.ExecuteScalarAsync(ct) is {} raw) { int attempts=Math.Min(Convert.ToInt32(raw)+1,20); await using var cmd=Command(db,tx,"UPDATE field_results SET attempts=$attempts,next_try=$next WHERE id=$id AND receipt IS NULL"); cmd.Parameters.AddWithValue("$id",resultId.ToString("D")); cmd.Parameters.AddWithValue("$attempts",attempts); cmd.Parameters.AddWithValue("$next",checked(Now+(long)Math.Min(3_600_000,5000*Math.Pow(2,attempts-1)))); await cmd.ExecuteNonQueryAsync(ct); }
        await tx.CommitAsync(ct);
    }
    public async Task AcknowledgeAsync(FieldTestOutboxBinding binding, FieldTestReceipt receipt, CancellationToken ct=default)
    {
        var key=BindingKey(binding); ArgumentNullException.ThrowIfNull(receipt); await using var db=await Open(ct); using var tx=db.BeginTransaction(deferred:false);
        await Match(db,tx,key,ct); await Prune(db,tx,ct);
        // The receipt must name a stored row, pass validation against this binding and stored
        // result, and be dated at most 5 minutes ahead of the clock. A row that is already
        // confirmed accepts only an equal receipt.
        await using(var query=Command(db,tx,"SELECT id,assignment,payload,attempts,receipt FROM field_results WHERE id=$id"))
        { query.Parameters.AddWithValue("$id",receipt.ResultId.ToString("D")); await using var reader=await query.ExecuteReaderAsync(ct); if(!await reader.ReadAsync(ct)) throw new InvalidDataException("FIELD_TEST_RECEIPT_UNKNOWN"); var item=ReadItem(reader,binding); FieldTestOutboxContract.ValidateReceipt(binding,item.Result,receipt); if(receipt.ReceivedAtUtc>_time.GetUtcNow().AddMinutes(5)) throw new InvalidDataException("FIELD_TEST_RECEIPT_FUTURE"); if(!reader.IsDBNull(4) && FieldTestOutboxContract.ParseReceipt(System.Text.Encoding.UTF8.GetBytes(reader.GetString(4)),binding,item.Result)!=receipt) throw new InvalidDataException("FIELD_TEST_RECEIPT_CONFLICT"); }
        // The receipt IS NULL guard makes a repeated identical acknowledgement leave the first
        // confirmed time unchanged.
        await using var cmd=Command(db,tx,"UPDATE field_results SET receipt=$receipt,confirmed=$now WHERE id=$id AND receipt IS NULL");
        // Pruning again after confirming enforces the 1000-entry history cap immediately.
        cmd.Parameters.AddWithValue("$receipt",JsonSerializer.Serialize(receipt)); cmd.Parameters.AddWithValue("$now",Now); cmd.Parameters.AddWithValue("$id",receipt.ResultId.ToString("D")); await cmd.ExecuteNonQueryAsync(ct); await Prune(db,tx,ct); await tx.CommitAsync(ct);
    }
    public async Task<IReadOnlyList<FieldTestReceiptHistoryItem>> ReadReceiptsAsync(FieldTestOutboxBinding binding,int limit=100,CancellationToken ct=default)
    {
        CheckLimit(limit); var key=BindingKey(binding); await using var db=await Open(ct); using var tx=db.BeginTransaction(deferred:false);
        if(await Scalar(db,tx,"SELECT enabled FROM field_meta WHERE id=1",ct)!=1) return Array.Empty<FieldTestReceiptHistoryItem>();
        await Match(db,tx,key,ct); await Prune(db,tx,ct);
        var result=new List<FieldTestReceiptHistoryItem>();
        // Newest confirmations come first. Each stored receipt is reparsed and checked against the
        // caller's binding.
        await using var cmd=Command(db,tx,"SELECT id,assignment,payload,attempts,receipt FROM field_results WHERE receipt IS NOT NULL ORDER BY confirmed DESC,id LIMIT $limit");
        cmd.Parameters.AddWithValue("$limit",limit);
        await using var reader=await cmd.ExecuteReaderAsync(ct);
        while(await reader.ReadAsync(ct)) { var item=ReadItem(reader,binding); result.Add(new(item,FieldTestOutboxContract.ParseReceipt(System.Text.Encoding.UTF8.GetBytes(reader.GetString(4)),binding,item.Result))); }
        await tx.CommitAsync(ct); return result;
    }
    public async Task<FieldTestOutboxStats> StatsAsync(CancellationToken ct=default)
    { await using var db=await Open(ct); using var tx=db.BeginTransaction(deferred:false); await Prune(db,tx,ct); bool enabled=await Scalar(db,tx,"SELECT enabled FROM field_meta WHERE id=1",ct)==1; long queued=await Scalar(db,tx,"SELECT count(*) FROM field_results WHERE receipt IS NULL",ct), bytes=await Scalar(db,tx,"SELECT COALESCE(sum(bytes),0) FROM field_results WHERE receipt IS NULL",ct), expired=await Scalar(db,tx,"SELECT expired FROM field_meta WHERE id=1",ct); var stats=new FieldTestOutboxStats(enabled,queued,bytes,expired); await tx.CommitAsync(ct); return stats; }

    private static FieldTestOutboxItem ReadItem(SqliteDataReader reader, FieldTestOutboxBinding binding)
    {
        // Expects columns in the order id, assignment, payload, attempts. The assignment is parsed
        // first because parsing the payload depends on it.
        var plan=FieldTestResultContract.ParseAssignment(System.Text.Encoding.UTF8.GetBytes(reader.GetString(1))); var item=FieldTestResultContract.Parse(System.Text.Encoding.UTF8.GetBytes(reader.GetString(2)),plan);
        // A stored ID that differs from the payload's ResultId, or an attempt count outside 0–20,
        // is treated as corrupt storage.
        if(item.ResultId.ToString("D")!=reader.GetString(0) || reader.GetInt32(3) is <0 or >20) throw new InvalidDataException("FIELD_TEST_STORAGE_INVALID"); return new FieldTestOutboxItem(binding,plan,item,reader.GetInt32(3));
    }
    private async Task Prune(SqliteConnection db,SqliteTransaction tx,CancellationToken ct)
    { await using var cmd=Command(db,tx,"""
UPDATE field_meta SET expired=expired+(SELECT count(*) FROM field_results WHERE receipt IS NULL AND created<=$pending) WHERE id=1;
DELETE FROM field_results WHERE receipt IS NULL AND created<=$pending;
DELETE FROM field_results WHERE receipt IS NOT NULL AND confirmed<=$history;
DELETE FROM field_results WHERE id IN (SELECT id FROM field_results WHERE receipt IS NOT NULL ORDER BY confirmed DESC,id LIMIT -1 OFFSET 1000);
"""); cmd.Parameters.AddWithValue("$pending",Now-(long)TimeSpan.FromDays(14).TotalMilliseconds); cmd.Parameters.AddWithValue("$history",Now-(long)TimeSpan.FromDays(90).TotalMilliseconds); await cmd.ExecuteNonQueryAsync(ct); }
    private long Now => _time.GetUtcNow().ToUnixTimeMilliseconds();
    /// <summary>
    /// The binding key is compared as an exact JSON string, so any field difference is a mismatch.
    /// </summary>
    private static string BindingKey(FieldTestOutboxBinding binding)=>JsonSerializer.Serialize(FieldTestOutboxContract.Validate(binding));
    private static void CheckLimit(int limit) { if(limit is <1 or >100) throw new ArgumentOutOfRangeException(nameof(limit)); }
    /// <summary>
    /// Throws both when the store is disabled and when the binding differs.
    /// </summary>
    private static async Task Match(SqliteConnection db,SqliteTransaction tx,string key,CancellationToken ct){ await using var cmd=Command(db,tx,"SELECT count(*) FROM field_meta WHERE id=1 AND enabled=1 AND binding=$binding"); cmd.Parameters.AddWithValue("$binding",key); if(Convert.ToInt64(await cmd.ExecuteScalarAsync(ct))!=1) throw new InvalidOperationException("FIELD_TEST_BINDING_MISMATCH"); }
    private async Task<SqliteConnection> Open(CancellationToken ct)
    { CheckPath(); var db=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=_path,Mode=SqliteOpenMode.ReadWriteCreate,Pooling=false,DefaultTimeout=2}.ToString()); try{await db.OpenAsync(ct);await Exec(db,null,"PRAGMA page_size=4096; PRAGMA max_page_count=16384; PRAGMA secure_delete=ON; PRAGMA synchronous=FULL;",ct);return db;}catch{await db.DisposeAsync();throw;} }
    /// <summary>
    /// Walks the database and each possible companion file up through every ancestor directory,
    /// rejecting any symbolic link or reparse point found along the way.
    /// </summary>
    private void CheckPath(){foreach(var candidate in new[]{_path,_path+"-journal",_path+"-wal",_path+"-shm"})for(string? p=candidate;p is not null;p=Path.GetDirectoryName(p)){ if(new FileInfo(p).LinkTarget is not null||new DirectoryInfo(p).LinkTarget is not null||((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0))throw new IOException("Field test storage cannot use links"); }}
    /// <summary>
    /// Every command is attached to the caller's transaction, which Microsoft.Data.Sqlite requires
    /// while one is open.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection db,SqliteTransaction? tx,string sql){var c=db.CreateCommand();c.Transaction=tx;c.CommandText=sql;return c;}
    private static async Task Exec(SqliteConnection db,SqliteTransaction? tx,string sql,CancellationToken ct){await using var cmd=Command(db,tx,sql);await cmd.ExecuteNonQueryAsync(ct);}
    /// <summary>
    /// Results are widened to long, so flags, counts and byte sums share one helper.
    /// </summary>
    private static async Task<long> Scalar(SqliteConnection db,SqliteTransaction tx,string sql,CancellationToken ct){await using var cmd=Command(db,tx,sql);return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));}
}
