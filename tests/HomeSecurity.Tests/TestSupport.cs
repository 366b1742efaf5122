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
/// (script(1) gives it one, so that Ctrl+C reaches it as a keypress); its output is read by line.
/// </summary>
internal sealed class Run : IDisposable
{
    private readonly Process process;
    private readonly System.Collections.Concurrent.BlockingCollection<string> lines = new();

    public Run(string program, IDictionary<string, string>? environment, params string[] args)
    {
        var line = string.Join(" ", new[] { "mono", System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) }.Concat(args).Select(arg => "'" + arg + "'"));
        var start = new ProcessStartInfo("script", "-qfec \"" + line + "\" /dev/null") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        start.EnvironmentVariables["TERM"] = "xterm";
        foreach (var pair in environment ?? new Dictionary<string, string>()) start.EnvironmentVariables[pair.Key] = pair.Value;
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) { lines.Add(Regex.Replace(e.Data, @"\x1b(\[[0-9;?]*[A-Za-z]|[=>])|\r", "")); Output.Add(e.Data); } };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) Output.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public static Run Agent(params string[] args) => new("HomeSecurityAgent.exe", null, args);
    public List<string> Output { get; } = [];
    public StreamWriter Input => process.StandardInput;

    public string? ReadLine(int seconds = 20) => lines.TryTake(out var line, TimeSpan.FromSeconds(seconds)) ? line : null;

    /// <summary>Ctrl+C, as a user ends the console program.</summary>
    public void Interrupt() { Input.Write('\x03'); Input.Flush(); }

    public int Exit(int seconds = 20)
    {
        if (!process.WaitForExit(seconds * 1000)) throw new TimeoutException("Program did not end.");
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose()
    {
        try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } } catch (InvalidOperationException) { }
        process.Dispose();
    }
}

internal static class Wait
{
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
