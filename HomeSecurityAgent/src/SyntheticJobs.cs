/*
 * Keeps a SQLite journal of leased, retried jobs: Enqueue adds a queued row, Claim moves the
 * oldest ready row to running under a 30-second lease token, and Finish settles it as succeeded,
 * retry_wait or failed. Enqueue, Claim and Finish each run in one transaction and append a
 * job_history row for every status change they make, and Claim first returns expired running jobs
 * to retry_wait or failed.
 */
using Microsoft.Data.Sqlite;

namespace HomeSecurity.Agent;

public sealed class SyntheticJobs(AgentDatabase database, Func<DateTimeOffset>? clock = null)
{
    /// <summary>
    /// Enqueue is idempotent per id: the fingerprint joins input name and attempt limit, so
    /// repeating "a.bin" with 3 attempts returns silently, while reusing the id with 5 attempts
    /// throws JOB_ID_CONFLICT.
    /// </summary>
    public void Enqueue(Guid id, string inputName, int maxAttempts = 3)
    {
        ValidateName(inputName);
        if (maxAttempts < 1 || maxAttempts > 10) throw new ArgumentOutOfRangeException(nameof(maxAttempts));
        using var db = database.Open();
        using var tx = db.BeginTransaction();
        using var c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "SELECT fingerprint FROM jobs WHERE id=$id";
        c.Parameters.AddWithValue("$id", id.ToString());
        var fp = inputName + ":" + maxAttempts.ToString();
        var existing = c.ExecuteScalar();
        if (existing is not null)
        {
            if ((string)existing != fp) throw new InvalidOperationException("JOB_ID_CONFLICT");
            return;
        }

        // The 10000-row cap counts every row whatever its status, so finished jobs still use
        // capacity.
        c.CommandText = "SELECT COUNT(*) FROM jobs";
        if (Convert.ToInt64(c.ExecuteScalar()) >= 10000) throw new JournalCapacityException();
        c.CommandText = "INSERT INTO jobs(id,fingerprint,input_name,status,max_attempts,next_at_ms,created_at_ms,updated_at_ms) VALUES($id,$fp,$name,'queued',$max,$now,$now,$now)";
        c.Parameters.AddWithValue("$fp", fp); c.Parameters.AddWithValue("$name", inputName);
        var now = clock?.Invoke() ?? DateTimeOffset.UtcNow;
        c.Parameters.AddWithValue("$max", maxAttempts); c.Parameters.AddWithValue("$now", now.ToUnixTimeMilliseconds());
        c.ExecuteNonQuery();
        History(db, tx, id, "queued", null, now);
        tx.Commit();
    }

    public JobLease? Claim(DateTimeOffset now)
    {
        using var db = database.Open();
        using var tx = db.BeginTransaction();
        using var c = db.CreateCommand();
        c.Transaction = tx;
        // Leases whose deadline has passed are settled first; a job whose attempts already reached
        // max_attempts becomes failed, others become retry_wait with LEASE_EXPIRED and are ready
        // at once because next_at_ms is set to now.
        c.CommandText = "SELECT id,attempts,max_attempts FROM jobs WHERE status='running' AND lease_until_ms <= $now";
        c.Parameters.AddWithValue("$now", now.ToUnixTimeMilliseconds());
        var timedOut = new List<(Guid Id, bool Dead)>();
        // All expired rows are read before any update, since the same command object is reused for
        // the updates.
        using (var r = c.ExecuteReader()) while (r.Read()) timedOut.Add((Guid.Parse(r.GetString(0)), r.GetInt32(1) >= r.GetInt32(2)));
        foreach (var t in timedOut)
        {
            c.CommandText = "UPDATE jobs SET status=$status,lease_token=NULL,lease_until_ms=NULL,error_code='LEASE_EXPIRED',next_at_ms=$now,updated_at_ms=$now WHERE id=$id";
            c.Parameters.Clear();
            c.Parameters.AddWithValue("$status", t.Dead ? "failed" : "retry_wait");
            c.Parameters.AddWithValue("$now", now.ToUnixTimeMilliseconds()); c.Parameters.AddWithValue("$id", t.Id.ToString());
            c.ExecuteNonQuery();
            History(db, tx, t.Id, t.Dead ? "failed" : "retry_wait", "LEASE_EXPIRED", now);
        }
        c.Parameters.Clear();
        c.Parameters.AddWithValue("$now", now.ToUnixTimeMilliseconds());
        // Oldest first by creation time with id breaking ties; next_at_ms holds retry_wait jobs
        // back until their backoff has passed.
        c.CommandText = "SELECT id,input_name,attempts FROM jobs WHERE status IN ('queued','retry_wait') AND next_at_ms <= $now ORDER BY created_at_ms,id LIMIT 1";
        JobLease? lease = null;
        using (var r = c.ExecuteReader()) {
            // Attempt is the stored count plus one, matching the increment the update below makes.
            if (r.Read()) lease = new(Guid.Parse(r.GetString(0)), r.GetString(1), Guid.NewGuid().ToString("N"), r.GetInt32(2) + 1);
        }
        if (lease is not null)
        {
            c.CommandText = "UPDATE jobs SET status='running',attempts=attempts+1,lease_token=$token,lease_until_ms=$until,updated_at_ms=$now WHERE id=$id";
            c.Parameters.AddWithValue("$id", lease.Id.ToString()); c.Parameters.AddWithValue("$token", lease.Token); c.Parameters.AddWithValue("$until", now.AddSeconds(30).ToUnixTimeMilliseconds());
            c.ExecuteNonQuery();
            History(db, tx, lease.Id, "running", null, now);
        }
        tx.Commit();
        return lease;
    }

    public bool Finish(JobLease lease, DateTimeOffset now, string? result, string? error = null)
    {
        using var db = database.Open();
        using var tx = db.BeginTransaction();
        using var c = db.CreateCommand();
        c.Transaction = tx;
        // The WHERE clause makes a stale worker harmless: a wrong token, a lease past its deadline
        // or a job no longer running updates nothing, ExecuteScalar returns null and no history
        // row is written. Claim already incremented attempts, so with max_attempts 3 the third
        // failed attempt ends as failed.
        c.CommandText = "UPDATE jobs SET status=CASE WHEN $error IS NULL THEN 'succeeded' WHEN attempts>=max_attempts THEN 'failed' ELSE 'retry_wait' END,result_json=$result,error_code=$error,lease_token=NULL,lease_until_ms=NULL,next_at_ms=$next,updated_at_ms=$now WHERE id=$id AND status='running' AND lease_token=$token AND lease_until_ms>$now RETURNING status";
        c.Parameters.AddWithValue("$error", (object?)error ?? DBNull.Value); c.Parameters.AddWithValue("$result", (object?)result ?? DBNull.Value);
        // Backoff is 2^attempt seconds capped at 300: attempt 1 waits 2s, attempt 3 waits 8s,
        // attempt 9 would be 512 and is capped.
        c.Parameters.AddWithValue("$next", now.AddSeconds(Math.Min(300, Math.Pow(2, lease.Attempt))).ToUnixTimeMilliseconds()); c.Parameters.AddWithValue("$now", now.ToUnixTimeMilliseconds()); c.Parameters.AddWithValue("$id", lease.Id.ToString()); c.Parameters.AddWithValue("$token", lease.Token);
        var outcome = c.ExecuteScalar() as string;
        if (outcome is not null) History(db, tx, lease.Id, outcome, error, now);
        tx.Commit();
        return outcome is not null;
    }

    public string? Status(Guid id) { using var db = database.Open(); using var c = db.CreateCommand(); c.CommandText = "SELECT status FROM jobs WHERE id=$id"; c.Parameters.AddWithValue("$id", id.ToString()); return c.ExecuteScalar() as string; }

    private static void History(SqliteConnection db, SqliteTransaction tx, Guid id, string status, string? code, DateTimeOffset now)
    {
        using var c = db.CreateCommand(); c.Transaction = tx; c.CommandText = "INSERT INTO job_history(job_id,at_ms,status,code) VALUES($id,$now,$status,$code)";
        c.Parameters.AddWithValue("$id", id.ToString()); c.Parameters.AddWithValue("$now", now.ToUnixTimeMilliseconds()); c.Parameters.AddWithValue("$status", status); c.Parameters.AddWithValue("$code", (object?)code ?? DBNull.Value); c.ExecuteNonQuery();
    }

    /// <summary>
    /// Allows 1 to 100 ASCII letters, digits, '-', '_' or '.', not starting or ending with a dot,
    /// so a name has no separators and stays inside the inbox when combined. The stem before the
    /// first dot is compared case-insensitively against device names, e.g. "nul.txt" gives NUL and
    /// is rejected; any stem beginning with COM or LPT is rejected as well.
    /// </summary>
    public static void ValidateName(string name)
    {
        if (name.Length is < 1 or > 100 || name.StartsWith('.') || name.EndsWith('.') || name.Any(ch => !(char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_' or '.'))) throw new ArgumentException("Flat ASCII filename required.");
        var stem = name.Split('.')[0].ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" || stem.StartsWith("COM") || stem.StartsWith("LPT")) throw new ArgumentException("Reserved filename.");
    }
}
