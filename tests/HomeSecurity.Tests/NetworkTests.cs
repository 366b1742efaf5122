/*
 * Runs the agent and desktop programs against a local network server whose state folder comes from
 * HOMESECURITY_NETWORK_STATE. Tests read that folder's state.json and files to see what reached
 * the server. Server runs the server script's own commands to create an OAuth client file or a
 * Drive folder. Agent runs the agent's command line with its own data home, and Authorize chains
 * these into an authorized integration. The tests cover Drive authorization and folder checks,
 * queued uploads, desktop sign-in and external links, the desktop's storage worker, and a full
 * update through the confirmation dialog to the updater relaunching the new build.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using HomeSecurity.Agent;
using Xunit;

namespace HomeSecurity.Tests;

/// <summary>
/// The jobs that talk to Google and the update channel, run inside stubs/network/run (the README's
/// test command runs the whole suite there), against its stand-in server.
/// </summary>
public class NetworkTests
{
    /// <summary>
    /// Four levels above the test binaries' folder, which is where stubs/network/server.py is
    /// looked up.
    /// </summary>
    private static readonly string Repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    /// <summary>
    /// Fails with a message instead of a null path when the tests run outside stubs/network/run.
    /// </summary>
    private static string State => Environment.GetEnvironmentVariable("HOMESECURITY_NETWORK_STATE") ?? throw new InvalidOperationException("Run the tests through stubs/network/run.");

    /// <summary>server.py's own commands: "client &lt;file&gt;" or "folder &lt;name&gt;".</summary>
    internal static string Server(params string[] args)
    {
        // Builds the argument string as the script path, the command, the state folder and the
        // remaining args, each wrapped in single quotes.
        var start = new ProcessStartInfo("python3", string.Join(" ", new[] { Path.Combine(Repository, "stubs/network/server.py"), args[0], State }.Concat(args.Skip(1)).Select(a => "'" + a + "'")))
        { UseShellExecute = false, RedirectStandardOutput = true };
        using var process = System.Diagnostics.Process.Start(start)!;
        // Newlines are dropped so a single printed value, such as a folder id, comes back bare.
        var output = process.StandardOutput.ReadToEnd().Replace("\n", "");
        process.WaitForExit();
        return output;
    }

    internal static JsonElement StoredFile(string id) => JsonDocument.Parse(File.ReadAllText(Path.Combine(State, "state.json"))).RootElement.GetProperty("files").GetProperty(id);

    private static (int Code, List<string> Output) Agent(string home, string? input, params string[] args)
    {
        // XDG_DATA_HOME points the agent's data folder into the test's home, so each test's
        // database stays separate.
        using var run = new Run("HomeSecurityAgent.exe", new Dictionary<string, string> { ["XDG_DATA_HOME"] = home }, args);
        // Answers an interactive prompt: waits 1.5 seconds for the prompt, then types the text
        // ending with a carriage return.
        if (input is not null) { Thread.Sleep(1500); run.Input.Write(input + "\r"); run.Input.Flush(); }
        // The agent has 60 seconds to exit; its exit code and output lines are returned.
        var code = run.Exit(60);
        return (code, run.Output);
    }

    internal static Guid Authorize(string home, string client)
    {
        var integration = Guid.NewGuid();
        // A fresh integration id is authorized with the client file, and the test fails unless the
        // agent exits with 0.
        Assert.Equal(0, Agent(home, null, "--drive-authorize", integration.ToString(), client).Code);
        return integration;
    }

    [Fact]
    public void DriveAuthorizationPickAndFolderChecks()
    {
        using var home = new TempDir();
        var client = home.File("client.json");
        Server("client", client);
        var folder = Server("folder", "Nagrania");
        var integration = Authorize(home.Path, client);

        // Broad Drive access needs typed approval: "no" exits with 2 and BROAD_SCOPE_NOT_APPROVED,
        // while ALLOW_ALL_FILES exits with 0.
        var refused = Agent(home.Path, "no", "--drive-authorize-full", integration.ToString(), client);
        Assert.Equal(2, refused.Code);
        Assert.Contains(refused.Output, line => line.Contains("BROAD_SCOPE_NOT_APPROVED"));
        Assert.Equal(0, Agent(home.Path, "ALLOW_ALL_FILES", "--drive-authorize-full", integration.ToString(), client).Code);

        Assert.Equal(0, Agent(home.Path, null, "--drive-pick-folder", integration.ToString(), client, folder).Code);
        // Opens the agent database from outside to read its snapshot; the state key is "drive."
        // plus the integration id without dashes.
        var snapshot = new AgentDatabase(Path.Combine(home.Path, "HomeSecurityAgent"), false).Snapshot();
        var picked = snapshot.GetProperty("state").GetProperty("drive." + integration.ToString("N")).GetProperty("value");
        Assert.Equal(("folder_verified", folder), (picked.GetProperty("status").GetString(), picked.GetProperty("folderId").GetString()));

        Assert.Equal(0, Agent(home.Path, null, "--drive-check-folder", integration.ToString(), folder).Code);
        // A folder the server does not know yields exit code 2 and GOOGLE_HTTP_404 in the output.
        var missing = Agent(home.Path, null, "--drive-check-folder", integration.ToString(), "NoSuchFolder0001");
        Assert.Equal(2, missing.Code);
        Assert.Contains(missing.Output, line => line.Contains("GOOGLE_HTTP_404"));
    }

    [Fact]
    public void DriveQueueUploadsAndBlocksAChangedFile()
    {
        using var home = new TempDir();
        var client = home.File("client.json");
        Server("client", client);
        var folder = Server("folder", "Nagrania");
        var integration = Authorize(home.Path, client);
        var clip = home.File("kamera.mp4");
        // 9 MiB plus 17 bytes of seeded random data, so the upload spans more than one chunk and
        // ends on a partial one.
        var bytes = new byte[9 * 1024 * 1024 + 17];
        new Random(7).NextBytes(bytes);
        File.WriteAllBytes(clip, bytes);

        // The enqueue output has one line starting with "Job: ", and the job id follows those five
        // characters.
        string Enqueue() => Agent(home.Path, null, "--drive-enqueue", integration.ToString(), clip, folder).Output.Single(line => line.StartsWith("Job: ")).Substring(5).Trim();
        // The last output line starting with "{" is the job's status as JSON.
        JsonElement Status(string job) => JsonDocument.Parse(Agent(home.Path, null, "--drive-status", job).Output.Last(line => line.StartsWith("{"))).RootElement;
        var job = Enqueue();
        Assert.Equal(0, Agent(home.Path, null, "--drive-worker-once").Code);
        var done = Status(job);
        Assert.Equal("succeeded", done.GetProperty("status").GetString());
        var stored = StoredFile(done.GetProperty("remoteId").GetString()!);
        using (var md5 = MD5.Create())
            Assert.Equal(BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(), stored.GetProperty("md5Checksum").GetString());
        Assert.Equal(folder, stored.GetProperty("parents")[0].GetString());

        var changed = Enqueue();
        // The clip is changed after enqueue and before the worker runs, so the worker blocks the
        // job with LOCAL_FILE_CHANGED instead of uploading.
        File.AppendAllText(clip, "edited");
        Agent(home.Path, null, "--drive-worker-once");
        Assert.Equal(("blocked", "LOCAL_FILE_CHANGED"), (Status(changed).GetProperty("status").GetString(), Status(changed).GetProperty("code").GetString()));
        // Resuming a blocked job puts it back to queued.
        Assert.Equal(0, Agent(home.Path, null, "--drive-resume", changed).Code);
        Assert.Equal("queued", Status(changed).GetProperty("status").GetString());
    }

    [Fact]
    public void AccountSignInReturnsTheCodeRejectsForeignUrlsAndCancels()
    {
        using var home = new TempDir();
        using var page = new PageSide();
        using var desktop = Desktop.Start(home.Path, page);
        page.Document();
        // An authorize URL on the project host with a return address equal to the desktop's
        // ReturnUrl and a 43-character code challenge, which the desktop accepts.
        var url = "https://your-project-ref.supabase.co/auth/v1/authorize?provider=google&redirect_to=" + Uri.EscapeDataString(HomeSecurityDesktop.DesktopAccountOAuth.ReturnUrl) + "&code_challenge=" + new string('c', 43) + "&code_challenge_method=s256";
        // Sends a sign-in request, and optionally a cancel under the same id, then checks that the
        // result carries that id.
        JsonElement SignIn(string address, bool cancel = false)
        {
            var id = Guid.NewGuid().ToString();
            page.Send(new { type = "desktop.auth.google", id, url = address });
            if (cancel) page.Send(new { type = "desktop.auth.cancel", id });
            var result = page.Next("desktop.auth.google.result");
            Assert.Equal(id, result.GetProperty("id").GetString());
            return result;
        }
        Assert.True(HomeSecurityDesktop.DesktopAccountOAuth.SafeCode(SignIn(url).GetProperty("code").GetString()));
        // A URL on another host is refused with AUTH_URL_REJECTED.
        Assert.Equal("AUTH_URL_REJECTED", SignIn("https://evil.example/auth/v1/authorize?provider=google").GetProperty("error").GetString());
        Assert.Equal("AUTH_CANCELLED", SignIn(url, cancel: true).GetProperty("error").GetString());

        // External links: a Drive folder goes to the system browser, any other page does not. Both are
        // new to this run, as the browser's history is shared by every run.
        var folder = Guid.NewGuid().ToString("N");
        var other = Guid.NewGuid().ToString("N");
        // "open" messages are plain strings, not JSON; the privacy page is sent first and must not
        // reach the browser history.
        page.Send("open https://homesecurity.example/kamera/polityka-prywatnosci.html?x=" + other);
        page.Send("open https://drive.google.com/drive/folders/" + folder);
        var history = Path.Combine(State, "browser-history.txt");
        // Waits until the Drive folder link shows up in the shared browser history, then checks
        // the other link never did.
        Wait.For(() => File.Exists(history) && File.ReadAllText(history).Contains("drive/folders/" + folder)).Wait();
        Assert.DoesNotContain(other, File.ReadAllText(history));
    }

    [Fact]
    public async Task DesktopStorageWorkerUploadsASegmentAndRemovesItsSpoolFile()
    {
        using var home = new TempDir();
        using var page = new PageSide();
        var client = home.File("client.json");
        Server("client", client);
        var folder = Server("folder", "Nagrania");
        var integration = Authorize(home.Path, client);
        using var desktop = Desktop.Start(home.Path, page);
        page.Document();
        page.Send(new { type = "desktop.update.visibility", visible = true });
        // Mode "both" keeps segments locally and uploads them to the given folder.
        page.Send(new { type = "storage.policy", id = "p", mode = "both", integrationId = integration, folderId = folder });
        var revision = page.Next("storage.result").GetProperty("result").GetProperty("revision").GetInt64();
        var bytes = new byte[300_000];
        new Random(3).NextBytes(bytes);
        page.Send(new { type = "storage.begin", id = "b", name = "kamera-2026-12-13_11-00-00.mp4", size = bytes.Length, revision });
        var transfer = page.Next("storage.result").GetProperty("result").GetProperty("transfer").GetString();
        page.Send(new { type = "storage.append", id = "a", transfer, offset = 0, data = Convert.ToBase64String(bytes) });
        page.Next("storage.result");
        page.Send(new { type = "storage.complete", id = "c", transfer });
        Assert.True(page.Next("storage.result").GetProperty("result").GetProperty("accepted").GetBoolean());

        var spool = Path.Combine(home.Path, "HomeSecurityAgent", "recording-spool");
        // The desktop's worker deletes the spool file after the upload, so an empty spool within
        // 60 seconds marks completion.
        await Wait.For(() => Directory.GetFiles(spool).Length == 0, 60);
        // Finds the file by name and parent folder in the server state; Single fails on zero or
        // several matches.
        var uploaded = JsonDocument.Parse(File.ReadAllText(Path.Combine(State, "state.json"))).RootElement.GetProperty("files").EnumerateObject()
            .Single(file => file.Value.GetProperty("name").GetString() == "kamera-2026-12-13_11-00-00.mp4" && file.Value.GetProperty("parents")[0].GetString() == folder).Value;
        Assert.Equal(bytes.Length.ToString(), uploaded.GetProperty("size").GetString());
    }

    /// <summary>Answers the update confirmation dialog with Yes, as the user does (xdotool, on the Xvfb display).</summary>
    private static void ConfirmUpdateDialog()
    {
        // Polls for the dialog by its title prefix, up to 40 times at 250 ms, so about ten
        // seconds; the first line of output is the window id.
        string window = "";
        for (var attempt = 0; attempt < 40 && window.Length == 0; attempt++, Thread.Sleep(250))
        {
            using var search = System.Diagnostics.Process.Start(new ProcessStartInfo("xdotool", "search --name Potwierd") { UseShellExecute = false, RedirectStandardOutput = true })!;
            window = search.StandardOutput.ReadToEnd().Split('\n')[0];
            search.WaitForExit();
        }
        Assert.NotEqual("", window);
        // Shift+Tab moves the focus and space presses the focused button.
        foreach (var key in new[] { "shift+Tab", "space" })
            System.Diagnostics.Process.Start("xdotool", "key --window " + window + " " + key)!.WaitForExit();
    }

    [Fact]
    public async Task UpdateIsOfferedVerifiedStagedAndInstalledByTheUpdater()
    {
        using var home = new TempDir();
        using var install = new TempDir();
        using var package = new TempDir();
        using var page = new PageSide();
        // Copies every built file twice: into the install folder as is, and into the package
        // folder with the agent version folder renamed to 1.4.171.
        var built = Path.GetDirectoryName(Desktop.Program)!;
        foreach (var file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
            foreach (var (root, relative) in new[] { (install.Path, file.Substring(built.Length + 1)), (package.Path, file.Substring(built.Length + 1).Replace("Agent/1.4.170/", "Agent/1.4.171/")) })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, relative))!);
                File.Copy(file, Path.Combine(root, relative));
            }
        // The package's panel page carries the new version in its title, so the install can be
        // checked after the update.
        File.WriteAllText(Path.Combine(package.Path, "Panel", "index.html"), "<!doctype html><title>1.4.171</title>");
        var channel = Path.Combine(State, "channel");
        Directory.CreateDirectory(Path.Combine(channel, "updates"));
        var zip = Path.Combine(channel, "updates", "HomeSecurityDesktop-1.4.171.zip");
        File.Delete(zip);
        System.IO.Compression.ZipFile.CreateFromDirectory(package.Path, zip);
        string hash;
        // SHA-256 of the zip as uppercase hex without dashes.
        using (var sha = System.Security.Cryptography.SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(zip))).Replace("-", "");
        // Writes the channel manifest offering 1.4.171 with the given checksum.
        void Publish(string sha256) => File.WriteAllText(Path.Combine(channel, "desktop-update.json"), JsonSerializer.Serialize(new { version = "1.4.171", packageUrl = "https://qualalin.github.io/kamera/updates/HomeSecurityDesktop-1.4.171.zip", sha256 }));
        bool Status(JsonElement e, string status) => e.TryGetProperty("type", out var t) && t.GetString() == "desktop.update.state" && e.GetProperty("status").GetString() == status;
        // The first offer carries an all-zero checksum, so the download fails verification and the
        // desktop reports an error.
        Publish(new string('0', 64));
        try
        {
            // Runs the copied install, not the build folder, so the updater can replace its files;
            // the page side is reached through the port variable.
            using var desktop = new Run(Path.Combine(install.Path, "HomeSecurityDesktop.exe"), new Dictionary<string, string> { ["XDG_DATA_HOME"] = home.Path, ["HOMESECURITY_WEBVIEW2_PAGE_PORT"] = page.Port }, false);
            page.Next(e => Status(e, "available"));
            page.Send(new { type = "desktop.update.visibility", visible = true });
            page.Send(new { type = "desktop.update.request" });
            ConfirmUpdateDialog();
            // The error message names the checksum.
            Assert.Contains("sumę kontrolną", page.Next(e => Status(e, "error")).GetProperty("message").GetString());

            // With the real hash published, a new check offers the update again.
            Publish(hash);
            page.Send(new { type = "desktop.update.check" });
            page.Next(e => Status(e, "available"));
            page.Send(new { type = "desktop.update.request" });
            ConfirmUpdateDialog();
            // Before installing, the desktop asks the page to prepare, and waits for a prepared
            // reply with the same id.
            var prepare = page.Next("desktop.update.prepare");
            page.Send(new { type = "desktop.update.prepared", id = prepare.GetProperty("id").GetString(), ok = true });
            var events = Path.Combine(home.Path, "HomeSecurityDesktop", "Diagnostics", "events.ndjson");
            // The install is done when update-installed appears in the events log, and the panel
            // page and new agent folder have replaced the old ones.
            await Wait.For(() => File.ReadAllText(events).Contains("update-installed"), 60);
            Assert.Equal("<!doctype html><title>1.4.171</title>", File.ReadAllText(Path.Combine(install.Path, "Panel", "index.html")));
            Assert.True(File.Exists(Path.Combine(install.Path, "Agent", "1.4.171", "HomeSecurityAgent.exe")));
            // Two desktop-start events mean the program started once before the update and once
            // after the updater relaunched it.
            await Wait.For(() => File.ReadAllLines(events).Count(line => line.Contains("desktop-start")) == 2, 30);
        }
        finally
        {
            // The relaunched program is the updater's child: end it and the agent it started.
            System.Diagnostics.Process.Start("pkill", "-f " + install.Path)!.WaitForExit();
            // The manifest and package are removed so later runs see no pending update.
            File.Delete(Path.Combine(channel, "desktop-update.json"));
            File.Delete(zip);
        }
    }
}
