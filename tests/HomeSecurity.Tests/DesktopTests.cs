/*
 * Starts the built desktop program through Desktop.Start and plays the web page against it with
 * PageSide, so each test drives the real message bridge the way the panel would. The main test
 * walks one session through several stages in order: page load, update check, agent ping, storage
 * policy, segment upload into the spool, and diagnostics. It then closes the desktop and checks
 * that the agent ends with it. The other tests pass a self-test switch and a report path. They
 * wait for exit code 0 and read the JSON report the program wrote. The assembly attribute makes
 * tests run one at a time, so AgentAnswers never sees an agent started by another test.
 */
using System.Text.Json;
using HomeSecurity.Agent;
using Microsoft.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HomeSecurity.Tests;

/// <summary>The desktop as a user starts it, under Xvfb, with the page side played by the test.</summary>
public class DesktopTests
{
    /// <summary>
    /// Reads a whole report file and returns its root element; a missing or malformed report throws
    /// here rather than failing a later assertion.
    /// </summary>
    private static JsonElement Report(string file) => JsonDocument.Parse(File.ReadAllText(file)).RootElement;
    /// <summary>
    /// Pings whatever agent is listening, waiting at most one second and blocking on the task; true
    /// only for a "succeeded" status, so any other status counts as no agent.
    /// </summary>
    private static bool AgentAnswers() => new HomeSecurity.Agent.Client.AgentCommandClient().ExecuteAsync("agent.ping", HomeSecurity.Agent.Contracts.AgentProtocol.Element(new { }), timeout: TimeSpan.FromSeconds(1)).Result.Status == "succeeded";

    [Fact]
    public void MainWindowStartsAgentServesPanelAndCarriesPanelMessages()
    {
        // Each test gets its own home folder, so the agent database, spool and diagnostics start
        // empty.
        using var home = new TempDir();
        using var page = new PageSide();
        var integration = Guid.NewGuid();
        var agentRoot = Path.Combine(home.Path, "HomeSecurityAgent");
        // Stores a credential for a new integration id in the agent's database before the desktop
        // starts, so the later cloud storage policy can name an integration the agent knows.
        new IntegrationCredentials(new AgentDatabase(agentRoot), Path.Combine(agentRoot, "integration-secrets")).ConfigureFake(integration, new byte[32]);
        // Starts the desktop against this home folder with the page side attached; disposing it at
        // the end of the test closes the program.
        using var desktop = Desktop.Start(home.Path, page);

        // The first page document the desktop serves carries an HTTP status, and 200 shows the
        // panel was found and served.
        Assert.Equal(200, page.Document().GetProperty("status").GetInt32());
        page.Send(new { type = "desktop.update.visibility", visible = true });
        // Once the panel has been visible, a check may run and no state asks for a restart.
        page.Send(new { type = "desktop.update.check" });
        // Waits for an update-state object whose restartRequired is literally false; a missing
        // property or any other value keeps waiting.
        page.Next(e => e.ValueKind == JsonValueKind.Object && e.TryGetProperty("restartRequired", out var restart) && restart.ValueKind == JsonValueKind.False);

        JsonElement ping = default;
        // The agent may still be starting, so the ping is retried up to 20 times with half a
        // second between failures, about ten seconds in all; ping stays default until one
        // succeeds.
        for (var attempt = 0; attempt < 20 && ping.ValueKind != JsonValueKind.Object; attempt++)
        {
            var id = Guid.NewGuid().ToString();
            page.Send(new { type = "agent.command", id, name = "agent.ping", args = new { } });
            // Replies are matched by the fresh id, so a late answer to an earlier attempt is
            // skipped.
            var reply = page.Next(e => e.TryGetProperty("type", out var t) && t.GetString() == "agent.result" && e.GetProperty("id").GetString() == id).GetProperty("reply");
            if (reply.GetProperty("status").GetString() == "succeeded") ping = reply;
            else Thread.Sleep(500);
        }
        // If no attempt succeeded, ping is still default and GetProperty throws, failing the test
        // here.
        Assert.Equal("not_implemented", ping.GetProperty("result").GetProperty("media").GetString());

        // Setting the policy returns a revision number, which storage.begin must echo back.
        page.Send(new { type = "storage.policy", id = "p", mode = "cloud", integrationId = integration, folderId = "folder123456" });
        var revision = page.Next("storage.result").GetProperty("result").GetProperty("revision").GetInt64();
        var bytes = new byte[] { 1, 2, 3, 4, 5 };
        // The segment name follows the recording pattern the desktop accepts; compare the rejected
        // name further down.
        page.Send(new { type = "storage.begin", id = "b", name = "kamera-2026-12-13_10-00-00.mp4", size = bytes.Length, revision });
        var transfer = page.Next("storage.result").GetProperty("result").GetProperty("transfer").GetString();
        // A single append at offset 0 carries all five bytes, so received reports 5.
        page.Send(new { type = "storage.append", id = "a", transfer, offset = 0, data = Convert.ToBase64String(bytes) });
        Assert.Equal(5, page.Next("storage.result").GetProperty("result").GetProperty("received").GetInt64());
        page.Send(new { type = "storage.complete", id = "c", transfer });
        var job = page.Next("storage.result").GetProperty("result").GetProperty("job").GetString();
        // After complete, exactly one .pending file in the agent's recording spool holds the
        // uploaded bytes; Single throws on zero or several.
        Assert.Equal(bytes, File.ReadAllBytes(Directory.GetFiles(Path.Combine(agentRoot, "recording-spool"), "*.pending").Single()));
        // Reads the agent's SQLite database directly to show that the completed transfer was
        // queued as a Drive upload under the returned job id.
        using (var db = new SqliteConnection("Data Source=" + Path.Combine(agentRoot, "agent.db")))
        {
            db.Open();
            using var query = db.CreateCommand();
            query.CommandText = "SELECT name FROM drive_uploads WHERE id=$id";
            query.Parameters.AddWithValue("$id", job);
            Assert.Equal("kamera-2026-12-13_10-00-00.mp4", query.ExecuteScalar());
        }

        // A name outside the recording pattern is refused at begin with INVALID_SEGMENT, before
        // any bytes are sent.
        page.Send(new { type = "storage.begin", id = "x", name = "not-a-recording.exe", size = 5, revision });
        Assert.Equal("INVALID_SEGMENT", page.Next("storage.result").GetProperty("error").GetString());
        // The desktop appends each diagnostic event as one JSON line to this file.
        var diagnostics = Path.Combine(home.Path, "HomeSecurityDesktop", "Diagnostics", "events.ndjson");
        page.Send(new { type = "camera-state", role = "webrtc", live = true, fps = 25 });
        // A camera-state message reaches the diagnostics log; the wait polls until its fps field
        // shows up.
        Wait.For(() => File.ReadAllText(diagnostics).Contains("\"fps\":25")).Wait();
        // Disposing the desktop here rather than at scope end lets the test check afterwards that
        // the agent has stopped.
        desktop.Dispose();
        // With its terminal gone the desktop ends, and the agent in its process group a moment later.
        Assert.True(SpinWait.SpinUntil(() => !AgentAnswers(), TimeSpan.FromSeconds(10)), "The agent the desktop started outlived it.");
    }

    [Fact]
    public void AgentHealthTestStartsTheInstalledAgentAndEndsIt()
    {
        using var home = new TempDir();
        var report = Path.Combine(home.Path, "health.json");
        // The health self-test must exit with 0 within 60 seconds; the using block disposes the
        // process either way before the report is read.
        using (var desktop = Desktop.Start(home.Path, null, "--agent-health-test", report)) Assert.Equal(0, desktop.Exit(60));
        var result = Report(report);
        Assert.True(result.GetProperty("ok").GetBoolean());
        Assert.Equal("not_implemented", result.GetProperty("engine").GetString());
        // Checked right after exit with no wait, unlike the main test, so the agent must already
        // be gone when the program ends.
        Assert.False(AgentAnswers(), "The agent the desktop started outlived it.");
    }

    [Fact]
    public void BundleTestReportsTheInstalledPanelServed()
    {
        using var home = new TempDir();
        var report = Path.Combine(home.Path, "bundle.json");
        // The bundle self-test writes its report and exits with 0 when the installed panel was
        // served.
        using (var desktop = Desktop.Start(home.Path, null, "--bundle-test", report)) Assert.Equal(0, desktop.Exit(60));
        Assert.True(Report(report).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void AgentBridgeTestCarriesProbeCommandsToAnIsolatedAgent()
    {
        using var home = new TempDir();
        using var page = new PageSide();
        var report = Path.Combine(home.Path, "bridge.json");
        // In bridge-test mode the desktop serves a probe page and carries its commands to an agent
        // of its own.
        using var desktop = Desktop.Start(home.Path, page, "--agent-bridge-test", report);
        Assert.Equal(200, page.Document().GetProperty("status").GetInt32());
        // An id that is not a GUID and unexpected args are refused as INVALID_COMMAND instead of
        // being forwarded.
        page.Send(new { type = "agent.command", id = "not-a-guid", name = "agent.ping", args = new { extra = 1 } });
        Assert.Equal("INVALID_COMMAND", page.Next("agent.result").GetProperty("reply").GetProperty("code").GetString());
        var statuses = new List<string>();
        Guid pingId = Guid.NewGuid();
        // Sends one ping and one snapshot command and records each reply status in that order, so
        // statuses[0] is the ping and statuses[1] the snapshot.
        foreach (var name in new[] { "agent.ping", "system.snapshot" })
        {
            page.Send(new { type = "agent.command", id = name == "agent.ping" ? pingId.ToString() : Guid.NewGuid().ToString(), name, args = new { } });
            statuses.Add(page.Next("agent.result").GetProperty("reply").GetProperty("status").GetString()!);
        }
        // Plays the probe's final report, including the ping id; the desktop then writes its own
        // report file and exits.
        page.Send(new { type = "agent-bridge-test.report", report = new { ping = statuses[0], snapshot = statuses[1], pingId } });
        // "executed" in the desktop's report must be "succeeded" for the ping this test sent.
        Assert.Equal(0, desktop.Exit(30));
        var result = Report(report);
        Assert.True(result.GetProperty("ok").GetBoolean());
        Assert.Equal("succeeded", result.GetProperty("executed").GetString());
    }

    [Fact]
    public void RecordingStorageTestSavesTheProbeSegmentIntoTheSpool()
    {
        using var home = new TempDir();
        using var page = new PageSide();
        var report = Path.Combine(home.Path, "storage.json");
        using var desktop = Desktop.Start(home.Path, page, "--recording-storage-test", report);
        Assert.Equal(200, page.Document().GetProperty("status").GetInt32());
        // Sends a storage command under a fresh id with the given fields plus type and id. It
        // waits for the storage.result that carries the same id.
        JsonElement Ask(string type, object fields)
        {
            var id = Guid.NewGuid().ToString();
            // Turns the anonymous field object into a dictionary so that type and id can be added
            // next to its properties.
            var message = JsonSerializer.SerializeToElement(fields).EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value);
            message["type"] = type;
            message["id"] = id;
            page.Send(message);
            return page.Next(e => e.GetProperty("type").GetString() == "storage.result" && e.GetProperty("id").GetString() == id);
        }
        var state = Ask("storage.state", new { }).GetProperty("result");
        // 1048613 bytes is one full 1048576-byte chunk plus 37, so the upload needs two appends.
        // Only the first and last bytes are set.
        var data = new byte[1048613];
        data[0] = 17;
        data[data.Length - 1] = 213;
        var transfer = Ask("storage.begin", new { name = "kamera-2026-10-29_20-01-00.mp4", size = data.Length, revision = state.GetProperty("revision").GetInt64() }).GetProperty("result").GetProperty("transfer").GetString();
        // An append at offset 7 when nothing has been received yet is refused with
        // CHUNK_OFFSET_INVALID, and the transfer stays usable.
        Assert.Equal("CHUNK_OFFSET_INVALID", Ask("storage.append", new { transfer, offset = 7, data = Convert.ToBase64String(data, 0, 10) }).GetProperty("error").GetString());
        // Appends in 1048576-byte steps: offset 0 sends 1048576 bytes and offset 1048576 sends the
        // remaining 37.
        for (var offset = 0; offset < data.Length; offset += 1048576)
            Ask("storage.append", new { transfer, offset, data = Convert.ToBase64String(data, offset, Math.Min(1048576, data.Length - offset)) });
        var saved = Ask("storage.complete", new { transfer }).GetProperty("result");
        var stopped = Ask("storage.disconnect", new { }).GetProperty("result");
        // The report's ok requires that the segment was accepted and that disconnecting returned
        // the storage mode to local.
        page.Send(new { type = "storage-test.report", report = new { ok = saved.GetProperty("accepted").GetBoolean() && stopped.GetProperty("mode").GetString() == "local", bytes = saved.GetProperty("size").GetInt64(), mode = "local" } });
        Assert.Equal(0, desktop.Exit(30));
        var result = Report(report);
        Assert.True(result.GetProperty("ok").GetBoolean());
        // The size the desktop reported for the saved segment must equal every byte sent.
        Assert.Equal(1048613, result.GetProperty("bytes").GetInt32());
    }

    [Fact]
    public void CameraWorkspaceTestServesItsProbeAndEndsWithAReport()
    {
        using var home = new TempDir();
        using var page = new PageSide();
        var report = Path.Combine(home.Path, "camera.json");
        using var desktop = Desktop.Start(home.Path, page, "--camera-workspace-test", report);
        Assert.Equal(200, page.Document().GetProperty("status").GetInt32());
        // The probe's camera component belongs to the web panel, which this bundle lacks: the
        // probe's import fails and it reports an error.
        page.Send(new { phase = "error", ok = false });
        // Without a type field this message is taken as the probe's report; the desktop writes it
        // out and exits with 0.
        Assert.Equal(0, desktop.Exit(30));
        Assert.Equal("error", Report(report).GetProperty("phase").GetString());
    }
}
