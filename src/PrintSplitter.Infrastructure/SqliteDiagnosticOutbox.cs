/*
 * Stores diagnostic events in a local SQLite file under the data root, accepting them only while
 * the single meta row's enabled flag is set, and later hands due events to an uploader that
 * reports success, failure or a batch receipt. Every public method opens its own connection, and
 * most run inside one transaction that first prunes rows older than 14 days, so caps,
 * deduplication and reads never see expired data. Counters for dropped and deduplicated events
 * live on the meta row beside the consent flag. InitializeAsync must run first because the other
 * methods assume its tables exist.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PrintSplitter.Application;
using PrintSplitter.Domain;
namespace PrintSplitter.Infrastructure;
public sealed class SqliteDiagnosticOutbox:IDiagnosticOutbox,IDiagnosticReceiptOutbox{private readonly string _path;private readonly TimeProvider _time;private readonly int _maxRows;private readonly long _maxBytes;private readonly int _maxDatabasePages;
/// <summary>
/// Accepts maxRows 1 to 5000, maxBytes 1 to 25 MiB and maxDatabasePages 16 to 3072, so with
/// 4096-byte pages the file stays at or under 12 MiB. The database always sits at
/// Diagnostics/outbox.db under the full dataRoot path.
/// </summary>
public SqliteDiagnosticOutbox(string dataRoot,TimeProvider? timeProvider=null,int maxRows=5000,long maxBytes=25*1024*1024,int maxDatabasePages=3072){if(maxRows<1||maxRows>5000||maxBytes<1||maxBytes>25*1024*1024)throw new ArgumentOutOfRangeException(nameof(maxRows));if(maxDatabasePages<16||maxDatabasePages>3072)throw new ArgumentOutOfRangeException(nameof(maxDatabasePages));_path=Path.Combine(Path.GetFullPath(dataRoot),"Diagnostics","outbox.db");_time=timeProvider??TimeProvider.System;_maxRows=maxRows;_maxBytes=maxBytes;_maxDatabasePages=maxDatabasePages;}
/// <summary>
/// The path is checked again after the directory is created, so a reparse point that exists by then
/// is still refused. The meta table's CHECK allows only row 1, and enabled defaults to 0, so
/// nothing is queued until EnableAsync runs. The UNIQUE fingerprint makes duplicate content
/// detectable, and the CHECK limits stored receipt bodies to 1024 bytes.
/// </summary>
public async Task InitializeAsync(CancellationToken ct=default){CheckPath();Directory.CreateDirectory(Path.GetDirectoryName(_path)!);CheckPath();await using var db=await Open(ct);await Execute(db,null,"PRAGMA journal_mode=DELETE; CREATE TABLE IF NOT EXISTS outbox_meta(id INTEGER PRIMARY KEY CHECK(id=1),enabled INTEGER NOT NULL DEFAULT 0,dropped INTEGER NOT NULL DEFAULT 0,dedup INTEGER NOT NULL DEFAULT 0); INSERT OR IGNORE INTO outbox_meta(id) VALUES(1); CREATE TABLE IF NOT EXISTS diagnostic_events(id TEXT PRIMARY KEY,fingerprint TEXT NOT NULL UNIQUE,payload TEXT NOT NULL,bytes INTEGER NOT NULL,created INTEGER NOT NULL,next_try INTEGER NOT NULL,occurrences INTEGER NOT NULL DEFAULT 1,attempts INTEGER NOT NULL DEFAULT 0); CREATE INDEX IF NOT EXISTS ix_diagnostic_next ON diagnostic_events(next_try); CREATE TABLE IF NOT EXISTS diagnostic_receipts(id TEXT PRIMARY KEY,received INTEGER NOT NULL,expected TEXT NOT NULL,response BLOB NOT NULL CHECK(length(response)<=1024),response_sha256 TEXT NOT NULL);",ct);}
public async Task EnableAsync(CancellationToken ct=default){await using var db=await Open(ct);await Execute(db,null,"UPDATE outbox_meta SET enabled=1 WHERE id=1",ct);}
/// <summary>
/// One transaction turns consent off and wipes events and receipts together, but the dropped and
/// dedup counters survive.
/// </summary>
public async Task DisableAndClearAsync(CancellationToken ct=default){await using var db=await Open(ct);await using var tx=db.BeginTransaction();await Execute(db,tx,"UPDATE outbox_meta SET enabled=0 WHERE id=1; DELETE FROM diagnostic_events; DELETE FROM diagnostic_receipts;",ct);await tx.CommitAsync(ct);}
/// <summary>
/// Copying Methods to a new array means the value that is validated, serialized and hashed cannot
/// change while this runs. The fingerprint hashes the event with EventId blanked, so two reports
/// that differ only in id get the same hash. Payloads over 2048 UTF-8 bytes throw. Without consent
/// it returns false and the uncommitted transaction writes nothing.
/// </summary>
public async Task<bool> EnqueueAsync(DiagnosticEvent item,CancellationToken ct=default){ArgumentNullException.ThrowIfNull(item);ArgumentNullException.ThrowIfNull(item.Methods);item=item with{Methods=item.Methods.ToArray()};DiagnosticSanitizer.Validate(item);var payload=JsonSerializer.Serialize(item);var size=Encoding.UTF8.GetByteCount(payload);if(size>2048)throw new InvalidDataException("Diagnostic event exceeds2048 bytes");var normalized=item with{EventId=Guid.Empty};var hash=Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(normalized)));await using var db=await Open(ct);await using var tx=db.BeginTransaction();if(await Scalar(db,tx,"SELECT enabled FROM outbox_meta WHERE id=1",ct)!=1)return false;
// Pruning first keeps expired rows out of the cap totals and the duplicate checks.
await Prune(db,tx,ct);
// A resend of an id already stored returns true if its content hash matches. If the content
// differs, it counts as dropped and returns false.
await using(var old=Command(db,tx,"SELECT fingerprint FROM diagnostic_events WHERE id=$id")){old.Parameters.AddWithValue("$id",item.EventId.ToString("D"));var previous=await old.ExecuteScalarAsync(ct)as string;if(previous!=null){if(previous!=hash)await Execute(db,tx,"UPDATE outbox_meta SET dropped=dropped+1 WHERE id=1",ct);await tx.CommitAsync(ct);return previous==hash;}}
// Identical content under a new id only bumps occurrences, capped at int.MaxValue so PeekAsync can
// still read it with GetInt32.
await using(var incrementCmd=Command(db,tx,"UPDATE diagnostic_events SET occurrences=MIN(occurrences+1,2147483647) WHERE fingerprint=$hash")){incrementCmd.Parameters.AddWithValue("$hash",hash);var changed=await incrementCmd.ExecuteNonQueryAsync(ct);if(changed>0){await Execute(db,tx,"UPDATE outbox_meta SET dedup=dedup+1 WHERE id=1",ct);await tx.CommitAsync(ct);return true;}}
// Example: with maxBytes at 26214400, stored bytes of 26214000 and an incoming size of 500 give
// 26214500, so the event is dropped and false is returned.
var rows=await Scalar(db,tx,"SELECT count(*) FROM diagnostic_events",ct);var bytes=await Scalar(db,tx,"SELECT COALESCE(sum(bytes),0) FROM diagnostic_events",ct);if(rows>=_maxRows||bytes+size>_maxBytes){await Execute(db,tx,"UPDATE outbox_meta SET dropped=dropped+1 WHERE id=1",ct);await tx.CommitAsync(ct);return false;}
// next_try starts equal to created, so a new event is due to PeekAsync at once.
await using var insert=Command(db,tx,"INSERT OR IGNORE INTO diagnostic_events(id,fingerprint,payload,bytes,created,next_try) VALUES($id,$hash,$payload,$bytes,$now,$now)");insert.Parameters.AddWithValue("$id",item.EventId.ToString("D"));insert.Parameters.AddWithValue("$hash",hash);insert.Parameters.AddWithValue("$payload",payload);insert.Parameters.AddWithValue("$bytes",size);insert.Parameters.AddWithValue("$now",Now);
// If an id or fingerprint conflict slips past the checks above, the ignored insert affects 0 rows
// and counts as dropped.
var inserted=await insert.ExecuteNonQueryAsync(ct);if(inserted!=1)await Execute(db,tx,"UPDATE outbox_meta SET dropped=dropped+1 WHERE id=1",ct);
await tx.CommitAsync(ct);return inserted==1;}
/// <summary>
/// Returns an empty list without consent. Otherwise it returns up to limit due events, oldest first
/// with ties broken by id, and validates each stored payload again. Rows stay in place: the caller
/// must follow up with AcknowledgeAsync, AcknowledgeBatchAsync or FailedAsync.
/// </summary>
public async Task<IReadOnlyList<DiagnosticOutboxItem>> PeekAsync(int limit=10,CancellationToken ct=default){if(limit<1||limit>100)throw new ArgumentOutOfRangeException(nameof(limit));await using var db=await Open(ct);await using var tx=db.BeginTransaction();await Prune(db,tx,ct);var result=new List<DiagnosticOutboxItem>();if(await Scalar(db,tx,"SELECT enabled FROM outbox_meta WHERE id=1",ct)==1){await using var command=Command(db,tx,"SELECT payload,occurrences,attempts FROM diagnostic_events WHERE next_try<=$now ORDER BY created,id LIMIT $limit");command.Parameters.AddWithValue("$now",Now);command.Parameters.AddWithValue("$limit",limit);await using var reader=await command.ExecuteReaderAsync(ct);while(await reader.ReadAsync(ct)){var item=JsonSerializer.Deserialize<DiagnosticEvent>(reader.GetString(0))??throw new InvalidDataException("Invalid diagnostic row");DiagnosticSanitizer.Validate(item);result.Add(new(item,reader.GetInt32(1),reader.GetInt32(2)));}}
await tx.CommitAsync(ct);return result;}
/// <summary>
/// Deletes whether or not consent is on. An unknown id does nothing.
/// </summary>
public async Task AcknowledgeAsync(Guid eventId,CancellationToken ct=default){await using var db=await Open(ct);await using var command=Command(db,null,"DELETE FROM diagnostic_events WHERE id=$id");command.Parameters.AddWithValue("$id",eventId.ToString("D"));await command.ExecuteNonQueryAsync(ct);}

public async Task AcknowledgeBatchAsync(IReadOnlyList<Guid> expected,DiagnosticBatchReceipt receipt,CancellationToken ct=default){
 // The stored receipt fields all come from this snapshot, taken at the current provider time.
 var evidence=DiagnosticAcknowledgmentContract.Snapshot(expected,receipt,_time.GetUtcNow());
 await using var db=await Open(ct);await using var tx=db.BeginTransaction();
 if(await Scalar(db,tx,"SELECT enabled FROM outbox_meta WHERE id=1",ct)!=1)throw new DomainValidationException("DIAGNOSTIC_CONSENT_REQUIRED");
 // Keeping the newest 99 leaves room for this insert, so at most 100 receipts remain, matching the
 // read limit below.
 await Prune(db,tx,ct);await Execute(db,tx,"DELETE FROM diagnostic_receipts WHERE id NOT IN (SELECT id FROM diagnostic_receipts ORDER BY received DESC,id DESC LIMIT 99)",ct);
 // A plain INSERT means a repeated ReceiptId breaks the primary key and throws, which rolls the
 // whole call back.
 await using(var insert=Command(db,tx,"INSERT INTO diagnostic_receipts(id,received,expected,response,response_sha256) VALUES($id,$now,$expected,$response,$sha)")){
  insert.Parameters.AddWithValue("$id",evidence.ReceiptId.ToString("D"));insert.Parameters.AddWithValue("$now",Now);insert.Parameters.AddWithValue("$expected",JsonSerializer.Serialize(evidence.ExpectedEventIds));insert.Parameters.AddWithValue("$response",evidence.ResponseBody);insert.Parameters.AddWithValue("$sha",evidence.ResponseSha256);await insert.ExecuteNonQueryAsync(ct);}
 // Each expected id must remove exactly one row. Otherwise the throw leaves the transaction
 // uncommitted, undoing the receipt insert and any earlier deletes.
 foreach(var id in evidence.ExpectedEventIds){await using var delete=Command(db,tx,"DELETE FROM diagnostic_events WHERE id=$id");delete.Parameters.AddWithValue("$id",id.ToString("D"));if(await delete.ExecuteNonQueryAsync(ct)!=1)throw new DomainValidationException("DIAGNOSTIC_ACK_QUEUE_CHANGED");}
 await tx.CommitAsync(ct);}
/// <summary>
/// Rebuilds each receipt from its stored ids, body and time, then compares the recomputed hash with
/// the stored one and throws on mismatch. The stored ReceiptId replaces the rebuilt one. Consent is
/// not checked here.
/// </summary>
public async Task<IReadOnlyList<DiagnosticAcknowledgment>> ReadAcknowledgmentsAsync(CancellationToken ct=default){await using var db=await Open(ct);await using var tx=db.BeginTransaction();await Prune(db,tx,ct);var result=new List<DiagnosticAcknowledgment>();await using var query=Command(db,tx,"SELECT id,received,expected,response,response_sha256 FROM diagnostic_receipts ORDER BY received,id LIMIT 100");await using var reader=await query.ExecuteReaderAsync(ct);while(await reader.ReadAsync(ct)){var body=(byte[])reader[3];var receipt=DiagnosticAcknowledgmentContract.Snapshot(JsonSerializer.Deserialize<Guid[]>(reader.GetString(2))??throw new InvalidDataException(),DiagnosticAcknowledgmentContract.Parse(body),DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1)));if(receipt.ResponseSha256!=reader.GetString(4))throw new InvalidDataException("Diagnostic receipt hash mismatch");result.Add(receipt with{ReceiptId=Guid.Parse(reader.GetString(0))});}await tx.CommitAsync(ct);return result;}

/// <summary>
/// Backoff is min(3600, 5·2^(n−1)) seconds, where n = min(attempts+1, 20): 5 s after the first
/// failure, 10 s after the second, and 5120 s capped to 3600 s from the eleventh on. The checked
/// addition throws rather than wrapping. An unknown id changes nothing.
/// </summary>
public async Task FailedAsync(Guid eventId,CancellationToken ct=default){await using var db=await Open(ct);await using var tx=db.BeginTransaction();await using var query=Command(db,tx,"SELECT attempts FROM diagnostic_events WHERE id=$id");query.Parameters.AddWithValue("$id",eventId.ToString("D"));var attempts=await query.ExecuteScalarAsync(ct);if(attempts is not null){var next=Math.Min(Convert.ToInt32(attempts)+1,20);var delay=TimeSpan.FromSeconds(Math.Min(3600,5*Math.Pow(2,next-1)));await using var update=Command(db,tx,"UPDATE diagnostic_events SET attempts=$attempts,next_try=$next WHERE id=$id");update.Parameters.AddWithValue("$attempts",next);update.Parameters.AddWithValue("$next",checked(Now+(long)delay.TotalMilliseconds));update.Parameters.AddWithValue("$id",eventId.ToString("D"));await update.ExecuteNonQueryAsync(ct);await tx.CommitAsync(ct);}}
/// <summary>
/// Every figure is read inside one transaction after pruning, so counts and sizes agree with each
/// other.
/// </summary>
public async Task<DiagnosticOutboxStats> StatsAsync(CancellationToken ct=default){await using var db=await Open(ct);await using var tx=db.BeginTransaction();await Prune(db,tx,ct);var enabled=await Scalar(db,tx,"SELECT enabled FROM outbox_meta WHERE id=1",ct)==1;var rows=await Scalar(db,tx,"SELECT count(*) FROM diagnostic_events",ct);var bytes=await Scalar(db,tx,"SELECT COALESCE(sum(bytes),0) FROM diagnostic_events",ct);var dropped=await Scalar(db,tx,"SELECT dropped FROM outbox_meta WHERE id=1",ct);var dup=await Scalar(db,tx,"SELECT dedup FROM outbox_meta WHERE id=1",ct);var result=new DiagnosticOutboxStats(enabled,rows,bytes,dropped,dup);await tx.CommitAsync(ct);return result;}
/// <summary>
/// Unix milliseconds from the injected TimeProvider, which is the unit used by the created,
/// next_try and received columns.
/// </summary>
private long Now=>_time.GetUtcNow().ToUnixTimeMilliseconds();
/// <summary>
/// The cutoff is now minus 1209600000 ms (14 days). Because the test is &lt;=, a row exactly 14
/// days old is removed.
/// </summary>
private async Task Prune(SqliteConnection db,SqliteTransaction tx,CancellationToken ct){await using var command=Command(db,tx,"DELETE FROM diagnostic_events WHERE created<=$cutoff; DELETE FROM diagnostic_receipts WHERE received<=$cutoff;");command.Parameters.AddWithValue("$cutoff",Now-(long)TimeSpan.FromDays(14).TotalMilliseconds);await command.ExecuteNonQueryAsync(ct);}
private async Task<SqliteConnection> Open(CancellationToken ct){CheckPath();var db=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=_path,Pooling=false,DefaultTimeout=1}.ToString());try{await db.OpenAsync(ct);await Execute(db,null,$"PRAGMA page_size=4096; PRAGMA max_page_count={_maxDatabasePages}; PRAGMA secure_delete=ON; PRAGMA synchronous=FULL;",ct);return db;}catch{await db.DisposeAsync();throw;}}
/// <summary>
/// Walks from the file up to the root and throws if any component that exists is a reparse point.
/// Parts that do not exist yet are skipped.
/// </summary>
private void CheckPath(){for(string? p=_path;p is not null;p=Path.GetDirectoryName(p))if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new IOException("Diagnostic storage cannot use reparse points");}
/// <summary>
/// Scalar turns a null result into 0 through Convert.ToInt64, so a missing meta row reads as
/// disabled.
/// </summary>
private static SqliteCommand Command(SqliteConnection db,SqliteTransaction? tx,string sql){var c=db.CreateCommand();c.Transaction=tx;c.CommandText=sql;return c;}private static async Task Execute(SqliteConnection db,SqliteTransaction? tx,string sql,CancellationToken ct){await using var c=Command(db,tx,sql);await c.ExecuteNonQueryAsync(ct);}private static async Task<long>Scalar(SqliteConnection db,SqliteTransaction? tx,string sql,CancellationToken ct){await using var c=Command(db,tx,sql);return Convert.ToInt64(await c.ExecuteScalarAsync(ct));}}
