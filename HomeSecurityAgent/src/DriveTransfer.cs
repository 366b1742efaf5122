/*
 * Keeps a SQLite-backed queue of local recording files to upload to Google Drive, plus a worker
 * that processes one job per call. Enqueue hashes a file and stores it as queued. Claim hands out
 * the oldest due job under a five-minute lease, and every later write goes through Update, which
 * succeeds only while that lease is still held. The worker re-checks the file against its stored
 * size and MD5, reserves a remote id once and uploads while renewing the lease. It then maps each
 * failure to a code that Finish turns into succeeded, blocked, retry_wait or failed.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace HomeSecurity.Agent;
/// <summary>
/// Lease and Attempts are filled in by Claim: Lease is a fresh token and Attempts already counts
/// the current try.
/// </summary>
public sealed record DriveUpload(Guid Id,Guid IntegrationId,string Path,string FolderId,string Name,long Size,string Md5,string? RemoteId,string Lease,int Attempts);
public sealed class DriveUploadQueue(AgentDatabase database){
 /// <summary>
 /// Rejects relative paths and any reparse point on the file or on any ancestor directory, then
 /// opens the file read-only while letting others read it. The length must be 1 byte to 16 GiB, and
 /// the stream is disposed before throwing so no handle is left open.
 /// </summary>
 public static FileStream OpenInput(string path){if(!Path.IsPathFullyQualified(path))throw new ArgumentException("Absolute file required.");for(var part=new FileInfo(path).Directory;part!=null;part=part.Parent)if(part.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new IOException("Reparse directory rejected.");if(File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))throw new IOException("Reparse file rejected.");var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(stream.Length<=0||stream.Length>16L*1024*1024*1024){stream.Dispose();throw new ArgumentException("File must be 1 byte to 16 GiB.");}return stream;}
 /// <summary>
 /// The name must be a bare file name of at most 240 characters, so a recordingName containing a
 /// directory separator fails the GetFileName comparison. Size and uppercase hex MD5 are taken here
 /// so RunOne can detect a file that changed after queuing; the row is due immediately.
 /// </summary>
 public Guid Enqueue(Guid integration,string path,string folder,string? recordingName=null){GoogleDriveApi.ValidateId(folder);path=Path.GetFullPath(path);var name=recordingName??Path.GetFileName(path);if(string.IsNullOrWhiteSpace(name)||name.Length>240||Path.GetFileName(name)!=name||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0)throw new ArgumentException("Invalid recording filename.");using var f=OpenInput(path);var md5=Convert.ToHexString(MD5.HashData(f));var id=Guid.NewGuid();using var c=database.Open();using var cmd=c.CreateCommand();cmd.CommandText="INSERT INTO drive_uploads(id,integration_id,path,folder_id,name,size,md5,status,next_ms,updated_ms) VALUES($id,$integration,$path,$folder,$name,$size,$md5,'queued',$now,$now)";cmd.Parameters.AddWithValue("$id",id.ToString());cmd.Parameters.AddWithValue("$integration",integration.ToString());cmd.Parameters.AddWithValue("$path",path);cmd.Parameters.AddWithValue("$folder",folder);cmd.Parameters.AddWithValue("$name",name);cmd.Parameters.AddWithValue("$size",f.Length);cmd.Parameters.AddWithValue("$md5",md5);cmd.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());cmd.ExecuteNonQuery();return id;}
 /// <summary>
 /// Runs in one transaction. First, running jobs whose lease has lapsed become retry_wait, or
 /// failed once attempts reaches 10, with code LEASE_EXPIRED and due at once. Then the least
 /// recently updated due job is chosen, optionally for one integration. Attempts is read plus one
 /// to match the increment written below.
 /// </summary>
 public DriveUpload? Claim(DateTimeOffset now,Guid? integration=null){using var c=database.Open();using var t=c.BeginTransaction();using var u=c.CreateCommand();u.Transaction=t;u.Parameters.AddWithValue("$now",now.ToUnixTimeMilliseconds());u.CommandText="UPDATE drive_uploads SET status=CASE WHEN attempts>=10 THEN 'failed' ELSE 'retry_wait' END,code='LEASE_EXPIRED',lease=NULL,lease_until_ms=NULL,next_ms=$now WHERE status='running' AND lease_until_ms<=$now";u.ExecuteNonQuery();u.CommandText="SELECT id,integration_id,path,folder_id,name,size,md5,remote_id,attempts FROM drive_uploads WHERE status IN('queued','retry_wait') AND next_ms<=$now AND ($integration IS NULL OR integration_id=$integration) ORDER BY updated_ms,id LIMIT 1";u.Parameters.AddWithValue("$integration",integration?.ToString()??(object)DBNull.Value);DriveUpload? result=null;using(var r=u.ExecuteReader())if(r.Read())result=new DriveUpload(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),r.GetString(2),r.GetString(3),r.GetString(4),r.GetInt64(5),r.GetString(6),r.IsDBNull(7)?null:r.GetString(7),Guid.NewGuid().ToString("N"),r.GetInt32(8)+1);
 // Marks the chosen row running under the new lease for five minutes; with no due job, only the
 // expiry sweep above takes effect.
 if(result is not null){u.CommandText="UPDATE drive_uploads SET status='running',lease=$lease,lease_until_ms=$until,attempts=attempts+1,updated_ms=$now WHERE id=$id";u.Parameters.AddWithValue("$lease",result.Lease);u.Parameters.AddWithValue("$until",now.AddMinutes(5).ToUnixTimeMilliseconds());u.Parameters.AddWithValue("$id",result.Id.ToString());u.ExecuteNonQuery();}t.Commit();return result;}
 /// <summary>
 /// Moves lease expiry to five minutes from now; throws LEASE_LOST if the lease was already lost.
 /// </summary>
 public void Renew(DriveUpload job)=>Update(job,"lease_until_ms=$until",DateTimeOffset.UtcNow);
 /// <summary>
 /// COALESCE leaves an already stored id in place; the returned copy carries the id passed in.
 /// </summary>
 public DriveUpload ReserveRemoteId(DriveUpload job,string remote){GoogleDriveApi.ValidateId(remote);Update(job,"remote_id=COALESCE(remote_id,$remote)",DateTimeOffset.UtcNow,remote:remote);return job with{RemoteId=remote};}
 /// <summary>
 /// Example: a retryable error on attempt 3 gives retry_wait due in 2^3*5 = 40 seconds plus 0 to 4
 /// seconds of jitter, while a retryable error on attempt 10 gives failed. Clearing the lease lets
 /// Claim pick up a retry_wait row again.
 /// </summary>
 public void Finish(DriveUpload job,DriveFailure? error=null){var status=error is null?"succeeded":error.Blocked?"blocked":error.Retry&&job.Attempts<10?"retry_wait":"failed";Update(job,"status=$status,code=$code,next_ms=$next,lease=NULL,lease_until_ms=NULL",DateTimeOffset.UtcNow,status,error?.Code);}
 /// <summary>
 /// Every write must match id, running status, the caller's lease and an unexpired lease. If any
 /// check fails, no row changes and LEASE_LOST is thrown, so a worker whose lease was swept by
 /// Claim cannot overwrite the new holder. Backoff is capped at 3600 seconds.
 /// </summary>
 private void Update(DriveUpload job,string set,DateTimeOffset now,string? status=null,string? code=null,string? remote=null){using var c=database.Open();using var cmd=c.CreateCommand();cmd.CommandText="UPDATE drive_uploads SET "+set+",updated_ms=$now WHERE id=$id AND status='running' AND lease=$lease AND lease_until_ms>$now";cmd.Parameters.AddWithValue("$id",job.Id.ToString());cmd.Parameters.AddWithValue("$lease",job.Lease);cmd.Parameters.AddWithValue("$now",now.ToUnixTimeMilliseconds());cmd.Parameters.AddWithValue("$until",now.AddMinutes(5).ToUnixTimeMilliseconds());cmd.Parameters.AddWithValue("$next",now.AddSeconds(Math.Min(3600,Math.Pow(2,job.Attempts)*5)+Random.Shared.Next(0,5)).ToUnixTimeMilliseconds());cmd.Parameters.AddWithValue("$status",status??(object)DBNull.Value);cmd.Parameters.AddWithValue("$code",code??(object)DBNull.Value);cmd.Parameters.AddWithValue("$remote",remote??(object)DBNull.Value);if(cmd.ExecuteNonQuery()!=1)throw new DriveFailure("LEASE_LOST",retry:true);}
 /// <summary>
 /// Only blocked rows are requeued, with attempts reset to 0 so they get ten fresh tries.
 /// </summary>
 public void ResumeBlocked(Guid id){using var c=database.Open();using var cmd=c.CreateCommand();cmd.CommandText="UPDATE drive_uploads SET status='queued',attempts=0,next_ms=$now,updated_ms=$now,code=NULL WHERE id=$id AND status='blocked'";cmd.Parameters.AddWithValue("$id",id.ToString());cmd.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());cmd.ExecuteNonQuery();}
 /// <summary>
 /// Returns null when no row has this id.
 /// </summary>
 public string? Status(Guid id){using var c=database.Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT status FROM drive_uploads WHERE id=$id";cmd.Parameters.AddWithValue("$id",id.ToString());return cmd.ExecuteScalar() as string;}
 /// <summary>
 /// Returns an anonymous object, or null for an unknown id.
 /// </summary>
 public object? Details(Guid id){using var c=database.Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT status,code,remote_id,attempts,folder_id FROM drive_uploads WHERE id=$id";cmd.Parameters.AddWithValue("$id",id.ToString());using var r=cmd.ExecuteReader();return r.Read()?new{id,status=r.GetString(0),code=r.IsDBNull(1)?null:r.GetString(1),remoteId=r.IsDBNull(2)?null:r.GetString(2),attempts=r.GetInt32(3),folderId=r.GetString(4)}:null;}}
public sealed class DriveUploadWorker(DriveUploadQueue queue,GoogleDriveApi api){
 /// <summary>
 /// Returns false only when no job is due. Position is reset after hashing so the upload starts at
 /// byte 0, and the lease is renewed before asking for a remote id and during the upload through
 /// the callback. The positional true in LOCAL_FILE_CHANGED and LOCAL_FILE_UNAVAILABLE sets
 /// Blocked, so those jobs wait for ResumeBlocked. Cancellation is rethrown only when ct was
 /// cancelled, which leaves the row running until its lease lapses. Otherwise a
 /// TaskCanceledException counts as NETWORK_OR_TIMEOUT.
 /// </summary>
 public async Task<bool> RunOne(CancellationToken ct=default,Guid? integration=null){var job=queue.Claim(DateTimeOffset.UtcNow,integration);if(job==null)return false;try{using var file=DriveUploadQueue.OpenInput(job.Path);if(file.Length!=job.Size||Convert.ToHexString(await MD5.HashDataAsync(file,ct))!=job.Md5)throw new DriveFailure("LOCAL_FILE_CHANGED",true);file.Position=0;queue.Renew(job);if(job.RemoteId==null)job=queue.ReserveRemoteId(job,await api.GenerateId(job.IntegrationId,ct));await api.Upload(job,file,()=>queue.Renew(job),ct);queue.Finish(job);}
catch(OperationCanceledException)when(ct.IsCancellationRequested){throw;}catch(DriveFailure ex){TryFinish(job,ex);}catch(Exception ex)when(ex is HttpRequestException or TaskCanceledException){TryFinish(job,new DriveFailure("NETWORK_OR_TIMEOUT",retry:true));}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or ArgumentException){TryFinish(job,new DriveFailure("LOCAL_FILE_UNAVAILABLE",true));}catch(Exception ex)when(ex is JsonException or KeyNotFoundException or InvalidOperationException){TryFinish(job,new DriveFailure("GOOGLE_RESPONSE_INVALID",retry:true));}
// Reached for successes and for every handled failure.
return true;}
/// <summary>
/// Swallows only LEASE_LOST, meaning the lease lapsed or another claim now holds the row; any other
/// error escapes from RunOne.
/// </summary>
private void TryFinish(DriveUpload job,DriveFailure failure){try{queue.Finish(job,failure);}catch(DriveFailure ex)when(ex.Code=="LEASE_LOST"){}}}
/// <summary>
/// The exception message is the code, and the second positional argument sets Blocked, not Retry.
/// </summary>
public sealed class DriveFailure(string code,bool blocked=false,bool retry=false):Exception(code){public string Code{get;}=code;public bool Blocked{get;}=blocked;public bool Retry{get;}=retry;}
public sealed record DriveCredential(string ClientId,string ClientSecret,string RefreshToken);
