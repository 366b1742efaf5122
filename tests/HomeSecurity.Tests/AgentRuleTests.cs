/*
 * Unit tests for the agent's rules, run without a service: command checks and id replay in the
 * dispatcher, frame size limits, the client's checks on replies, lease and retry timing of
 * synthetic jobs, the recording index, integration credentials, the secret store and schema
 * migration. Each test that touches storage builds its AgentDatabase in its own TempDir, so no two
 * tests share a file. The job test passes its own clock, so every lease and back-off boundary is
 * checked to the exact second.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using HomeSecurity.Agent;
using HomeSecurity.Agent.Client;
using HomeSecurity.Agent.Contracts;
using Microsoft.Data.Sqlite;
using Xunit;

namespace HomeSecurity.Tests;

public class AgentRuleTests
{
    /// <summary>
    /// An empty JSON object; any argument beyond it makes agent.ping invalid, as the first
    /// assertion below shows.
    /// </summary>
    private static readonly JsonElement NoArgs = AgentProtocol.Element(new { });
    /// <summary>
    /// Builds a command that passes validation unless a test overrides one part: version 1, a fresh
    /// non-empty id and a deadline five seconds ahead.
    /// </summary>
    private static AgentCommand Command(string name, JsonElement args, Guid? id = null, DateTimeOffset? expires = null, int version = 1) =>
        new(version, id ?? Guid.NewGuid(), name, args, expires ?? DateTimeOffset.UtcNow.AddSeconds(5));

    [Fact]
    public async Task DispatcherRefusesBadCommandsAndDeadlinesButReplaysRecordedIds()
    {
        using var dir = new TempDir();
        var dispatcher = new AgentDispatcher(new AgentDatabase(dir.Path));
        // Each refusal below changes one part of an otherwise valid command: an extra argument, an
        // unknown version, the empty id, a status id that is not a GUID, and an unknown command
        // name.
        Assert.Equal("INVALID_COMMAND", (await dispatcher.ExecuteAsync(Command("agent.ping", AgentProtocol.Element(new { x = 1 })), default)).Code);
        Assert.Equal("INVALID_COMMAND", (await dispatcher.ExecuteAsync(Command("agent.ping", NoArgs, version: 2), default)).Code);
        Assert.Equal("INVALID_COMMAND", (await dispatcher.ExecuteAsync(Command("agent.ping", NoArgs, Guid.Empty), default)).Code);
        Assert.Equal("INVALID_COMMAND", (await dispatcher.ExecuteAsync(Command("command.status", AgentProtocol.Element(new { id = "nope" })), default)).Code);
        Assert.Equal("INVALID_COMMAND", (await dispatcher.ExecuteAsync(Command("camera.delete", NoArgs), default)).Code);
        // A deadline is refused both when it has passed and when it is five minutes ahead, so an
        // accepted deadline lies between now and some limit shorter than five minutes.
        Assert.Equal("EXPIRED_OR_INVALID_DEADLINE", (await dispatcher.ExecuteAsync(Command("agent.ping", NoArgs, expires: DateTimeOffset.UtcNow.AddSeconds(-1)), default)).Code);
        Assert.Equal("EXPIRED_OR_INVALID_DEADLINE", (await dispatcher.ExecuteAsync(Command("agent.ping", NoArgs, expires: DateTimeOffset.UtcNow.AddMinutes(5)), default)).Code);

        var first = Command("agent.ping", NoArgs);
        Assert.Equal("succeeded", (await dispatcher.ExecuteAsync(first, default)).Status);
        // The same id sent again with a deadline already past still succeeds, so a recorded id is
        // answered before its deadline is checked.
        Assert.Equal("succeeded", (await dispatcher.ExecuteAsync(first with { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-5) }, default)).Status);
        // Asking about an id that never ran still succeeds as a call, with NOT_FOUND carried
        // inside the result rather than as the reply's own code.
        var unknown = await dispatcher.ExecuteAsync(Command("command.status", AgentProtocol.Element(new { id = Guid.NewGuid().ToString() })), default);
        Assert.Equal("NOT_FOUND", unknown.Result!.Value.GetProperty("code").GetString());
    }

    [Fact]
    public async Task FramesOutsideTheSizeLimitsAreRefused()
    {
        // A payload of exactly MaxFrameBytes characters is already refused on write.
        await Assert.ThrowsAsync<InvalidDataException>(() => AgentProtocol.WriteAsync(new MemoryStream(), new string('x', AgentProtocol.MaxFrameBytes), default));
        // Each stream holds only a four-byte length prefix in the machine's byte order and no
        // body; zero, negative and one-over-the-limit lengths are all refused.
        foreach (var length in new[] { 0, -1, AgentProtocol.MaxFrameBytes + 1 })
            await Assert.ThrowsAsync<InvalidDataException>(() => AgentProtocol.ReadAsync<AgentReply>(new MemoryStream(BitConverter.GetBytes(length)), default));
        // A reply within the limits survives a write and read; the position is reset because the
        // read must start at the beginning of the frame.
        var frame = new MemoryStream();
        await AgentProtocol.WriteAsync(frame, new AgentReply(Guid.NewGuid(), "succeeded"), default);
        frame.Position = 0;
        Assert.Equal("succeeded", (await AgentProtocol.ReadAsync<AgentReply>(frame, default)).Status);
    }

    [Theory]
    [InlineData(true, "succeeded", "REPLY_ID_MISMATCH")]
    [InlineData(false, "maybe", "INVALID_REPLY")]
    public async Task ClientPassesOnlyItsOwnKnownReplies(bool otherId, string status, string code)
    {
        // A fresh name per run keeps this server apart from any other test's pipe.
        var name = "HomeSecurity.Tests." + Guid.NewGuid().ToString("N");
        using var server = new System.IO.Pipes.NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The fake server reads one command and answers either with a different id or with the
        // command's own id and an unrecognized status.
        var answer = Task.Run(async () =>
        {
            server.WaitForConnection();
            var command = await AgentProtocol.ReadAsync<AgentCommand>(server, default);
            await AgentProtocol.WriteAsync(server, new AgentReply(otherId ? Guid.NewGuid() : command.Id, status), default);
        });
        var reply = await new AgentCommandClient(name).ExecuteAsync("agent.ping", NoArgs);
        // Awaited after the client returns, so a failure on the server side also fails the test.
        await answer;
        // Both bad replies reach the caller as status unknown, with the code naming which check
        // failed.
        Assert.Equal(("unknown", code), (reply.Status, reply.Code));
    }

    [Fact]
    public async Task ClientWithoutAgentTimesOut()
    {
        // No server listens on this name, so after 300 ms the client returns TIMEOUT_OR_CANCELLED
        // instead of throwing.
        var reply = await new AgentCommandClient("HomeSecurity.Tests.absent").ExecuteAsync("agent.ping", NoArgs, timeout: TimeSpan.FromMilliseconds(300));
        Assert.Equal("TIMEOUT_OR_CANCELLED", reply.Code);
    }

    [Fact]
    public void SyntheticLeasesExpireAndRetriesBackOff()
    {
        using var dir = new TempDir();
        var now = DateTimeOffset.UtcNow;
        // The clock is held at now and each claim and finish passes its own time, so the lease and
        // back-off boundaries below are exact.
        var jobs = new SyntheticJobs(new AgentDatabase(dir.Path), () => now);
        var id = Guid.NewGuid();
        // The same id with the same name and limit is accepted twice; changing the limit from 3 to
        // 4 for that id throws JOB_ID_CONFLICT.
        jobs.Enqueue(id, "cam.mp4", 3);
        jobs.Enqueue(id, "cam.mp4", 3);
        Assert.Equal("JOB_ID_CONFLICT", Assert.Throws<InvalidOperationException>(() => jobs.Enqueue(id, "cam.mp4", 4)).Message);
        // Refused names: one that climbs out of the folder, one that starts with a dot, and
        // reserved device names, with an extension and in upper case.
        foreach (var name in new[] { "../cam.mp4", ".hidden", "con.txt", "COM1.log" })
            Assert.ThrowsAny<ArgumentException>(() => jobs.Enqueue(Guid.NewGuid(), name));

        // The first claim holds a lease; at 29 s the job is still leased, and at 30 s the lease
        // has lapsed, so the same job is claimed again as attempt 2.
        var first = jobs.Claim(now)!;
        Assert.Null(jobs.Claim(now.AddSeconds(29)));
        var second = jobs.Claim(now.AddSeconds(30))!;
        Assert.Equal((id, 2), (second.Id, second.Attempt));
        // Finishing with the stale first claim returns false, since the job now belongs to the
        // second claim.
        Assert.False(jobs.Finish(first, now.AddSeconds(31), "{}"));

        // A failure at 31 s puts the job in retry_wait; it is not claimable at 34 s but is at 35
        // s, four seconds after the failure.
        Assert.True(jobs.Finish(second, now.AddSeconds(31), null, "FILE_WORK_FAILED"));
        Assert.Equal("retry_wait", jobs.Status(id));
        Assert.Null(jobs.Claim(now.AddSeconds(34)));
        var third = jobs.Claim(now.AddSeconds(35))!;
        // The third failure reaches the limit of three attempts, so the job ends as failed instead
        // of waiting again.
        Assert.True(jobs.Finish(third, now.AddSeconds(35), null, "FILE_WORK_FAILED"));
        Assert.Equal("failed", jobs.Status(id));
    }

    [Fact]
    public void RecordingIndexQueriesGapsAndRefusesConflicts()
    {
        using var dir = new TempDir();
        // The folder serves as both the database location and the recording root, which is why a
        // clip under /tmp counts as outside it.
        var index = new CameraRecordingIndex(new AgentDatabase(dir.Path), dir.Path);
        var camera = Guid.NewGuid();
        var t0 = new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.Zero);
        // Writes a small file under the root and returns its path.
        string Clip(string name) { var path = dir.File(name); File.WriteAllText(path, "video"); return path; }
        var a = Guid.NewGuid();
        // Registering the same segment id again with identical values is accepted; a different end
        // time for that id is a conflict.
        index.RegisterClosed(a, camera, Clip("a.mp4"), t0, t0.AddMinutes(10));
        index.RegisterClosed(a, camera, dir.File("a.mp4"), t0, t0.AddMinutes(10));
        Assert.Equal("SEGMENT_ID_CONFLICT", Assert.Throws<InvalidOperationException>(() => index.RegisterClosed(a, camera, dir.File("a.mp4"), t0, t0.AddMinutes(11))).Message);
        // Segment b starts ten minutes after a ends, leaving a gap from 10 to 20 minutes; c then
        // follows b with no break.
        index.RegisterClosed(Guid.NewGuid(), camera, Clip("b.webm"), t0.AddMinutes(20), t0.AddMinutes(30));
        var c = Clip("c.mp4");
        index.RegisterClosed(Guid.NewGuid(), camera, c, t0.AddMinutes(30), t0.AddMinutes(40));
        // Refusals: an unsupported extension, a path outside the root, and an interval whose start
        // equals its end.
        Assert.Equal("RECORDING_TYPE_NOT_SUPPORTED", Assert.Throws<ArgumentException>(() => index.RegisterClosed(Guid.NewGuid(), camera, Clip("d.txt"), t0, t0.AddMinutes(1))).Message);
        Assert.Equal("RECORDING_OUTSIDE_ROOT", Assert.Throws<ArgumentException>(() => index.RegisterClosed(Guid.NewGuid(), camera, "/tmp/elsewhere.mp4", t0, t0.AddMinutes(1))).Message);
        Assert.Equal("INVALID_RECORDING_INTERVAL", Assert.Throws<ArgumentException>(() => index.RegisterClosed(Guid.NewGuid(), camera, c, t0, t0)).Message);

        // Deleting c's file keeps its segment in the query, marked unavailable, while the gap
        // search treats that span as uncovered, so the last gap runs from 30 minutes to the end of
        // the hour.
        File.Delete(c);
        var segments = index.Query(camera, t0, t0.AddHours(1));
        Assert.Equal(new[] { true, true, false }, segments.Select(s => s.Available));
        Assert.Equal(new[] { (t0.AddMinutes(10), t0.AddMinutes(20)), (t0.AddMinutes(30), t0.AddHours(1)) },
            index.Gaps(camera, t0, t0.AddHours(1)).Select(g => (g.StartUtc, g.EndUtc)));
        // The same range with a limit argument of 3 throws instead of returning gaps.
        Assert.Equal("RECORDING_COVERAGE_REQUIRES_PAGINATION", Assert.Throws<InvalidOperationException>(() => index.Gaps(camera, t0, t0.AddHours(1), 3)).Message);
    }

    [Fact]
    public void IntegrationCredentialsConfigureProbeAndDisable()
    {
        using var dir = new TempDir();
        var credentials = new IntegrationCredentials(new AgentDatabase(dir.Path), dir.File("secrets"));
        var id = Guid.NewGuid();
        // A never-configured id probes as not_configured, and an 8-byte secret is refused.
        Assert.Equal("not_configured", credentials.ProbeFake(id).Status);
        Assert.Throws<ArgumentException>(() => credentials.ConfigureFake(id, new byte[8]));
        credentials.ConfigureFake(id, Encoding.UTF8.GetBytes("fake credential bytes"));
        // After configuring, the metadata reads configured_unverified, while the probe returns
        // fake_verified.
        Assert.Equal(new IntegrationMetadata(id, "fake", "configured_unverified"), credentials.GetMetadata(id));
        Assert.Equal("fake_verified", credentials.ProbeFake(id).Status);
        // Disabling shows in both the probe and the stored metadata.
        credentials.Disable(id);
        Assert.Equal("disabled", credentials.ProbeFake(id).Status);
        Assert.Equal("disabled", credentials.GetMetadata(id)!.Status);
    }

    [Fact]
    public void SecretsRefuseBadIdsAndSizes()
    {
        using var dir = new TempDir();
        var store = new SecretStore(dir.Path);
        // Refusals: an id that forms a path, a 15-byte secret, and a 65-character id even when
        // only reading; a 32-byte secret under a plain id is stored.
        Assert.Throws<ArgumentException>(() => store.Save("../escape", new byte[32]));
        Assert.Throws<ArgumentException>(() => store.Save("ok", new byte[15]));
        Assert.Throws<ArgumentException>(() => store.Read(new string('a', 65)));
        store.Save("cam_1", Enumerable.Range(0, 32).Select(i => (byte)i).ToArray());
        // The stored bytes come back in order, as byte 31 holds 31, and an unknown id reads as
        // null instead of throwing.
        Assert.Equal(31, store.Read("cam_1")![31]);
        Assert.Null(store.Read("cam_2"));
    }

    [Fact]
    public void SchemaMigratesToCurrentAndRefusesUnknownVersion()
    {
        using var dir = new TempDir();
        // Creating the database in an empty folder writes agent.db at the current schema version.
        new AgentDatabase(dir.Path);
        using (var c = new SqliteConnection("Data Source=" + dir.File("agent.db")))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT version FROM schema_version";
            Assert.Equal((long)AgentDatabase.CurrentSchema, cmd.ExecuteScalar());
            cmd.CommandText = "UPDATE schema_version SET version=99";
            cmd.ExecuteNonQuery();
        }
        // A version higher than any known one makes the constructor throw instead of opening the
        // file.
        Assert.Throws<InvalidDataException>(() => new AgentDatabase(dir.Path));

        // A version 3 database keeps its integrations when it is migrated.
        using var old = new TempDir();
        // The private Migrations array is read through reflection, so the test can build a
        // database exactly as the first three steps leave it.
        var migrations = (string[])typeof(AgentDatabase).GetField("Migrations", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        using (var c = new SqliteConnection("Data Source=" + old.File("agent.db")))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            // Runs those three steps, records version 3 and adds one integration row with revision
            // r1.
            cmd.CommandText = string.Join(";", migrations.Take(3)) + ";CREATE TABLE schema_version(version INTEGER NOT NULL); INSERT INTO schema_version VALUES(3);" +
                "INSERT INTO integrations VALUES('" + Guid.Empty + "','fake','r1','configured_unverified','now')";
            cmd.ExecuteNonQuery();
        }
        // Opening the folder again runs the remaining migrations on the old file.
        new AgentDatabase(old.Path);
        using (var c = new SqliteConnection("Data Source=" + old.File("agent.db")))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            // Must read 5:r1:0: the version is now 5, the integration keeps its revision, and a
            // later step has created an empty drive_uploads table.
            cmd.CommandText = "SELECT (SELECT version FROM schema_version) || ':' || (SELECT revision FROM integrations) || ':' || (SELECT COUNT(*) FROM drive_uploads)";
            Assert.Equal("5:r1:0", cmd.ExecuteScalar());
        }
    }
}
