using System.Diagnostics;
using HomeSecurity.Agent.Client;
using HomeSecurity.Agent.Contracts;

namespace HomeSecurityDesktop;

/// <summary>
/// Keeps the installed agent (Agent\&lt;version&gt;\HomeSecurityAgent.exe) running while the window
/// lives: when agent.ping gets no answer it starts the agent and waits until it answers. An agent
/// it started is ended with it.
/// </summary>
internal sealed class AgentRuntime : IDisposable
{
    private readonly SemaphoreSlim starting = new(1, 1);
    private readonly CancellationTokenSource lifetime = new();
    private System.Diagnostics.Process? agent;

    internal static string InstalledAgent => Path.Combine(AppContext.BaseDirectory, "Agent", Program.DesktopVersion, "HomeSecurityAgent.exe");

    public async Task<bool> EnsureStartedAsync()
    {
        await starting.WaitAsync();
        try
        {
            if (await AnswersAsync()) return true;
            if (agent is null || agent.HasExited)
            {
                agent?.Dispose();
                agent = Process.Start(new ProcessStartInfo(InstalledAgent) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(InstalledAgent)! });
            }
            // The agent answers once its database and pipe are up, normally within a few seconds.
            for (var attempt = 0; attempt < 60 && !lifetime.IsCancellationRequested; attempt++)
            {
                if (agent is null || agent.HasExited) return false;
                if (await AnswersAsync()) return true;
                await Task.Delay(500);
            }
            return false;
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException or InvalidOperationException) { return false; }
        finally { starting.Release(); }
    }

    /// <summary>Starts the agent if needed, then checks it every 30 seconds and starts it again when it stopped answering.</summary>
    public void StartMonitoring() => _ = Task.Run(async () =>
    {
        while (!lifetime.IsCancellationRequested)
        {
            await EnsureStartedAsync();
            try { await Task.Delay(TimeSpan.FromSeconds(30), lifetime.Token); } catch (OperationCanceledException) { return; }
        }
    });

    private static async Task<bool> AnswersAsync() =>
        (await new AgentCommandClient().ExecuteAsync("agent.ping", AgentProtocol.Element(new { }), timeout: TimeSpan.FromSeconds(2))).Status == "succeeded";

    public void Dispose()
    {
        lifetime.Cancel();
        try { if (agent is { HasExited: false }) { agent.Kill(); agent.WaitForExit(5000); } } catch (InvalidOperationException) { }
        agent?.Dispose();
    }
}
