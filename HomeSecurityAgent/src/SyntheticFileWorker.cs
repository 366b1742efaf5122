/*
 * Runs one claimed job at a time: it hashes the named inbox file with SHA-256, writes a small JSON
 * receipt into the output directory and reports that receipt back through SyntheticJobs.Finish.
 * Both directories sit under a synthetic subfolder of the given root and are checked for reparse
 * points at construction and before every job, and a receipt left by an earlier attempt is
 * verified and reused instead of rebuilt.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace HomeSecurity.Agent;

public sealed class SyntheticFileWorker
{
    private readonly SyntheticJobs jobs;
    public string Inbox { get; }
    public string Output { get; }

    public SyntheticFileWorker(SyntheticJobs jobs, string isolatedDirectory)
    {
        this.jobs = jobs;
        var root = Path.Combine(Path.GetFullPath(isolatedDirectory), "synthetic");
        Inbox = Path.Combine(root, "inbox");
        Output = Path.Combine(root, "output");
        PrivateDirectory.Create(Inbox);
        PrivateDirectory.Create(Output);
        CheckDirectories();
    }

    /// <summary>
    /// Walks from each directory up through every ancestor to the root and throws if any level is a
    /// reparse point, so neither path can be redirected through a link.
    /// </summary>
    private void CheckDirectories()
    {
        foreach (var directory in new[] { Inbox, Output })
        {
            for (var d = new DirectoryInfo(directory); d is not null; d = d.Parent)
                if ((d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse directory rejected.");
        }
    }

    /// <summary>
    /// Returns false only when nothing was ready to claim; after a claim it returns true whether
    /// the job succeeded or was recorded as failed. Finish is stamped with now plus measured
    /// elapsed time, so work running past the 30-second lease matches no row there.
    /// </summary>
    public async Task<bool> RunOneAsync(DateTimeOffset now, CancellationToken cancellation = default, Action? afterOutput = null, Action<string>? checkpoint = null)
    {
        var elapsed = Stopwatch.StartNew();
        var lease = jobs.Claim(now);
        if (lease is null) return false;
        checkpoint?.Invoke("claimed");
        try
        {
            cancellation.ThrowIfCancellationRequested();
            CheckDirectories();
            SyntheticJobs.ValidateName(lease.InputName);
            // The receipt name depends only on the job id, so a retry finds a receipt from an
            // earlier attempt and goes straight to verification.
            var artifact = Path.Combine(Output, lease.Id.ToString("N") + ".json");
            if (!File.Exists(artifact))
            {
                var source = Path.Combine(Inbox, lease.InputName);
                if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse file rejected.");
                using var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (stream.Length > 16 * 1024 * 1024) throw new IOException("Input exceeds limit.");
                var digest = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellation));
                var bytes = JsonSerializer.SerializeToUtf8Bytes(new { jobId = lease.Id, inputName = lease.InputName, sha256 = digest, bytes = stream.Length });
                // The lease token in the temp name keeps attempts apart, and CreateNew throws if
                // the file already exists, which lands in the failure branch.
                var temp = Path.Combine(Output, lease.Id.ToString("N") + "." + lease.Token + ".tmp");
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(bytes, 0, bytes.Length / 2);
                    output.Flush(true);
                    checkpoint?.Invoke("partial");
                    output.Write(bytes, bytes.Length / 2, bytes.Length - (bytes.Length / 2));
                    output.Flush(true);
                }
                File.Move(temp, artifact);
            }
            // Reused receipts face the same checks: at most 4096 bytes, with jobId and inputName
            // equal to this lease's; a missing property throws KeyNotFoundException and is
            // recorded as a failure.
            if ((File.GetAttributes(artifact) & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse receipt rejected.");
            if (new FileInfo(artifact).Length > 4096) throw new IOException("Receipt exceeds limit.");
            using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(artifact, cancellation));
            if (doc.RootElement.GetProperty("jobId").GetGuid() != lease.Id || doc.RootElement.GetProperty("inputName").GetString() != lease.InputName) throw new IOException("Invalid receipt.");
            afterOutput?.Invoke();
            checkpoint?.Invoke("receipt");
            jobs.Finish(lease, now.Add(elapsed.Elapsed), doc.RootElement.GetRawText());
            checkpoint?.Invoke("completed");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            // Only the listed exception types are recorded as failures; cancellation is rethrown
            // above, leaving the job running until Claim expires its lease.
            jobs.Finish(lease, now.Add(elapsed.Elapsed), null, "FILE_WORK_FAILED");
        }
        return true;
    }
}
