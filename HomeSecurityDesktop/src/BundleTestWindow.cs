using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace HomeSecurityDesktop;

/// <summary>
/// Hidden test window: opens the panel's address with the bundle attached and reports whether the
/// document served is the installed Panel\index.html.
/// </summary>
internal sealed class BundleTestWindow : Form
{
    private const string PanelDocument = "https://qualalin.github.io/kamera/?desktop=1&bundle_test=1";
    private readonly string report;
    private readonly WebView2 view = new() { Dock = DockStyle.Fill };

    internal BundleTestWindow(string report)
    {
        this.report = report;
        Controls.Add(view);
        ClientSize = new Size(850, 600);
        ShowInTaskbar = false;
        Opacity = 0;
        Text = "HOME SECURITY — test pakietu panelu";
        var deadline = new System.Windows.Forms.Timer { Interval = 30_000 };
        deadline.Tick += (_, _) => { deadline.Stop(); Close(); };
        FormClosed += (_, _) => deadline.Dispose();
        Shown += async (_, _) =>
        {
            deadline.Start();
            try { await Run(); }
            catch (Exception exception) { Save(new { ok = false, error = exception.GetType().Name }); Close(); }
        };
    }

    private void Save(object result) => File.WriteAllText(report, JsonSerializer.Serialize(result));

    private async Task Run()
    {
        Save(new { ok = false, stage = "loading-panel" });
        var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Path.GetTempPath(), "HomeSecurity-bundle-test-" + Guid.NewGuid().ToString("N")));
        await view.EnsureCoreWebView2Async(environment);
        var web = view.CoreWebView2;
        new BundledPanel().Attach(web);
        // Attached after the bundle, so it sees the response the bundle gave the panel document.
        web.WebResourceRequested += (_, args) =>
        {
            if (args.Request.Uri != PanelDocument) return;
            var installed = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Panel", "index.html"));
            var served = new MemoryStream();
            args.Response?.Content.CopyTo(served);
            if (args.Response is { } response) args.Response = web.Environment.CreateWebResourceResponse(new MemoryStream(served.ToArray()), response.StatusCode, response.ReasonPhrase, response.Headers);
            var status = args.Response?.StatusCode ?? 0;
            Save(new { ok = status == 200 && served.ToArray().SequenceEqual(installed), status, bytes = served.Length, document = PanelDocument });
            Close();
        };
        web.Navigate(PanelDocument);
    }
}
