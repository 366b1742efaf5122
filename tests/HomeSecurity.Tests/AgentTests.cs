/*
 * End-to-end tests of the agent. One runs the pipe server in process against a temp folder; the
 * others start the agent program through Run in its normal, bridge-test, synthetic-test and
 * crash-harness modes and talk to it over its pipe or through files. Tests that start a
 * long-running server end it by cancellation or an interrupt and check for a clean exit, so a hang
 * or crash on shutdown fails them.
 */
using System.Text.Json;
using HomeSecurity.Agent;
using HomeSecurity.Agent.Client;
using HomeSecurity.Agent.Contracts;
using Xunit;

namespace HomeSecurity.Tests;

public class AgentTests
{
    private static readonly JsonElement NoArgs = AgentProtocol.Element(new { });

    [Fact]
    public async Task ServiceAnswersClientOverItsPipe()
    {
        using var dir = new TempDir();
        // The pipe name is derived from the folder, so each test folder gets its own server.
        var pipe = AgentProtocol.TestPipeName(dir.Path);
        using var stop = new CancellationTokenSource();
        // The server runs until stop is cancelled and is awaited at the end, so an exception
        // inside it fails the test.
        var server = new PipeServer(new AgentDispatcher(new AgentDatabase(dir.Path)), pipe).RunAsync(stop.Token);
        var client = new AgentCommandClient(pipe);

        var ping = await client.ExecuteAsync("agent.ping", NoArgs);
        Assert.Equal("succeeded", ping.Status);
        Assert.Equal("not_implemented", ping.Result!.Value.GetProperty("media").GetString());
        var snapshot = await client.ExecuteAsync("system.snapshot", NoArgs);
        Assert.Equal("ready", snapshot.Result!.Value.GetProperty("state").GetProperty("agent").GetProperty("value").GetProperty("status").GetString());
        // command.status finds the ping by its id and reports that it succeeded.
        var status = await client.ExecuteAsync("command.status", AgentProtocol.Element(new { id = ping.Id.ToString() }));
        Assert.Equal("succeeded", status.Result!.Value.GetProperty("status").GetString());
        Assert.Equal(ping.Id, status.Result!.Value.GetProperty("id").GetGuid());

        // Resending ping's id returns the recorded result text unchanged, while reusing the id for
        // another command gives ID_CONFLICT.
        var replay = await client.ExecuteAsync("agent.ping", NoArgs, ping.Id);
        Assert.Equal(ping.Result!.Value.GetRawText(), replay.Result!.Value.GetRawText());
        Assert.Equal("ID_CONFLICT", (await client.ExecuteAsync("system.snapshot", NoArgs, ping.Id)).Code);

        stop.Cancel();
        await server;
    }

    [Fact]
    public async Task ServiceStartsWithoutArgumentsAndEndsOnCtrlC()
    {
        using var home = new TempDir();
        // XDG_DATA_HOME points the agent's data into a temp folder, where it must create
        // HomeSecurityAgent/agent.db.
        using var agent = new Run("HomeSecurityAgent.exe", new Dictionary<string, string> { ["XDG_DATA_HOME"] = home.Path });
        Assert.Equal("HomeSecurityAgent: ready; media engine not implemented.", agent.ReadLine());
        Assert.True(File.Exists(Path.Combine(home.Path, "HomeSecurityAgent", "agent.db")));
        // A client built without a pipe name reaches the agent's default pipe.
        Assert.Equal("succeeded", (await new AgentCommandClient().ExecuteAsync("agent.ping", NoArgs)).Status);
        agent.Interrupt();
        Assert.Equal(0, agent.Exit());
    }

    [Fact]
    public async Task BridgeTestAgentServesItsFolderAloneAndRefusesASecond()
    {
        using var dir = new TempDir();
        // A relative folder is refused at start with a nonzero exit.
        using (var mistake = Run.Agent("--bridge-test", "relative-folder")) Assert.NotEqual(0, mistake.Exit());
        using var agent = Run.Agent("--bridge-test", dir.Path);
        Assert.StartsWith("HomeSecurityAgent: ready", agent.ReadLine());
        var reply = await new AgentCommandClient(AgentProtocol.TestPipeName(dir.Path)).ExecuteAsync("system.snapshot", NoArgs);
        Assert.Equal("succeeded", reply.Status);
        // A second agent on a folder the first still serves must exit nonzero, reporting an
        // IOException.
        using (var second = Run.Agent("--bridge-test", dir.Path))
        {
            Assert.NotEqual(0, second.Exit());
            Assert.Contains(second.Output, line => line.Contains("IOException"));
        }
        agent.Interrupt();
        Assert.Equal(0, agent.Exit());
    }

    [Fact]
    public async Task SyntheticWorkerFinishesQueuedFileAndFailsMissingOne()
    {
        using var dir = new TempDir();
        using var agent = Run.Agent("--synthetic-test", dir.Path);
        Assert.StartsWith("HomeSecurityAgent: ready", agent.ReadLine());
        var inbox = Path.Combine(dir.Path, "synthetic", "inbox");
        // The agent creates the inbox itself, so the clip is written only once the folder exists.
        await Wait.For(() => Directory.Exists(inbox));
        File.WriteAllText(Path.Combine(inbox, "clip.txt"), "frame data");
        // Jobs are enqueued through a second AgentDatabase on the same folder while the agent
        // runs; the missing file gets a limit of two attempts.
        var jobs = new SyntheticJobs(new AgentDatabase(dir.Path, false));
        Guid done = Guid.NewGuid(), missing = Guid.NewGuid();
        jobs.Enqueue(done, "clip.txt");
        jobs.Enqueue(missing, "absent.txt", 2);

        await Wait.For(() => jobs.Status(done) == "succeeded");
        // The receipt is a JSON file named by the job id without hyphens and records the input
        // name and its size, 10 bytes for "frame data".
        var receipt = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir.Path, "synthetic", "output", done.ToString("N") + ".json"))).RootElement;
        Assert.Equal("clip.txt", receipt.GetProperty("inputName").GetString());
        Assert.Equal(10, receipt.GetProperty("bytes").GetInt32());
        // The missing file first waits for a retry, then fails on its second attempt.
        await Wait.For(() => jobs.Status(missing) == "retry_wait");
        await Wait.For(() => jobs.Status(missing) == "failed");
        agent.Interrupt();
        Assert.Equal(0, agent.Exit());
    }

    [Fact]
    public void CrashHarnessStopsAtItsStageAndRecoverFinishesTheJob()
    {
        using var dir = new TempDir("HomeSecurityCrash-");
        var job = Guid.NewGuid().ToString();
        // Without test-only.marker in the folder, the harness refuses to run and exits nonzero.
        using (var unmarked = Run.Agent("--crash-harness", dir.Path, "queued", job)) Assert.NotEqual(0, unmarked.Exit());
        File.WriteAllText(dir.File("test-only.marker"), "");
        using (var killed = Run.Agent("--crash-harness", dir.Path, "queued", job))
            Assert.Equal("CHECKPOINT:queued", killed.ReadLine());
        using var recover = Run.Agent("--crash-harness", dir.Path, "recover", job);
        Assert.Equal("STATUS:succeeded", recover.ReadLine());
        Assert.Equal(0, recover.Exit());
    }
}
