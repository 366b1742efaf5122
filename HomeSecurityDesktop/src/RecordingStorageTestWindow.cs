/*
 * Runs a hidden end-to-end check of RecordingStorageBridge without a camera and writes the outcome
 * as JSON to the report path. Run prepares a throwaway temp folder with a cloud storage policy and
 * fake integration credentials, then opens WebView2 with its own profile in that folder. It serves
 * an in-memory page that saves a buffer through the storage client and then disconnects. The
 * page's report message triggers a check of the spooled file on disk. A stage marker is written
 * before each setup step, any exception is saved by type name, and a 45-second timer closes the
 * window if no report arrives.
 */
using System.Text.Json;
using HomeSecurity.Agent;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace HomeSecurityDesktop;

internal sealed class RecordingStorageTestWindow : Form
{
    private readonly string report;
    private readonly WebView2 view = new() { Dock = DockStyle.Fill };
    private RecordingStorageBridge? bridge;

    internal RecordingStorageTestWindow(string report)
    {
        this.report = report;
        Controls.Add(view);
        ClientSize = new Size(850, 600);
        ShowInTaskbar = false;
        // Zero opacity and no taskbar entry keep the window invisible while still raising Shown,
        // which starts the test.
        Opacity = 0;
        Text = "HOME SECURITY — test zapisu bez kamery";
        Shown += async (_, _) =>
        {
            try { await Run(); }
            catch (Exception exception) { Save(new { ok = false, error = exception.GetType().Name }); Close(); }
        };
        // Closing for any reason, whether report, error or timeout, unhooks the bridge from the
        // view.
        FormClosed += (_, _) => bridge?.Dispose();
    }

    /// <summary>
    /// Each call overwrites the whole report, so the file holds only the latest stage or result.
    /// </summary>
    private void Save(object result) => File.WriteAllText(report, JsonSerializer.Serialize(result));

    private async Task Run()
    {
        Save(new { ok = false, stage = "initializing" });
        // A fresh GUID gives each run its own folder, so spool files from earlier runs cannot be
        // counted.
        var root = Path.Combine(Path.GetTempPath(), "HomeSecurity-storage-bridge-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var storage = new RecordingStorage(root);
        var configured = Guid.NewGuid();
        // Fake credentials are registered under a new integration id, which the policy below
        // refers to, so the bridge starts in cloud mode with a configured integration.
        new IntegrationCredentials(new AgentDatabase(root, false), Path.Combine(root, "integration-secrets")).ConfigureFake(configured, new byte[32]);
        storage.Write(new RecordingStoragePolicy("cloud", true, configured, "folder123456", 0));
        Save(new { ok = false, stage = "creating-webview-environment" });
        // The null browser folder selects the installed WebView2 runtime, and the user data folder
        // under root keeps the profile separate.
        var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(root, "webview"));
        Save(new { ok = false, stage = "creating-webview-control" });
        await view.EnsureCoreWebView2Async(environment);
        Save(new { ok = false, stage = "loading-test-document" });
        const string DocumentUrl = "https://panel.example/kamera/__recording_storage_probe.html";
        var web = view.CoreWebView2;
        new BundledPanel().Attach(web);
        // Every permission request from the page is refused.
        web.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
        web.AddWebResourceRequestedFilter(DocumentUrl, CoreWebView2WebResourceContext.Document);
        web.WebResourceRequested += (_, args) =>
        {
            // The page fills a 1048613-byte array with marker values in its first and last byte,
            // saves it, disconnects, and reports success only if the save was queued with the full
            // byte count and storage then reads as local and not connected.
            if (args.Request.Uri == DocumentUrl)
                args.Response = web.Environment.CreateWebResourceResponse(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("""
<!doctype html><html lang="pl"><meta charset="utf-8"><title>Test bufora</title><body>Testuję prawdziwy mostek zapisu…<script type="module">
let client;
try {
  const {RecordingStorageClient}=await import('./recording-storage.mjs');
  client=new RecordingStorageClient(chrome.webview);
  const state=await client.refresh();
  const data=new Uint8Array(1048613);data[0]=17;data[data.length-1]=213;
  const result=await client.save(new Blob([data]),'kamera-2026-10-29_20-01-00.mp4',state);
  await client.request('disconnect');const stopped=await client.refresh();
  chrome.webview.postMessage({type:'storage-test.report',report:{ok:result.queued&&result.bytes===data.length&&stopped.mode==='local'&&!stopped.connected,bytes:result.bytes,mode:stopped.mode}});
}catch(error){chrome.webview.postMessage({type:'storage-test.report',report:{ok:false,error:error.message}});}finally{client?.dispose();}
</script></body></html>
""")), 200, "OK", "Content-Type: text/html; charset=utf-8");
        };
        // The always-true unlock callback keeps the panel open throughout, and test mode trusts
        // only this document.
        bridge = RecordingStorageBridge.CreateForTest(web, () => true, root, DocumentUrl);
        web.WebMessageReceived += (_, args) =>
        {
            if (args.Source != DocumentUrl) return;
            using var document = JsonDocument.Parse(args.WebMessageAsJson);
            if (document.RootElement.GetProperty("type").GetString() != "storage-test.report") return;
            var result = document.RootElement.GetProperty("report");
            // A failing page report is stored unchanged as the result.
            if (!result.GetProperty("ok").GetBoolean()) { Save(result.Clone()); Close(); return; }
            // Single requires exactly one pending file in the spool folder.
            var file = Directory.GetFiles(Path.Combine(root, "recording-spool"), "*.pending").Single();
            var bytes = File.ReadAllBytes(file);
            // Success also requires the spooled file to have the full length and both marker
            // bytes, which shows the bytes reached disk intact.
            Save(new { ok = result.GetProperty("ok").GetBoolean() && bytes.Length == 1048613 && bytes[0] == 17 && bytes[^1] == 213, report = result.Clone(), bytes = bytes.Length, file = File.Exists(file) });
            Close();
        };
        web.Navigate(DocumentUrl);
        // If no report arrives within 45 seconds, the window closes, leaving the last stage marker
        // in the report.
        var deadline = new System.Windows.Forms.Timer { Interval = 45_000 };
        deadline.Tick += (_, _) => { deadline.Stop(); Close(); };
        deadline.Start();
    }

}
