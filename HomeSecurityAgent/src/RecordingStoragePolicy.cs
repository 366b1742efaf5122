/*
 * Stages camera recording segments in a spool directory and hands finished ones to a SQLite-backed
 * upload queue, governed by a local, cloud or both policy kept in a JSON file. Begin checks that
 * the caller's revision still matches the current policy, then creates an empty .partial file and
 * a .partial.json manifest. Append then writes chunks strictly in order. Complete checks the size,
 * renames the file to .pending, enqueues it, records the job in .pending.json and deletes the
 * manifest. The constructor replays that step for any manifest whose file already reached full
 * size. CleanupConfirmed deletes spooled files only once a succeeded row with matching path, size
 * and MD5 exists.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace HomeSecurity.Agent;

/// <summary>Local/cloud/both policy applying only to future recordings.</summary>
public sealed record RecordingStoragePolicy(string Mode = "local", bool Connected = false, Guid IntegrationId = default, string? FolderId = null, long Revision = 0);
/// <summary>Durable spool, policy snapshots and idempotent SQLite queue enqueue.</summary>
public sealed class RecordingStorage
{
	/// <summary>
	/// directory is the full path of the data directory; policyFile holds the serialized policy,
	/// and spool holds the segment files with their .json side files.
	/// </summary>
	private readonly string directory, policyFile, spool;
	/// <summary>
	/// Each query opens its own connection through db.Open, and the same database backs the upload
	/// queue.
	/// </summary>
	private readonly AgentDatabase db;
	/// <summary>
	/// Queue rows are inserted only through EnqueueOnce, and only when no row for the same path,
	/// size, integration and folder exists yet.
	/// </summary>
	private readonly DriveUploadQueue queue;
	/// <summary>
	/// Active transfers exist only in memory. Begin adds them, and Complete, Abort or
	/// AbandonTransfers remove them. Begin refuses a third concurrent one. After a restart, only
	/// manifests whose file is full-size are picked up by recovery.
	/// </summary>
	private readonly ConcurrentDictionary<Guid, Transfer> transfers = new();
	/// <summary>Initializes spool.</summary>
	public RecordingStorage(string directory){ this.directory = Path.GetFullPath(directory); PrivateDirectory.Create(this.directory); policyFile=Path.Combine(directory,"recording-storage.json"); spool=Path.Combine(directory,"recording-spool"); PrivateDirectory.Create(spool); db=new AgentDatabase(directory,false); queue=new DriveUploadQueue(db); RecoverCompletedTransfers(); }
	/// <summary>Reads policy.</summary>
	public RecordingStoragePolicy Read() { if(File.Exists(policyFile)) return JsonSerializer.Deserialize<RecordingStoragePolicy>(File.ReadAllText(policyFile))??throw new IOException("STORAGE_POLICY_INVALID");
		// Without a policy file, settings from drive-sync.json become a connected "both" policy if
		// IntegrationId parses as a Guid and DriveFolderId is present. Otherwise the policy is
		// local. Either way the revision is 0, so the first Write stores revision 1.
		var o=Path.Combine(directory,"drive-sync.json"); if(File.Exists(o)) using(var d=JsonDocument.Parse(File.ReadAllText(o))){var r=d.RootElement;if(r.TryGetProperty("IntegrationId",out var i)&&Guid.TryParse(i.GetString(),out var g)&&r.TryGetProperty("DriveFolderId",out var f))return new("both",true,g,GoogleDriveApi.ValidateId(f.GetString()),0);}return new("local",false,default,null,0); }
	/// <summary>Writes the policy atomically and advances its revision.</summary>
	public void Write(RecordingStoragePolicy policy) { if(policy.Mode is not ("local"or"cloud"or"both") || (policy.Mode!="local" && !policy.Connected)) throw new ArgumentException("CONNECT_DRIVE_FIRST"); if(policy.Connected){GoogleDriveApi.ValidateId(policy.FolderId);if(policy.IntegrationId==Guid.Empty)throw new ArgumentException("INVALID_INTEGRATION");} var next=policy with{Revision=Read().Revision+1}; File.WriteAllText(policyFile+".tmp",JsonSerializer.Serialize(next)); File.Move(policyFile+".tmp",policyFile,overwrite:true); }
	/// <summary>Snapshot for remaining data.</summary>
	public object Snapshot() { var p=Read(); using var c=db.Open(); using var q=c.CreateCommand(); q.CommandText="SELECT status,COUNT(*) FROM drive_uploads WHERE integration_id=$i AND folder_id=$f GROUP BY status"; q.Parameters.AddWithValue("$i",p.IntegrationId.ToString()); q.Parameters.AddWithValue("$f",p.FolderId??""); var groups=new Dictionary<string,long>(); using var r=q.ExecuteReader(); while(r.Read()) groups[r.GetString(0)]=r.GetInt64(1); return new{p.Mode,p.Connected,p.FolderId,p.Revision,Queue=groups,Spool=Directory.EnumerateFiles(spool).Sum(path=>new FileInfo(path).Length)}; }
	/// <summary>Begins a staged segment upload.</summary>
	public Guid Begin(string name, long size, long revision) { var p=Read(); if(p.Revision!=revision||!p.Connected||p.Mode=="local") throw new IOException("STORAGE_POLICY_CHANGED"); if(!System.Text.RegularExpressions.Regex.IsMatch(name,@"^kamera-\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}\.(mp4|webm)$")||size<=0||size>16L*1024*1024*1024||transfers.Count>=2) throw new ArgumentException("INVALID_SEGMENT"); var id=Guid.NewGuid(); var path=Path.Combine(spool,id.ToString("N")+".partial"); File.Create(path).Dispose(); var transfer=new Transfer(path,name,size,p); File.WriteAllText(path+".json",JsonSerializer.Serialize(transfer)); transfers.TryAdd(id,transfer); return id; }
	/// <summary>Durably writes a sequential chunk or verifies an exact duplicate.</summary>
	public long Append(Guid id, long offset, byte[] bytes) { if(!transfers.TryGetValue(id,out var t)||bytes.Length<=0||bytes.Length>1048576) throw new ArgumentException("INVALID_TRANSFER"); using var f=new FileStream(t.Path,FileMode.Open,FileAccess.Write,FileShare.None); if(offset<f.Length&&offset+bytes.Length==f.Length){f.Dispose();using var r=File.OpenRead(t.Path);r.Position=offset;var existing=new byte[bytes.Length];r.ReadExactly(existing);if(!existing.AsSpan().SequenceEqual(bytes))throw new IOException("CHUNK_CONFLICT");return r.Length;}
		// This point is reached only when the request is not a replay of the last chunk on disk,
		// which is compared byte for byte and answered with the unchanged length. Here the offset
		// must equal the current length, so gaps and overlaps fail. Example: with 1048576 bytes
		// written and Size 1500000, offset 1048576 with 451424 bytes succeeds and returns 1500000,
		// while 500000 bytes is rejected. The flush to disk happens before the length is reported.
		if(offset!=f.Length||offset+bytes.Length>t.Size) throw new IOException("CHUNK_OFFSET_INVALID"); f.Position=offset; f.Write(bytes); f.Flush(flushToDisk:true); return f.Length; }
	/// <summary>Size-verifies and enqueues a completed segment exactly once.</summary>
	public object Complete(Guid id) { if(!transfers.TryGetValue(id,out var t)) throw new ArgumentException("INVALID_TRANSFER"); if(new FileInfo(t.Path).Length!=t.Size) throw new IOException("SEGMENT_INCOMPLETE"); var final=Path.ChangeExtension(t.Path,".pending");File.Move(t.Path,final);try{var job=EnqueueOnce(t,final);File.WriteAllText(final+".json",JsonSerializer.Serialize(new{job,path=final}));File.Delete(t.Path+".json");transfers.TryRemove(id,out _);return new{accepted=true,name=t.Name,size=t.Size,job};}catch{if(File.Exists(final))File.Move(final,t.Path);throw;} }
	/// <summary>
	/// Reusing an existing row's id lets recovery or a retried Complete run again after a crash
	/// between enqueue and writing .pending.json without queuing a second upload. The folder and
	/// integration come from the policy captured at Begin, so later policy writes do not redirect
	/// this segment.
	/// </summary>
	private Guid EnqueueOnce(Transfer transfer,string path){using var c=db.Open();using var q=c.CreateCommand();q.CommandText="SELECT id FROM drive_uploads WHERE path=$p AND size=$s AND integration_id=$i AND folder_id=$f LIMIT 1";q.Parameters.AddWithValue("$p",path);q.Parameters.AddWithValue("$s",transfer.Size);q.Parameters.AddWithValue("$i",transfer.Policy.IntegrationId.ToString());q.Parameters.AddWithValue("$f",transfer.Policy.FolderId!);var existing=q.ExecuteScalar() as string;return existing is null?queue.Enqueue(transfer.Policy.IntegrationId,path,transfer.Policy.FolderId!,transfer.Name):Guid.Parse(existing);}
	/// <summary>Reconciles a verified partial whose final rename or enqueue died during completion.</summary>
	public void RecoverCompletedTransfers() { foreach(var manifestPath in Directory.EnumerateFiles(spool,"*.partial.json")){var transfer=JsonSerializer.Deserialize<Transfer>(File.ReadAllText(manifestPath))??throw new IOException("SPOOL_MANIFEST_INVALID");var partial=manifestPath[..^5];if(transfer.Path!=partial)throw new IOException("SPOOL_PATH_INVALID");var pending=Path.ChangeExtension(partial,".pending");if(File.Exists(partial)&&new FileInfo(partial).Length==transfer.Size)File.Move(partial,pending);if(File.Exists(pending)&&new FileInfo(pending).Length==transfer.Size){var job=EnqueueOnce(transfer,pending);File.WriteAllText(pending+".json",JsonSerializer.Serialize(new{job,path=pending}));File.Delete(manifestPath);}} }
	/// <summary>After a pass, remove local spool files only after a succeeded MD5 row binds the same job and path.</summary>
	public void CleanupConfirmed() { foreach(var m in Directory.EnumerateFiles(spool,"*.pending.json")){using var d=JsonDocument.Parse(File.ReadAllText(m));var id=d.RootElement.GetProperty("job").GetGuid();var path=m[..^5];using var c=db.Open();using var q=c.CreateCommand();q.CommandText="SELECT size,md5,path FROM drive_uploads WHERE id=$id AND status='succeeded' AND remote_id IS NOT NULL";q.Parameters.AddWithValue("$id",id.ToString());using var r=q.ExecuteReader();if(!r.Read()||r.GetString(2)!=path)continue;if(File.Exists(path)){using var input=DriveUploadQueue.OpenInput(path);if(input.Length!=r.GetInt64(0)||Convert.ToHexString(System.Security.Cryptography.MD5.HashData(input))!=r.GetString(1))continue;File.Delete(path);}File.Delete(m);} }
	/// <summary>Forgets all staged transfers.</summary>
	public void AbandonTransfers() => transfers.Clear();
	/// <summary>Abort staged segment.</summary>
	public void Abort(Guid id){transfers.TryRemove(id,out _);}
	/// <summary>
	/// Serialized as the .partial.json manifest. Path must equal the manifest path minus its
	/// ".json" suffix, or recovery throws.
	/// </summary>
	private sealed record Transfer(string Path,string Name,long Size,RecordingStoragePolicy Policy);
}
