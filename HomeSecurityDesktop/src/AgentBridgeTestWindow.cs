using System.Diagnostics;
using System.Text.Json;
using HomeSecurity.Agent.Client;
using HomeSecurity.Agent.Contracts;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace HomeSecurityDesktop;

/// <summary>
/// Hidden test window: --agent-bridge-test &lt;report&gt; [&lt;isolated directory&gt;]. Starts the
/// installed agent with --bridge-test on that directory (a fresh temp folder by default), lets a
/// probe page send agent.ping and system.snapshot through AgentWebViewBridge, confirms with the
/// agent that the ping was executed, and writes the report.
/// </summary>
internal sealed class AgentBridgeTestWindow : Form
{
    private const string DocumentUrl = "https://homesecurity.example/kamera/__agent_bridge_probe.html";
    private readonly string report;
    private readonly string directory;
    private readonly bool temporary;
    private readonly WebView2 view = new() { Dock = DockStyle.Fill };
    private AgentWebViewBridge? bridge;
    private System.Diagnostics.Process? agent;

    internal AgentBridgeTestWindow(string[] args)
    {
        report = Path.GetFullPath(args[1]);
        temporary = args.Length < 3;
        directory = Path.GetFullPath(temporary ? Path.Combine(Path.GetTempPath(), "HomeSecurity-agent-bridge-" + Guid.NewGuid().ToString("N")) : args[2]);
        Controls.Add(view);
        ClientSize = new Size(850, 600);
        ShowInTaskbar = false;
        Opacity = 0;
        Text = "HOME SECURITY — test mostka agenta";
        var deadline = new System.Windows.Forms.Timer { Interval = 45_000 };
        deadline.Tick += (_, _) => { deadline.Stop(); Close(); };
        Shown += async (_, _) =>
        {
            deadline.Start();
            try { await Run(); }
            catch (Exception exception) { Save(new { ok = false, error = exception.GetType().Name }); Close(); }
        };
        FormClosed += (_, _) =>
        {
            deadline.Dispose();
            bridge?.Dispose();
            try { if (agent is { HasExited: false }) { agent.Kill(); agent.WaitForExit(5000); } } catch (InvalidOperationException) { }
            agent?.Dispose();
            if (temporary) try { Directory.Delete(directory, true); } catch (IOException) { }
        };
    }

    private void Save(object result) => File.WriteAllText(report, JsonSerializer.Serialize(result));

    private async Task Run()
    {
        Save(new { ok = false, stage = "starting-agent" });
        Directory.CreateDirectory(directory);
        var start = new ProcessStartInfo(AgentRuntime.InstalledAgent, "--bridge-test \"" + directory + "\"") { UseShellExecute = false, CreateNoWindow = true };
        agent = Process.Start(start);
        var client = new AgentCommandClient(AgentProtocol.TestPipeName(directory));
        var none = AgentProtocol.Element(new { });
        for (var attempt = 0; (await client.ExecuteAsync("agent.ping", none, timeout: TimeSpan.FromSeconds(1))).Status != "succeeded"; attempt++)
        {
            if (attempt >= 30 || agent is null || agent.HasExited) throw new TimeoutException("Agent did not start.");
            await Task.Delay(500);
        }
        Save(new { ok = false, stage = "loading-probe" });
        await view.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, Path.Combine(directory, "webview")));
        var web = view.CoreWebView2;
        new BundledPanel().Attach(web);
        web.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
        web.WebResourceRequested += (_, args) =>
        {
            if (args.Request.Uri == DocumentUrl)
                args.Response = web.Environment.CreateWebResourceResponse(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("""
<!doctype html><html lang="pl"><meta charset="utf-8"><title>Test mostka agenta</title><body><script type="module">
const ask=(name,args={})=>new Promise(done=>{const id=crypto.randomUUID();const on=e=>{if(e.data?.type==='agent.result'&&e.data.id===id){chrome.webview.removeEventListener('message',on);done(e.data.reply);}};chrome.webview.addEventListener('message',on);chrome.webview.postMessage({type:'agent.command',id,name,args});});
const ping=await ask('agent.ping'),snapshot=await ask('system.snapshot');
chrome.webview.postMessage({type:'agent-bridge-test.report',report:{ping:ping.status,snapshot:snapshot.status,pingId:ping.id}});
</script></body></html>
""")), 200, "OK", "Content-Type: text/html; charset=utf-8");
        };
        bridge = AgentWebViewBridge.CreateForTest(web, AgentProtocol.TestPipeName(directory), DocumentUrl);
        web.WebMessageReceived += async (_, args) =>
        {
            if (args.Source != DocumentUrl) return;
            try
            {
                using var document = JsonDocument.Parse(args.WebMessageAsJson);
                if (document.RootElement.GetProperty("type").GetString() != "agent-bridge-test.report") return;
                var result = document.RootElement.GetProperty("report").Clone();
                // The agent's own journal must hold the ping the page sent through the bridge.
                var status = await client.ExecuteAsync("command.status", AgentProtocol.Element(new { id = result.GetProperty("pingId").GetString() }));
                var executed = status.Result?.GetProperty("status").GetString();
                Save(new { ok = result.GetProperty("ping").GetString() == "succeeded" && result.GetProperty("snapshot").GetString() == "succeeded" && executed == "succeeded", report = result, executed });
            }
            catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException) { Save(new { ok = false, error = "REPORT_INVALID" }); }
            Close();
        };
        web.Navigate(DocumentUrl);
    }
}
