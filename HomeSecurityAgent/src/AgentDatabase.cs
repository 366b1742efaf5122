/*
 * Keeps the agent's durable state in a SQLite file: a JSON value per component and a command
 * journal that stores each command's fingerprint, status and final reply, so a repeated request
 * can be answered from storage. Every public method opens its own unpooled connection through Open
 * and closes it before returning. The constructor must run first: it brings the schema up to
 * CurrentSchema in one transaction and, by default, marks any command still 'executing' as
 * 'unknown'. Begin inserts a journal row, Complete writes its outcome, Find reads it back, and
 * RetainJournal later drops old results while keeping the rows.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using HomeSecurity.Agent.Contracts;
namespace HomeSecurity.Agent;
public sealed class AgentDatabase
{
    public AgentDatabase(string directory, bool recoverInterrupted = true)
    {
        PrivateDirectory.Create(directory);
        // With pooling off, each Open creates a new physical connection. The 5-second
        // DefaultTimeout applies to commands run on these connections.
        connectionString = new SqliteConnectionStringBuilder{DataSource=Path.Combine(directory,"agent.db"),Mode=SqliteOpenMode.ReadWriteCreate,Pooling=false,DefaultTimeout=5}.ToString();
        // Migration runs before the recovery update because on a new file the commands table does
        // not exist yet.
        using var c=Open();Migrate(c);
        if(!recoverInterrupted)return;
        // No command of this instance can be running yet, so an 'executing' row can only be an
        // interrupted one. Once it is marked 'unknown', Find answers a retry with
        // RECOVERY_OR_PENDING instead of running the command a second time.
        using var mark=c.CreateCommand();mark.CommandText="UPDATE commands SET status='unknown', updated_at=$now WHERE status='executing'";
        mark.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));mark.ExecuteNonQuery();
        SetState("agent",new{status="ready",schema=1,media="not_implemented"});
    }
    /// <summary>
    /// foreign_keys is a per-connection SQLite setting, so it has to be set on every new
    /// connection. synchronous=FULL trades write speed for durability of each commit.
    /// </summary>
    internal SqliteConnection Open(){var c=new SqliteConnection(connectionString);c.Open();using var pragma=c.CreateCommand();pragma.CommandText="PRAGMA foreign_keys=ON; PRAGMA synchronous=FULL;";pragma.ExecuteNonQuery();return c;}
    /// <summary>
    /// Upserts by id, so a repeated SetState for the same component replaces its JSON and
    /// timestamp.
    /// </summary>
    public void SetState(string id,object value){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="INSERT INTO component_state VALUES($id,$json,$now) ON CONFLICT(id) DO UPDATE SET json=$json,updated_at=$now";cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$json",JsonSerializer.Serialize(value,AgentProtocol.Json));cmd.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));cmd.ExecuteNonQuery();}
    /// <summary>
    /// Each row becomes {value, updatedAt}. The stored text is parsed back into a JsonElement so it
    /// nests as JSON rather than as a quoted string. An empty table yields an empty state object.
    /// </summary>
    public JsonElement Snapshot(){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT id,json,updated_at FROM component_state";using var r=cmd.ExecuteReader();var all=new Dictionary<string,object>();while(r.Read())all[r.GetString(0)]=new{value=JsonSerializer.Deserialize<JsonElement>(r.GetString(1)),updatedAt=r.GetString(2)};return AgentProtocol.Element(new{state=all});}
    /// <summary>
    /// Returns null for an unknown id. A 'retained' row maps to unknown/RESULT_EXPIRED because
    /// RetainJournal has cleared its result. An 'unknown' row, or one with no result yet (still
    /// executing), keeps its raw status with RECOVERY_OR_PENDING. Any other row returns its stored
    /// reply.
    /// </summary>
    public (string,AgentReply)? Find(Guid id){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT fingerprint,status,result_json FROM commands WHERE id=$id";cmd.Parameters.AddWithValue("$id",id.ToString());using var r=cmd.ExecuteReader();if(!r.Read())return null;var status=r.GetString(1);var reply=status=="retained"?new AgentReply(id,"unknown","RESULT_EXPIRED"):status=="unknown"||r.IsDBNull(2)?new AgentReply(id,status,"RECOVERY_OR_PENDING"):JsonSerializer.Deserialize<AgentReply>(r.GetString(2),AgentProtocol.Json)!;return (r.GetString(0),reply);}
    /// <summary>
    /// The count and the insert share one transaction, so the 100,000-row cap is checked against
    /// the state being written. Retained rows still count, because RetainJournal never deletes
    /// commands. A duplicate id violates the primary key and throws.
    /// </summary>
    public void Begin(AgentCommand request,string fingerprint){using var c=Open();using var tx=c.BeginTransaction();using var count=c.CreateCommand();count.Transaction=tx;count.CommandText="SELECT COUNT(*) FROM commands";if(Convert.ToInt64(count.ExecuteScalar())>=100_000)throw new JournalCapacityException();using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO commands VALUES($id,$fingerprint,'executing',NULL,$now,$now)";cmd.Parameters.AddWithValue("$id",request.Id.ToString());cmd.Parameters.AddWithValue("$fingerprint",fingerprint);cmd.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));cmd.ExecuteNonQuery();tx.Commit();}
    /// <summary>
    /// Overwrites the row that Begin inserted. If no row has this id, nothing changes.
    /// </summary>
    public void Complete(AgentReply reply){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="UPDATE commands SET status=$status,result_json=$json,updated_at=$now WHERE id=$id";cmd.Parameters.AddWithValue("$id",reply.Id.ToString());cmd.Parameters.AddWithValue("$status",reply.Status);cmd.Parameters.AddWithValue("$json",JsonSerializer.Serialize(reply,AgentProtocol.Json));cmd.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));cmd.ExecuteNonQuery();}
    /// <summary>
    /// Entry n (index n-1) moves the schema from version n-1 to n. Versions a database already
    /// records are never re-run, so a change must be appended as a new entry and CurrentSchema
    /// raised to match. Version 4 rebuilds integrations by rename, copy and drop because SQLite
    /// cannot change a CHECK constraint in place.
    /// </summary>
    private static readonly string[] Migrations={"""
        CREATE TABLE component_state(id TEXT PRIMARY KEY, json TEXT NOT NULL, updated_at TEXT NOT NULL);
        CREATE TABLE commands(id TEXT PRIMARY KEY, fingerprint TEXT NOT NULL, status TEXT NOT NULL,
            result_json TEXT, created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
        CREATE TABLE upload_jobs(id TEXT PRIMARY KEY, segment_id TEXT NOT NULL, integration_id TEXT NOT NULL,
            status TEXT NOT NULL, attempts INTEGER NOT NULL DEFAULT 0, next_attempt_at TEXT);
        CREATE TABLE segments(id TEXT PRIMARY KEY, camera_id TEXT NOT NULL, path TEXT NOT NULL,
            start_utc TEXT NOT NULL, end_utc TEXT, status TEXT NOT NULL, size_bytes INTEGER);
        """,
        """
        CREATE TABLE jobs(id TEXT PRIMARY KEY, fingerprint TEXT NOT NULL, input_name TEXT NOT NULL,
            status TEXT NOT NULL CHECK(status IN ('queued','running','retry_wait','succeeded','failed')),
            attempts INTEGER NOT NULL DEFAULT 0, max_attempts INTEGER NOT NULL CHECK(max_attempts BETWEEN 1 AND 10),
            next_at_ms INTEGER NOT NULL, lease_token TEXT, lease_until_ms INTEGER,
            result_json TEXT, error_code TEXT, created_at_ms INTEGER NOT NULL, updated_at_ms INTEGER NOT NULL);
        CREATE INDEX jobs_ready ON jobs(status,next_at_ms);
        CREATE TABLE job_history(sequence INTEGER PRIMARY KEY AUTOINCREMENT, job_id TEXT NOT NULL REFERENCES jobs(id),
            at_ms INTEGER NOT NULL, status TEXT NOT NULL, code TEXT);
        CREATE INDEX job_history_age ON job_history(at_ms);
        CREATE INDEX commands_age ON commands(status,updated_at);
        """,
        """
        CREATE TABLE integrations(id TEXT PRIMARY KEY, provider TEXT NOT NULL CHECK(provider='fake'),
            revision TEXT NOT NULL, status TEXT NOT NULL CHECK(status IN ('configured_unverified','disabled')),
            updated_at TEXT NOT NULL);
        """,
        """
        ALTER TABLE integrations RENAME TO integrations_v3;
        CREATE TABLE integrations(id TEXT PRIMARY KEY, provider TEXT NOT NULL CHECK(provider IN ('fake','google_drive')),
            revision TEXT NOT NULL, status TEXT NOT NULL CHECK(status IN ('configured_unverified','disabled')),
            updated_at TEXT NOT NULL);
        INSERT INTO integrations SELECT * FROM integrations_v3;
        DROP TABLE integrations_v3;
        CREATE TABLE drive_uploads(id TEXT PRIMARY KEY, integration_id TEXT NOT NULL REFERENCES integrations(id),
            path TEXT NOT NULL, folder_id TEXT NOT NULL, name TEXT NOT NULL, size INTEGER NOT NULL, md5 TEXT NOT NULL,
            remote_id TEXT, status TEXT NOT NULL CHECK(status IN ('queued','running','retry_wait','blocked','failed','succeeded')),
            attempts INTEGER NOT NULL DEFAULT 0, next_ms INTEGER NOT NULL, lease TEXT, lease_until_ms INTEGER,
            code TEXT, updated_ms INTEGER NOT NULL);
        CREATE INDEX drive_uploads_ready ON drive_uploads(status,next_ms);
        """,
        "CREATE INDEX IF NOT EXISTS segments_camera_time\n  ON segments(camera_id,start_utc,end_utc,status);"};
    /// <summary>
    /// journal_mode is set before the transaction begins because SQLite cannot change it inside
    /// one. An empty schema_version counts as version 0. Example: a stored 3 runs Migrations[3] and
    /// [4] and records 4, then 5. Because everything shares one transaction, a failure leaves both
    /// the tables and the version as they were. More than one row, or a version outside
    /// 1..CurrentSchema, stops startup instead of guessing.
    /// </summary>
    private static void Migrate(SqliteConnection db){using(var wal=db.CreateCommand()){wal.CommandText="PRAGMA journal_mode=WAL";wal.ExecuteNonQuery();}using var tx=db.BeginTransaction();using var cmd=db.CreateCommand();cmd.Transaction=tx;cmd.CommandText="CREATE TABLE IF NOT EXISTS schema_version(version INTEGER NOT NULL); SELECT version FROM schema_version";var versions=new List<int>();using(var r=cmd.ExecuteReader())while(r.Read())versions.Add(r.GetInt32(0));if(versions.Count>1||(versions.Count==1&&(versions[0]<1||versions[0]>CurrentSchema)))throw new InvalidDataException("Unsupported or corrupt database schema; no downgrade attempted.");var current=versions.Count==0?0:versions[0];for(var version=current+1;version<=CurrentSchema;version++){cmd.CommandText=Migrations[version-1];cmd.ExecuteNonQuery();cmd.CommandText="DELETE FROM schema_version; INSERT INTO schema_version VALUES($version)";cmd.Parameters.Clear();cmd.Parameters.AddWithValue("$version",version);cmd.ExecuteNonQuery();}tx.Commit();}
    /// <summary>
    /// The cutoff is now minus age, converted to a UTC round-trip string so it compares lexically
    /// with the stored updated_at values. With an age of 30 days, finished commands last updated
    /// over 30 days ago become 'retained' with no result. Their id and fingerprint stay, so replays
    /// still detect conflicts. 'executing' and 'unknown' rows are left alone. The same cutoff in
    /// milliseconds prunes job history and job results. Only the count of command rows is returned.
    /// </summary>
    public const int CurrentSchema=5;public int RetainJournal(DateTimeOffset now,TimeSpan age){if(age<TimeSpan.Zero)throw new ArgumentOutOfRangeException(nameof(age));using var c=Open();using var tx=c.BeginTransaction();using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="UPDATE commands SET status='retained',result_json=NULL WHERE status IN ('succeeded','failed','rejected') AND updated_at < $cutoff";cmd.Parameters.AddWithValue("$cutoff",now.Subtract(age).ToUniversalTime().ToString("O"));var commandRows=cmd.ExecuteNonQuery();cmd.CommandText="DELETE FROM job_history WHERE at_ms < $ms; UPDATE jobs SET result_json=NULL WHERE status IN ('succeeded','failed') AND updated_at_ms < $ms";cmd.Parameters.Clear();cmd.Parameters.AddWithValue("$ms",now.Subtract(age).ToUnixTimeMilliseconds());cmd.ExecuteNonQuery();tx.Commit();return commandRows;}
    private readonly string connectionString;
}
