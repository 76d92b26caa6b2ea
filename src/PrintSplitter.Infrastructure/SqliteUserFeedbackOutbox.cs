/*
 * Keeps feedback submissions in a local SQLite database until they are sent, tied to a single
 * consent binding stored in a one-row meta table. InitializeAsync creates the schema and must run
 * before the other methods. EnableAsync records the binding, and every later read or write must
 * present the same binding or fail. Enqueued items move through Peek or ListPending, then
 * FailedAsync (back off and retry) or AcknowledgeAsync (move to the receipts table). Each
 * operation runs in one transaction and prunes expired rows first. DisableAndClearAsync wipes the
 * queue, the receipts and the binding together.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PrintSplitter.Application;
namespace PrintSplitter.Infrastructure;
/// <summary>
/// Every connection is opened from the path alone and disposed after one operation, so the instance
/// holds no open database state between calls.
/// </summary>
public sealed class SqliteUserFeedbackOutbox(string dataRoot, TimeProvider? timeProvider = null,int maxRows=100,long maxBytes=1048576):IUserFeedbackOutbox{
 /// <summary>
 /// Both limits are checked when the instance is built: rows must be 1 to 100 and bytes 1 to
 /// 1048576, otherwise construction throws.
 /// </summary>
 readonly int _maxRows=maxRows is<1 or>100||maxBytes is<1 or>1048576?throw new ArgumentOutOfRangeException(nameof(maxRows)):maxRows;readonly long _maxBytes=maxBytes;
 /// <summary>
 /// The database always lives in a UserFeedback folder under the absolute form of dataRoot. The
 /// clock can be injected so tests control every timestamp.
 /// </summary>
 readonly string _path=Path.Combine(Path.GetFullPath(dataRoot),"UserFeedback","outbox.db");readonly TimeProvider _time=timeProvider ?? TimeProvider.System;
 /// <summary>
 /// CheckPath runs again after CreateDirectory so that any directory created by that call is
 /// checked for links too.
 /// </summary>
 public async Task InitializeAsync(CancellationToken ct=default){CheckPath();Directory.CreateDirectory(Path.GetDirectoryName(_path)!);CheckPath();using var db=await Open(ct);
 // The CHECK on id=1 and INSERT OR IGNORE keep exactly one meta row, which starts disabled.
 // journal_mode=DELETE removes the rollback journal after each transaction.
 await Exec(db,null,"PRAGMA journal_mode=DELETE; CREATE TABLE IF NOT EXISTS feedback_meta(id INTEGER PRIMARY KEY CHECK(id=1), enabled INTEGER NOT NULL DEFAULT 0, device TEXT, grant_id TEXT, consent TEXT); INSERT OR IGNORE INTO feedback_meta(id) VALUES(1); CREATE TABLE IF NOT EXISTS feedback_queue(id TEXT PRIMARY KEY,payload TEXT NOT NULL,bytes INTEGER NOT NULL,created INTEGER NOT NULL,next_try INTEGER NOT NULL,attempts INTEGER NOT NULL DEFAULT 0);",ct);
 await Exec(db,null,"CREATE TABLE IF NOT EXISTS feedback_receipts(id TEXT PRIMARY KEY,device TEXT NOT NULL,grant_id TEXT NOT NULL,consent TEXT NOT NULL,payload TEXT NOT NULL,receipt TEXT NOT NULL,confirmed INTEGER NOT NULL);",ct);
 // Add the consent generation column to databases created without it.
using var migration=db.BeginTransaction();bool hasGeneration=false;using(var columns=Command(db,migration,"PRAGMA table_info(feedback_meta)")){using var reader=await columns.ExecuteReaderAsync(ct);while(await reader.ReadAsync(ct))if(reader.GetString(1)=="consent_generation")hasGeneration=true;}
if(!hasGeneration)await Exec(db,migration,"ALTER TABLE feedback_meta ADD COLUMN consent_generation TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000'",ct);await migration.CommitAsync(ct);}
 /// <summary>
 /// If the outbox is already enabled, the new binding must equal the stored one (including the
 /// generation) or Match throws. Switching to a different binding therefore requires
 /// DisableAndClearAsync first.
 /// </summary>
 public async Task EnableAsync(UserFeedbackOutboxBinding binding,CancellationToken ct=default){Validate(binding);using var db=await Open(ct);using var tx=db.BeginTransaction();if(await Scalar(db,tx,"SELECT enabled FROM feedback_meta WHERE id=1",ct)==1)await Match(db,tx,binding,ct);
 // Enabling does not touch queued items or receipts. Re-enabling with the same binding only
 // rewrites identical values.
 using var cmd=Command(db,tx,"UPDATE feedback_meta SET enabled=1,device=$device,grant_id=$grant,consent=$consent,consent_generation=$generation WHERE id=1");Bind(cmd,binding);cmd.Parameters.AddWithValue("$generation",binding.ConsentGeneration.ToString("D"));await cmd.ExecuteNonQueryAsync(ct);await tx.CommitAsync(ct);}
 public async Task DisableAndClearAsync(CancellationToken ct=default){using var db=await Open(ct);using var tx=db.BeginTransaction();
 // One transaction clears both tables and the binding, so consent withdrawal never leaves
 // half-deleted data. Afterwards the read methods return empty results, Enqueue returns false, and
 // Failed/Acknowledge throw from Match.
 await Exec(db,tx,"DELETE FROM feedback_queue; DELETE FROM feedback_receipts; UPDATE feedback_meta SET enabled=0,device=NULL,grant_id=NULL,consent=NULL,consent_generation='00000000-0000-0000-0000-000000000000' WHERE id=1;",ct);await tx.CommitAsync(ct);}
 /// <summary>
 /// Returns true when the item is stored, or was already stored or acknowledged with an identical
 /// payload. Returns false when the outbox is disabled or full. A different payload under the same
 /// id throws.
 /// </summary>
 public async Task<bool> EnqueueAsync(UserFeedbackOutboxBinding binding,UserFeedbackSubmission submission,CancellationToken ct=default){
 // Serializing and then parsing yields the submission id exactly as stored. Prune runs before the
 // capacity checks so expired rows free space.
 Validate(binding);var body=UserFeedbackContract.Serialize(submission);var parsed=UserFeedbackContract.Parse(body);using var db=await Open(ct);using var tx=db.BeginTransaction();if(await Scalar(db,tx,"SELECT enabled FROM feedback_meta WHERE id=1",ct)!=1)return false;await Match(db,tx,binding,ct);await Prune(db,tx,ct);
 // An already acknowledged id with the same bytes is treated as success, so retrying after a lost
 // response does not queue it again.
 using(var receipts=Command(db,tx,"SELECT payload FROM feedback_receipts WHERE id=$id AND device=$device AND grant_id=$grant AND consent=$consent")){Bind(receipts,binding);receipts.Parameters.AddWithValue("$id",parsed.SubmissionId.ToString("D"));var acknowledged=await receipts.ExecuteScalarAsync(ct) as string;if(acknowledged!=null){if(acknowledged!=Encoding.UTF8.GetString(body))throw new InvalidDataException("FEEDBACK_SUBMISSION_CONFLICT");await tx.CommitAsync(ct);return true;}}
 using var query=Command(db,tx,"SELECT payload FROM feedback_queue WHERE id=$id");query.Parameters.AddWithValue("$id",parsed.SubmissionId.ToString("D"));
 var existing=await query.ExecuteScalarAsync(ct) as string;if(existing!=null){if(existing!=Encoding.UTF8.GetString(body))throw new InvalidDataException("FEEDBACK_SUBMISSION_CONFLICT");await tx.CommitAsync(ct);return true;}
 // Commit happens before returning false so that the prune is kept. Example: with 1048000 bytes
 // queued, a 600-byte body gives 1048600, which is over 1048576, so it is rejected.
 var currentRows=await Scalar(db,tx,"SELECT count(*) FROM feedback_queue",ct);if(currentRows>=_maxRows){await tx.CommitAsync(ct);return false;}var currentBytes=await Scalar(db,tx,"SELECT COALESCE(sum(bytes),0) FROM feedback_queue",ct);if(currentBytes+body.Length>_maxBytes){await tx.CommitAsync(ct);return false;}
 // next_try equals created, so a new item is ready for PeekAsync at once. bytes holds the UTF-8
 // length used in the byte limit.
 using var cmd=Command(db,tx,"INSERT INTO feedback_queue(id,payload,bytes,created,next_try) VALUES($id,$payload,$bytes,$now,$now)");cmd.Parameters.AddWithValue("$id",parsed.SubmissionId.ToString("D"));cmd.Parameters.AddWithValue("$payload",Encoding.UTF8.GetString(body));cmd.Parameters.AddWithValue("$bytes",body.Length);cmd.Parameters.AddWithValue("$now",Now);await cmd.ExecuteNonQueryAsync(ct);await tx.CommitAsync(ct);return true;}
 /// <summary>
 /// PeekAsync returns only items whose retry time has passed, defaulting to 10.
 /// </summary>
 public async Task<IReadOnlyList<UserFeedbackOutboxItem>> PeekAsync(UserFeedbackOutboxBinding binding,int limit=10,CancellationToken ct=default)=>await ReadPendingAsync(binding,limit,true,ct);
 /// <summary>
 /// ListPendingAsync ignores next_try and also returns items that are still backing off.
 /// </summary>
 public async Task<IReadOnlyList<UserFeedbackOutboxItem>> ListPendingAsync(UserFeedbackOutboxBinding binding,int limit=100,CancellationToken ct=default)=>await ReadPendingAsync(binding,limit,false,ct);
 /// <summary>
 /// $all=1 makes the next_try test irrelevant. Results are oldest first, with id breaking ties.
 /// Each stored payload is re-parsed, and its id must equal the row key or the read fails.
 /// </summary>
 private async Task<IReadOnlyList<UserFeedbackOutboxItem>> ReadPendingAsync(UserFeedbackOutboxBinding binding,int limit,bool readyOnly,CancellationToken ct){Validate(binding);if(limit is<1 or>100)throw new ArgumentOutOfRangeException(nameof(limit));using var db=await Open(ct);using var tx=db.BeginTransaction();if(await Scalar(db,tx,"SELECT enabled FROM feedback_meta WHERE id=1",ct)!=1)return Array.Empty<UserFeedbackOutboxItem>();await Match(db,tx,binding,ct);await Prune(db,tx,ct);var result=new List<UserFeedbackOutboxItem>();using var cmd=Command(db,tx,"SELECT id,payload,attempts FROM feedback_queue WHERE next_try<=$now OR $all=1 ORDER BY created,id LIMIT $limit");cmd.Parameters.AddWithValue("$now",Now);cmd.Parameters.AddWithValue("$limit",limit);cmd.Parameters.AddWithValue("$all",readyOnly?0:1);using var reader=await cmd.ExecuteReaderAsync(ct);while(await reader.ReadAsync(ct)){var submission=UserFeedbackContract.Parse(Encoding.UTF8.GetBytes(reader.GetString(1)));if(submission.SubmissionId.ToString("D")!=reader.GetString(0))throw new InvalidDataException("FEEDBACK_STORAGE_INVALID");result.Add(new(binding,submission,reader.GetInt32(2)));}await tx.CommitAsync(ct);return result;}
 /// <summary>
 /// Match requires enabled=1, so this throws once disabled. An unknown id is ignored. Delay in ms
 /// is min(3600000, 5000·2^(attempts−1)) with attempts capped at 20: attempt 1 gives 5 s, 2 gives
 /// 10 s, 10 gives 2560000, and 11 onward is capped at one hour.
 /// </summary>
 public async Task FailedAsync(UserFeedbackOutboxBinding binding,Guid submissionId,CancellationToken ct=default){Validate(binding);if(submissionId==Guid.Empty)throw new ArgumentException("FEEDBACK_ID_INVALID");using var db=await Open(ct);using var tx=db.BeginTransaction();await Match(db,tx,binding,ct);await Prune(db,tx,ct);using var query=Command(db,tx,"SELECT attempts FROM feedback_queue WHERE id=$id");query.Parameters.AddWithValue("$id",submissionId.ToString("D"));var value=await query.ExecuteScalarAsync(ct);if(value!=null){var attempts=Math.Min(Convert.ToInt32(value)+1,20);using var cmd=Command(db,tx,"UPDATE feedback_queue SET attempts=$attempts,next_try=$next WHERE id=$id");cmd.Parameters.AddWithValue("$id",submissionId.ToString("D"));cmd.Parameters.AddWithValue("$attempts",attempts);cmd.Parameters.AddWithValue("$next",checked(Now+(long)Math.Min(3_600_000,5000*Math.Pow(2,attempts-1))));await cmd.ExecuteNonQueryAsync(ct);}await tx.CommitAsync(ct);}
 public async Task AcknowledgeAsync(UserFeedbackOutboxBinding binding,UserFeedbackReceipt receipt,CancellationToken ct=default){
// The queued payload is the source of truth for validating the receipt, not anything the caller
// supplies besides the receipt.
Validate(binding);ArgumentNullException.ThrowIfNull(receipt);using var db=await Open(ct);using var tx=db.BeginTransaction();await Match(db,tx,binding,ct);await Prune(db,tx,ct);using var query=Command(db,tx,"SELECT payload FROM feedback_queue WHERE id=$id");query.Parameters.AddWithValue("$id",receipt.SubmissionId.ToString("D"));var source=await query.ExecuteScalarAsync(ct) as string;
// Receipt insert and queue delete share the transaction, so an item is never both pending and
// acknowledged. If the id is not queued, the else branch accepts a repeat only when it equals the
// stored receipt for this binding. An id found in neither table is ignored.
if(source!=null){var submission=UserFeedbackContract.Parse(Encoding.UTF8.GetBytes(source));ValidateReceipt(binding,submission,receipt);using var insert=Command(db,tx,"INSERT INTO feedback_receipts(id,device,grant_id,consent,payload,receipt,confirmed) VALUES($id,$device,$grant,$consent,$payload,$receipt,$now)");Bind(insert,binding);insert.Parameters.AddWithValue("$id",submission.SubmissionId.ToString("D"));insert.Parameters.AddWithValue("$payload",source);insert.Parameters.AddWithValue("$receipt",JsonSerializer.Serialize(receipt));insert.Parameters.AddWithValue("$now",Now);await insert.ExecuteNonQueryAsync(ct);using var cmd=Command(db,tx,"DELETE FROM feedback_queue WHERE id=$id");cmd.Parameters.AddWithValue("$id",submission.SubmissionId.ToString("D"));await cmd.ExecuteNonQueryAsync(ct);}
else{using var cmd=Command(db,tx,"SELECT payload,receipt FROM feedback_receipts WHERE id=$id AND device=$device AND grant_id=$grant AND consent=$consent");Bind(cmd,binding);cmd.Parameters.AddWithValue("$id",receipt.SubmissionId.ToString("D"));using var reader=await cmd.ExecuteReaderAsync(ct);if(await reader.ReadAsync(ct)){var submission=UserFeedbackContract.Parse(Encoding.UTF8.GetBytes(reader.GetString(0)));var stored=ParseReceipt(binding,submission,reader.GetString(1));ValidateReceipt(binding,submission,receipt);if(receipt!=stored)throw new InvalidDataException("FEEDBACK_RECEIPT_MISMATCH");}}
// Pruning again after the insert keeps the receipts table at no more than 100 rows.
await Prune(db,tx,ct);await tx.CommitAsync(ct);
}
 /// <summary>
 /// The connection is read-only, so Prune cannot run here. The 90-day cutoff is applied in the
 /// query instead. Results are newest first, and every row is re-validated against the binding.
 /// </summary>
 public async Task<IReadOnlyList<UserFeedbackReceiptHistoryItem>> ReadReceiptsAsync(UserFeedbackOutboxBinding binding,int limit=100,CancellationToken ct=default){Validate(binding);if(limit is<1 or>100)throw new ArgumentOutOfRangeException(nameof(limit));using var db=await Open(ct,true);using var tx=db.BeginTransaction(true);if(await Scalar(db,tx,"SELECT enabled FROM feedback_meta WHERE id=1",ct)!=1)return Array.Empty<UserFeedbackReceiptHistoryItem>();await Match(db,tx,binding,ct);var result=new List<UserFeedbackReceiptHistoryItem>();using var cmd=Command(db,tx,"SELECT id,payload,receipt FROM feedback_receipts WHERE device=$device AND grant_id=$grant AND consent=$consent AND confirmed>$cutoff ORDER BY confirmed DESC,id DESC LIMIT $limit");Bind(cmd,binding);cmd.Parameters.AddWithValue("$cutoff",Now-(long)TimeSpan.FromDays(90).TotalMilliseconds);cmd.Parameters.AddWithValue("$limit",limit);using var reader=await cmd.ExecuteReaderAsync(ct);while(await reader.ReadAsync(ct)){var submission=UserFeedbackContract.Parse(Encoding.UTF8.GetBytes(reader.GetString(1)));if(submission.SubmissionId.ToString("D")!=reader.GetString(0))throw new InvalidDataException("FEEDBACK_STORAGE_INVALID");var receipt=ParseReceipt(binding,submission,reader.GetString(2));result.Add(new(binding,submission,receipt));}await tx.CommitAsync(ct);return result;}
 private static UserFeedbackReceipt ParseReceipt(UserFeedbackOutboxBinding binding,UserFeedbackSubmission submission,string json){
// Stored receipt JSON is limited to 1024 bytes and depth 2. Property names are removed from the
// expected set, so an unknown or repeated name fails Remove and a missing one leaves the set
// non-empty.
if(Encoding.UTF8.GetByteCount(json)>1024)throw new InvalidDataException("FEEDBACK_RECEIPT_MISMATCH");try{using var document=JsonDocument.Parse(json,new JsonDocumentOptions{MaxDepth=2});var propertyNames=new HashSet<string>(StringComparer.Ordinal){"SchemaVersion","SubmissionId","ReceiptId","RequestHash","ReceivedAtUtc"};
	if(document.RootElement.ValueKind!=JsonValueKind.Object)throw new InvalidDataException("FEEDBACK_RECEIPT_MISMATCH");foreach(var property in document.RootElement.EnumerateObject())if(!propertyNames.Remove(property.Name))throw new InvalidDataException("FEEDBACK_RECEIPT_MISMATCH");if(propertyNames.Count!=0)throw new InvalidDataException("FEEDBACK_RECEIPT_MISMATCH");var receipt=JsonSerializer.Deserialize<UserFeedbackReceipt>(document.RootElement)??throw new InvalidDataException("FEEDBACK_RECEIPT_MISMATCH");ValidateReceipt(binding,submission,receipt);return receipt;}
catch(JsonException){throw new InvalidDataException("FEEDBACK_RECEIPT_MISMATCH");}}
 /// <summary>
 /// A receipt must name the same submission, use schema 1, carry a non-empty ReceiptId and a UTC
 /// time after the epoch, and match the request hash recomputed from the grant, consent version and
 /// submission.
 /// </summary>
 private static void ValidateReceipt(UserFeedbackOutboxBinding binding,UserFeedbackSubmission submission,UserFeedbackReceipt receipt){if(submission.SubmissionId!=receipt.SubmissionId||receipt.SchemaVersion!=1||receipt.ReceiptId==Guid.Empty||receipt.ReceivedAtUtc.Offset!=TimeSpan.Zero||receipt.ReceivedAtUtc<=DateTimeOffset.UnixEpoch||receipt.RequestHash!=UserFeedbackTransportContract.RequestHash(binding.GrantId,binding.ConsentVersion,submission))throw new InvalidDataException("FEEDBACK_RECEIPT_MISMATCH");}
 /// <summary>
 /// Needs no binding and works while disabled. Pruning first keeps expired rows out of the counts.
 /// </summary>
 public async Task<UserFeedbackOutboxStats> StatsAsync(CancellationToken ct=default){using var db=await Open(ct);using var tx=db.BeginTransaction();await Prune(db,tx,ct);var enabled=await Scalar(db,tx,"SELECT enabled FROM feedback_meta WHERE id=1",ct)==1;var rows=await Scalar(db,tx,"SELECT count(*) FROM feedback_queue",ct);var bytes=await Scalar(db,tx,"SELECT COALESCE(sum(bytes),0) FROM feedback_queue",ct);var result=new UserFeedbackOutboxStats(enabled,rows,bytes);await tx.CommitAsync(ct);return result;}
 /// <summary>
 /// DeviceKeyHash must be exactly 64 uppercase hex characters, so lowercase is rejected.
 /// ConsentVersion must be 1 to 80 ASCII letters, digits, '-', '.' or '_'. ConsentGeneration is not
 /// checked here.
 /// </summary>
 static void Validate(UserFeedbackOutboxBinding binding){if(binding is null||binding.DeviceKeyHash is null||binding.DeviceKeyHash.Length!=64||binding.DeviceKeyHash.Any(c=>!((c is>='0'and<='9')||(c is>='A'and<='F')))||binding.GrantId==Guid.Empty||binding.ConsentVersion is null||binding.ConsentVersion.Length is<1 or>80||binding.ConsentVersion.Any(c=>!(char.IsAsciiLetterOrDigit(c)||c is '-'or'.'or'_')))throw new ArgumentException("FEEDBACK_BINDING_INVALID");}
 /// <summary>
 /// GUIDs are always written in "D" format so that equality with stored text holds.
 /// </summary>
 static void Bind(SqliteCommand cmd,UserFeedbackOutboxBinding binding){cmd.Parameters.AddWithValue("$device",binding.DeviceKeyHash);cmd.Parameters.AddWithValue("$grant",binding.GrantId.ToString("D"));cmd.Parameters.AddWithValue("$consent",binding.ConsentVersion);}
 /// <summary>
 /// Runs inside the caller's transaction, so the binding check and the writes that follow see the
 /// same meta row.
 /// </summary>
 static async Task Match(SqliteConnection db,SqliteTransaction tx,UserFeedbackOutboxBinding binding,CancellationToken ct){using var cmd=Command(db,tx,"SELECT count(*) FROM feedback_meta WHERE id=1 AND enabled=1 AND device=$device AND grant_id=$grant AND consent=$consent AND consent_generation=$generation");Bind(cmd,binding);cmd.Parameters.AddWithValue("$generation",binding.ConsentGeneration.ToString("D"));if(Convert.ToInt64(await cmd.ExecuteScalarAsync(ct))!=1)throw new InvalidOperationException("FEEDBACK_BINDING_MISMATCH");}
 /// <summary>
 /// Every timestamp column stores Unix milliseconds from this clock.
 /// </summary>
 long Now=>_time.GetUtcNow().ToUnixTimeMilliseconds();
 /// <summary>
 /// Queued items are dropped after 14 days whatever their attempts, and receipts after 90 days.
 /// OFFSET 100 then selects all but the newest 100 receipts: with 105, the oldest 5 go.
 /// </summary>
 async Task Prune(SqliteConnection db,SqliteTransaction tx,CancellationToken ct){using var cmd=Command(db,tx,"DELETE FROM feedback_queue WHERE created<=$cutoff");cmd.Parameters.AddWithValue("$cutoff",Now-(long)TimeSpan.FromDays(14).TotalMilliseconds);await cmd.ExecuteNonQueryAsync(ct);using var receipts=Command(db,tx,"DELETE FROM feedback_receipts WHERE confirmed<=$cutoff; DELETE FROM feedback_receipts WHERE id IN (SELECT id FROM feedback_receipts ORDER BY confirmed DESC,id DESC LIMIT -1 OFFSET 100);");receipts.Parameters.AddWithValue("$cutoff",Now-(long)TimeSpan.FromDays(90).TotalMilliseconds);await receipts.ExecuteNonQueryAsync(ct);}
 async Task<SqliteConnection> Open(CancellationToken ct,bool readOnly=false){CheckPath();var db=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=_path,Mode=readOnly?SqliteOpenMode.ReadOnly:SqliteOpenMode.ReadWriteCreate,Pooling=false,DefaultTimeout=1}.ToString());try{await db.OpenAsync(ct);if(!readOnly)await Exec(db,null,"PRAGMA page_size=4096; PRAGMA max_page_count=512; PRAGMA secure_delete=ON; PRAGMA synchronous=FULL;",ct);return db;}catch{await db.DisposeAsync();throw;}}
 /// <summary>
 /// Walks each database file, its side files, and every parent directory up to the root, refusing
 /// symbolic links and reparse points. Paths that do not exist yet pass.
 /// </summary>
 void CheckPath(){foreach(var file in new[]{_path,_path+"-journal",_path+"-wal",_path+"-shm"})for(var item=file;item!=null;item=Path.GetDirectoryName(item))if(new FileInfo(item).LinkTarget!=null||new DirectoryInfo(item).LinkTarget!=null||(File.Exists(item)||Directory.Exists(item))&&File.GetAttributes(item).HasFlag(FileAttributes.ReparsePoint))throw new IOException("Feedback storage cannot use links");}
 /// <summary>
 /// Microsoft.Data.Sqlite requires a command to carry the connection's active transaction, so every
 /// helper passes it through.
 /// </summary>
 static SqliteCommand Command(SqliteConnection db,SqliteTransaction? tx,string sql){var c=db.CreateCommand();c.Transaction=tx;c.CommandText=sql;return c;}
 static async Task Exec(SqliteConnection db,SqliteTransaction? tx,string sql,CancellationToken ct){using var c=Command(db,tx,sql);await c.ExecuteNonQueryAsync(ct);}
 /// <summary>
 /// Convert.ToInt64 turns a null result into 0.
 /// </summary>
 static async Task<long> Scalar(SqliteConnection db,SqliteTransaction? tx,string sql,CancellationToken ct){using var c=Command(db,tx,sql);var value=await c.ExecuteScalarAsync(ct);return Convert.ToInt64(value);}
}
