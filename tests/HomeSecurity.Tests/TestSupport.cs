/*
 * Test helpers that start the agent or desktop program as a user would, read its output, and act
 * as the page end of a line-based JSON channel over loopback TCP. Run launches mono under script
 * or sh and queues cleaned standard-output lines for ReadLine. PageSide must be created before
 * Desktop.Start, because its listening port goes into the program's environment. The first
 * PageSide.Next call accepts the desktop's connection, so Send works only after one Next. Wait.For
 * polls any condition until a deadline.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace HomeSecurity.Tests;

/// <summary>A fresh folder under /tmp, removed afterwards.</summary>
internal sealed class TempDir : IDisposable
{
    public TempDir(string prefix = "hs-") { Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(Path); }
    public string Path { get; }
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

/// <summary>
/// A program of this build started the way a user starts it, mono Program.exe args, in a terminal
/// (script(1) gives it one, so that Ctrl+C reaches it as a keypress; script's shell, dash where SHELL is
/// unset, is replaced by the program so that only the program receives it); its output is read by line.
/// </summary>
internal sealed class Run : IDisposable
{
    private readonly Process process;
    private readonly System.Collections.Concurrent.BlockingCollection<string> lines = new();

    public Run(string program, IDictionary<string, string>? environment, params string[] args) : this(program, environment, true, args)
    {
    }

    /// <summary>Without a terminal, what the program starts outlives it, as on Windows.</summary>
    public Run(string program, IDictionary<string, string>? environment, bool terminal, params string[] args)
    {
        // Each part is wrapped in single quotes, e.g. args "a" and "b c" give exec 'mono'
        // '/out/Program.exe' 'a' 'b c'. exec makes the program take the shell's place.
        var line = "exec " + string.Join(" ", new[] { "mono", System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) }.Concat(args).Select(arg => "'" + arg + "'"));
        // The script flags are -q (quiet), -f (flush output), -e (return the child's exit code)
        // and -c (command). The typescript goes to /dev/null, so no log file is kept.
        var start = terminal ? new ProcessStartInfo("script", "-qfec \"" + line + "\" /dev/null") : new ProcessStartInfo("sh", "-c \"" + line + "\"");
        start.UseShellExecute = false;
        start.RedirectStandardOutput = start.RedirectStandardError = start.RedirectStandardInput = true;
        // TERM is set before the caller's environment is applied, so a caller can override it.
        start.EnvironmentVariables["TERM"] = "xterm";
        foreach (var pair in environment ?? new Dictionary<string, string>()) start.EnvironmentVariables[pair.Key] = pair.Value;
        process = Process.Start(start)!;
        // Strips the terminal's escape sequences and carriage returns. Only standard-output lines
        // reach the ReadLine queue, while Output gets both streams.
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) { var clean = Regex.Replace(e.Data, @"\x1b(\[[0-9;?]*[A-Za-z]|[=>])|\r", ""); lines.Add(clean); Output.Add(clean); } };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) Output.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public static Run Agent(params string[] args) => new("HomeSecurityAgent.exe", null, args);
    public List<string> Output { get; } = [];
    public StreamWriter Input => process.StandardInput;

    /// <summary>
    /// Returns null on timeout. Each line is taken once, so later calls see only newer lines.
    /// </summary>
    public string? ReadLine(int seconds = 20) => lines.TryTake(out var line, TimeSpan.FromSeconds(seconds)) ? line : null;

    /// <summary>Ctrl+C, as a user ends the console program.</summary>
    public void Interrupt() { Input.Write('\x03'); Input.Flush(); }

    public int Exit(int seconds = 20)
    {
        // The timed wait can return before the asynchronous output handlers finish, so the untimed
        // WaitForExit that follows drains the redirected output before the exit code is read.
        if (!process.WaitForExit(seconds * 1000)) throw new TimeoutException("Program did not end.");
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose()
    {
        // InvalidOperationException is swallowed for a process whose state can no longer be read.
        try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } } catch (InvalidOperationException) { }
        process.Dispose();
    }
}

internal static class Wait
{
    /// <summary>
    /// The condition is tested before the deadline, so one that is already true returns even when
    /// seconds is 0. Otherwise it is polled every 100 ms.
    /// </summary>
    public static async Task For(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not reached.");
            await Task.Delay(100);
        }
    }
}

/// <summary>
/// The page side of the WebView2 stand-in: the desktop connects here (HOMESECURITY_WEBVIEW2_PAGE_PORT)
/// and what is sent arrives as the current page's messages.
/// </summary>
internal sealed class PageSide : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free loopback port, which Port reads back after Start.
    /// </summary>
    private readonly System.Net.Sockets.TcpListener listener = new(System.Net.IPAddress.Loopback, 0);
    private System.Net.Sockets.TcpClient? connection;
    private StreamReader? reader;
    private StreamWriter? writer;

    public PageSide() => listener.Start();
    public string Port => ((System.Net.IPEndPoint)listener.LocalEndpoint).Port.ToString();

    /// <summary>Reads the desktop's lines until one matches; the lines before it are passed over.</summary>
    public System.Text.Json.JsonElement Next(Func<System.Text.Json.JsonElement, bool> match, int seconds = 30)
    {
        // Accepts lazily: the first Next waits up to seconds for the desktop to connect.
        if (connection is null)
        {
            var accept = listener.AcceptTcpClientAsync();
            if (!accept.Wait(TimeSpan.FromSeconds(seconds))) throw new TimeoutException("The desktop did not connect.");
            connection = accept.Result;
            reader = new StreamReader(connection.GetStream());
            writer = new StreamWriter(connection.GetStream()) { AutoFlush = true, NewLine = "\n" };
        }
        // One deadline covers the whole search, and each read waits only for the time left. At end
        // of stream the loop stops and the timeout lists every line seen.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        var seen = new List<string>();
        while (DateTime.UtcNow < deadline)
        {
            var line = reader!.ReadLineAsync();
            if (!line.Wait(deadline - DateTime.UtcNow) || line.Result is null) break;
            seen.Add(line.Result);
            // Each line must be JSON, because a non-JSON line makes Parse throw.
            var element = System.Text.Json.JsonDocument.Parse(line.Result).RootElement;
            if (match(element)) return element;
        }
        throw new TimeoutException("No such line from the desktop; it sent: " + string.Join("\n", seen));
    }

    /// <summary>
    /// Matches an object whose "type" property is a string equal to type.
    /// </summary>
    public System.Text.Json.JsonElement Next(string type, int seconds = 30) =>
        Next(e => e.ValueKind == System.Text.Json.JsonValueKind.Object && e.TryGetProperty("type", out var t) && t.GetString() == type, seconds);

    public System.Text.Json.JsonElement Document(int seconds = 30) => Next(e => e.ValueKind == System.Text.Json.JsonValueKind.Object && e.TryGetProperty("document", out _), seconds);

    /// <summary>
    /// A string is written unchanged and anything else is serialized to JSON, one line per message,
    /// flushed immediately.
    /// </summary>
    public void Send(object message) => writer!.WriteLine(message as string ?? System.Text.Json.JsonSerializer.Serialize(message));

    public void Dispose() { connection?.Close(); listener.Stop(); }
}

internal static class Desktop
{
    /// <summary>
    /// Resolved from the test output folder, four levels up, into the desktop project's Debug
    /// output.
    /// </summary>
    public static string Program => System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../HomeSecurityDesktop/bin/Debug/HomeSecurityDesktop.exe"));

    public static Run Start(string home, PageSide? page, params string[] args)
    {
        // XDG_DATA_HOME points the program's data folder at home, so each test can use its own
        // folder.
        var environment = new Dictionary<string, string> { ["XDG_DATA_HOME"] = home };
        if (page is not null) environment["HOMESECURITY_WEBVIEW2_PAGE_PORT"] = page.Port;
        return new Run(Program, environment, args);
    }
}
