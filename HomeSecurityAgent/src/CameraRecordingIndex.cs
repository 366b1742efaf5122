/*
 * Keeps an SQLite index of closed camera recording segments stored under one recording root, and
 * reports which parts of a time window have usable footage. RegisterClosed checks the file through
 * ValidateFile and inserts its row in a transaction. Query reads overlapping rows back and
 * re-checks each file on disk. Gaps walks the available results in start order to find uncovered
 * intervals.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace HomeSecurity.Agent;
public sealed record CameraRecordingSegment(Guid Id,Guid CameraId,DateTimeOffset StartUtc,
 DateTimeOffset EndUtc,long SizeBytes,string LocalPath,bool Available);
public sealed record RecordingIndexGap(DateTimeOffset StartUtc,DateTimeOffset EndUtc);
public sealed class CameraRecordingIndex
{
 readonly AgentDatabase database;
 readonly string root;
 public CameraRecordingIndex(AgentDatabase database,string recordingRoot)
 {this.database=database??throw new ArgumentNullException(nameof(database));
  if(string.IsNullOrWhiteSpace(recordingRoot))throw new ArgumentException("RECORDING_ROOT_REQUIRED");
  root=Path.GetFullPath(recordingRoot);
  if(!Directory.Exists(root))throw new DirectoryNotFoundException("RECORDING_ROOT_MISSING");
  // The root must be a real directory and not a reparse point, because the chain walk in
  // ValidateFile starts below the root and never rechecks it.
  if((File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0)throw new IOException("RECORDING_ROOT_REPARSE_POINT");}
 string ValidateFile(string input)
 {if(string.IsNullOrWhiteSpace(input)||!Path.IsPathFullyQualified(input))throw new ArgumentException("RECORDING_PATH_NOT_ABSOLUTE");
  string full=Path.GetFullPath(input);
  // Lexical check is followed by an on-disk chain walk rejecting any
  // entry that is itself a reparse point, so the guarantee covers
  // components below the root and not only the leaf file.
  string relative=Path.GetRelativePath(root,full);
  // GetRelativePath yields "." for the root itself, a ".." prefix for a path that escapes, and a
  // rooted result for another volume. Each case is rejected, so only paths strictly inside the
  // root pass.
  if(relative=="."||relative==".."||relative.StartsWith(".."+Path.DirectorySeparatorChar,StringComparison.Ordinal)
   ||Path.IsPathRooted(relative))throw new ArgumentException("RECORDING_OUTSIDE_ROOT");
  if(!string.Equals(Path.GetExtension(full),".mp4",StringComparison.OrdinalIgnoreCase)
   &&!string.Equals(Path.GetExtension(full),".webm",StringComparison.OrdinalIgnoreCase))
    throw new ArgumentException("RECORDING_TYPE_NOT_SUPPORTED");
  string walk=root;
  string[] parts=relative.Split(Path.DirectorySeparatorChar);
  // The loop stops one short of the last part, so only directories are checked here and the leaf
  // is checked below. GetAttributes throws FileNotFoundException, an IOException, when a component
  // does not exist.
  for(int index=0;index<parts.Length-1;index++)
  {
   walk=Path.Combine(walk,parts[index]);
   if((File.GetAttributes(walk)&FileAttributes.ReparsePoint)!=0)
    throw new IOException("RECORDING_DIRECTORY_REPARSE_POINT");
  }
  if((File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0)
    throw new IOException("RECORDING_FILE_REPARSE_POINT");
  return full;}
 public CameraRecordingSegment RegisterClosed(Guid id,Guid cameraId,string path,
  DateTimeOffset start,DateTimeOffset end)
 {if(id==Guid.Empty||cameraId==Guid.Empty)throw new ArgumentException("INVALID_SEGMENT_ID");
  start=start.ToUniversalTime();end=end.ToUniversalTime();
  if(end<=start||end-start>TimeSpan.FromHours(24))throw new ArgumentException("INVALID_RECORDING_INTERVAL");
  string full=ValidateFile(path);
  long bytes=new FileInfo(full).Length;if(bytes<=0)throw new IOException("EMPTY_RECORDING");
  // Both instants are UTC, so the round-trip format gives fixed-width text with a +00:00 offset
  // whose ordinal order matches time order. The SQL range tests in Query rely on this.
  string sqlStart=start.ToString("O",CultureInfo.InvariantCulture),sqlEnd=end.ToString("O",CultureInfo.InvariantCulture);
  using var connection=database.Open();using var transaction=connection.BeginTransaction();
  // An identical re-delivery is a no-op and a conflicting one is rejected:
  // the insert never overwrites an existing row, and the row is re-read
  // rather than trusting the insert's affected-row count.
  using(var insert=connection.CreateCommand()){insert.Transaction=transaction;
   insert.CommandText="INSERT INTO segments(id,camera_id,path,start_utc,end_utc,status,size_bytes)\r\n"+
   "VALUES($id,$camera,$path,$from,$to,'closed',$bytes)\r\n"+
   "ON CONFLICT(id) DO NOTHING";
   insert.Parameters.AddWithValue("$id",id.ToString("D"));insert.Parameters.AddWithValue("$camera",cameraId.ToString("D"));
   insert.Parameters.AddWithValue("$path",full);insert.Parameters.AddWithValue("$from",sqlStart);
   insert.Parameters.AddWithValue("$to",sqlEnd);insert.Parameters.AddWithValue("$bytes",bytes);insert.ExecuteNonQuery();}
  using(var read=connection.CreateCommand()){read.Transaction=transaction;
   read.CommandText="SELECT camera_id,path,start_utc,end_utc,status,size_bytes FROM segments WHERE id=$id";
   read.Parameters.AddWithValue("$id",id.ToString("D"));using var reader=read.ExecuteReader();
   // The path is compared without regard to case, and every other column must match exactly. A
   // mismatch means the id already names a different segment. Throwing before Commit lets the
   // disposed transaction roll back.
   if(!reader.Read()||reader.GetString(0)!=cameraId.ToString("D")
    ||!string.Equals(reader.GetString(1),full,StringComparison.OrdinalIgnoreCase)
    ||reader.GetString(2)!=sqlStart||reader.GetString(3)!=sqlEnd||reader.GetString(4)!="closed"
    ||reader.IsDBNull(5)||reader.GetInt64(5)!=bytes)throw new InvalidOperationException("SEGMENT_ID_CONFLICT");}
  transaction.Commit();
  return new CameraRecordingSegment(id,cameraId,start,end,bytes,full,true);}
 bool VerifiedOnDisk(string path,long bytes)
 {try{if(bytes<=0||ValidateFile(path)!=path)return false;
   return File.Exists(path)&&new FileInfo(path).Length==bytes;}
  catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}
  catch(ArgumentException){return false;}}
 public IReadOnlyList<CameraRecordingSegment> Query(Guid cameraId,DateTimeOffset from,DateTimeOffset to,int limit=1000)
 {if(cameraId==Guid.Empty)throw new ArgumentException("INVALID_CAMERA_ID");
  from=from.ToUniversalTime();to=to.ToUniversalTime();
  if(to<=from||limit<1||limit>1000)throw new ArgumentException("INVALID_RECORDING_QUERY");
  using var connection=database.Open();using var command=connection.CreateCommand();
  command.CommandText="SELECT id,camera_id,path,start_utc,end_utc,size_bytes\r\n"+
   "FROM segments WHERE camera_id=$camera AND status='closed'\r\n"+
   "  AND start_utc<$to AND end_utc>$from\r\n"+
   "ORDER BY start_utc ASC,id ASC LIMIT $limit";
  command.Parameters.AddWithValue("$camera",cameraId.ToString("D"));
  command.Parameters.AddWithValue("$from",from.ToString("O",CultureInfo.InvariantCulture));
  command.Parameters.AddWithValue("$to",to.ToString("O",CultureInfo.InvariantCulture));
  command.Parameters.AddWithValue("$limit",limit);
  var result=new List<CameraRecordingSegment>();
  using var reader=command.ExecuteReader();
  while(reader.Read())
  {string path=reader.GetString(2);long size=reader.IsDBNull(5)?0:reader.GetInt64(5);
   result.Add(new CameraRecordingSegment(Guid.Parse(reader.GetString(0)),Guid.Parse(reader.GetString(1)),
    DateTimeOffset.Parse(reader.GetString(3),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind),
    DateTimeOffset.Parse(reader.GetString(4),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind),
    size,path,VerifiedOnDisk(path,size)));}
  return result;
 }
 public IReadOnlyList<RecordingIndexGap> Gaps(Guid cameraId,DateTimeOffset from,
  DateTimeOffset to,int limit=1000)
 {var segments=Query(cameraId,from,to,limit);
  // A saturated page may hide later registrations; never certify it as
  // contiguous.
  if(segments.Count==limit)throw new InvalidOperationException("RECORDING_COVERAGE_REQUIRES_PAGINATION");
  DateTimeOffset cursor=from.ToUniversalTime(),end=to.ToUniversalTime();
  var gaps=new List<RecordingIndexGap>();
  // Take a 10:00–11:00 window with segments 10:05–10:20 and 10:15–10:40. The first adds the gap
  // 10:00–10:05 and moves the cursor to 10:20. The second is clamped to 10:20 and adds nothing.
  // The final check adds 10:40–11:00.
  foreach(var segment in segments.Where(c=>c.Available).OrderBy(c=>c.StartUtc))
  {var segmentStart=segment.StartUtc<cursor?cursor:segment.StartUtc;
   if(segmentStart>cursor)gaps.Add(new RecordingIndexGap(cursor,segmentStart));
   if(segment.EndUtc>cursor)
    cursor=segment.EndUtc>end?end:segment.EndUtc;
   if(cursor>=end)break;}
  if(cursor<end)gaps.Add(new RecordingIndexGap(cursor,end));
  return gaps;
 }
}
