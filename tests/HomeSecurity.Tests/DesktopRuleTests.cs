/*
 * Tests the desktop program's rules on URLs and input: which panel URLs map to bundled files,
 * which pages the bridge trusts, how the storage bridge treats other pages and navigation, the
 * sign-in callback and authorize checks, the allowed external links, diagnostic filtering, and the
 * updater's refusal of foreign or altered packages. Most tests call static checks directly. The
 * storage test drives a real WebView2 against a page served by PageSide, and the updater test
 * starts the desktop program with --apply-update.
 */
using System.Text.Json;
using HomeSecurity.Agent;
using HomeSecurityDesktop;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace HomeSecurity.Tests;

public class DesktopRuleTests
{
    [Fact]
    public void BundleServesOnlyItsFolderWithContentTypes()
    {
        // Only https URLs under /kamera/ on the accepted hosts map to files under the folder; the
        // query is dropped, and the folder root serves index.html.
        var panel = new BundledPanel("/srv/panel");
        Assert.Equal("/srv/panel/index.html", panel.Resolve("https://qualalin.github.io/kamera/?desktop=1"));
        Assert.Equal("/srv/panel/core/camera-catalog.mjs", panel.Resolve("https://homesecurity.example/kamera/core/camera-catalog.mjs?v=2"));
        // Plain, percent-encoded and backslash-encoded .. segments all resolve to null, as do
        // another host, plain http and another path.
        Assert.Null(panel.Resolve("https://qualalin.github.io/kamera/../secret.txt"));
        Assert.Null(panel.Resolve("https://qualalin.github.io/kamera/%2e%2e/%2e%2e/etc/passwd"));
        Assert.Null(panel.Resolve("https://qualalin.github.io/kamera/a%5c..%5c..%5cx"));
        Assert.Null(panel.Resolve("https://evil.example/kamera/index.html"));
        Assert.Null(panel.Resolve("http://qualalin.github.io/kamera/index.html"));
        Assert.Null(panel.Resolve("https://qualalin.github.io/other/index.html"));
        // Known extensions get their content type; an unknown one falls back to
        // application/octet-stream.
        Assert.Equal("text/javascript; charset=utf-8", BundledPanel.ContentType("a.mjs"));
        Assert.Equal("text/css; charset=utf-8", BundledPanel.ContentType("panel.css"));
        Assert.Equal("application/octet-stream", BundledPanel.ContentType("blob.bin"));
    }

    [Fact]
    public void OnlyThePanelPagesAreTrusted()
    {
        // The panel root, with any query, and panel.html are trusted; the sign-in page is not, nor
        // is the same host over http, on another port, with user info, or another host.
        Assert.True(AgentWebViewBridge.Trusted("https://qualalin.github.io/kamera/?desktop=1&native=windows"));
        Assert.True(AgentWebViewBridge.Trusted("https://qualalin.github.io/kamera/panel.html"));
        Assert.False(AgentWebViewBridge.Trusted("https://qualalin.github.io/kamera/desktop-auth.html"));
        Assert.False(AgentWebViewBridge.Trusted("http://qualalin.github.io/kamera/"));
        Assert.False(AgentWebViewBridge.Trusted("https://qualalin.github.io:8443/kamera/"));
        Assert.False(AgentWebViewBridge.Trusted("https://user@qualalin.github.io/kamera/"));
        Assert.False(AgentWebViewBridge.Trusted("https://camera-panel.example/kamera/"));
    }

    [Fact]
    public async Task StorageBridgeIgnoresOtherPagesAndForgetsTransfersOnNavigation()
    {
        using var dir = new TempDir();
        using var page = new PageSide();
        const string probe = "https://panel.example/kamera/__probe.html";
        var integration = Guid.NewGuid();
        new IntegrationCredentials(new AgentDatabase(dir.Path, false), dir.File("integration-secrets")).ConfigureFake(integration, new byte[32]);
        new RecordingStorage(dir.Path).Write(new RecordingStoragePolicy("both", true, integration, "folder123456"));
        Environment.SetEnvironmentVariable("HOMESECURITY_WEBVIEW2_PAGE_PORT", page.Port);
        // No message loop here: page messages run on the test's own context, not a WinForms one.
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
        using var view = new WebView2();
        await view.EnsureCoreWebView2Async();
        Environment.SetEnvironmentVariable("HOMESECURITY_WEBVIEW2_PAGE_PORT", null);
        var web = view.CoreWebView2;
        // The bridge answers only messages from the probe page.
        using var bridge = RecordingStorageBridge.CreateForTest(web, () => true, dir.Path, probe);
        web.Navigate(probe);
        page.Document();

        // A begin that names revision 0 gets STORAGE_POLICY_CHANGED, while revision 1 matches the
        // policy written above and opens a transfer.
        page.Send(new { type = "storage.begin", id = "1", name = "kamera-2026-12-13_10-00-00.webm", size = 4, revision = 0 });
        Assert.Equal("STORAGE_POLICY_CHANGED", page.Next("storage.result").GetProperty("error").GetString());
        page.Send(new { type = "storage.begin", id = "2", name = "kamera-2026-12-13_10-00-00.webm", size = 4, revision = 1 });
        var transfer = page.Next("storage.result").GetProperty("result").GetProperty("transfer").GetString();
        // An unknown message type is answered with UNKNOWN_STORAGE_REQUEST rather than dropped.
        page.Send(new { type = "storage.teleport", id = "3" });
        Assert.Equal("UNKNOWN_STORAGE_REQUEST", page.Next("storage.result").GetProperty("error").GetString());

        // A message from another page gets no reply; the pause gives it time to arrive and be
        // dropped before the view returns to the probe.
        web.Navigate("https://panel.example/kamera/other.html");
        page.Send(new { type = "storage.state", id = "4" });
        Thread.Sleep(500);
        web.Navigate(probe);
        // Returning to the probe does not bring back the earlier transfer: the append gets
        // INVALID_TRANSFER, and because the next result carries id 5, request 4 was never
        // answered.
        page.Send(new { type = "storage.append", id = "5", transfer, offset = 0, data = "AAAAAA==" });
        var reply = page.Next("storage.result");
        Assert.Equal(("5", "INVALID_TRANSFER"), (reply.GetProperty("id").GetString(), reply.GetProperty("error").GetString()));
    }

    [Fact]
    public void AccountCallbackAcceptsOnlyTheNonceOnLoopback()
    {
        // A 43-character nonce; a callback is accepted only on the loopback host at the given
        // port, on the exact path, with the matching state and a single code of enough length.
        var nonce = new string('n', 43);
        string Request(string path, string host = "127.0.0.1:5000") => $"GET {path} HTTP/1.1\r\nHost: {host}";
        Assert.True(DesktopAccountOAuth.TryCallback(Request($"/oauth/callback?state={nonce}&code=abcdefgh12"), 5000, nonce, out var code, out var error));
        Assert.Equal(("abcdefgh12", (string?)null), (code, error));
        // A provider error still counts as a callback, reported as AUTH_CANCELLED with no code.
        Assert.True(DesktopAccountOAuth.TryCallback(Request($"/oauth/callback?state={nonce}&error=access_denied"), 5000, nonce, out code, out error));
        Assert.Equal(((string?)null, "AUTH_CANCELLED"), (code, error));
        // Refusals: another state, another host, a repeated code, another path, and a
        // five-character code.
        Assert.False(DesktopAccountOAuth.TryCallback(Request($"/oauth/callback?state={new string('m', 43)}&code=abcdefgh12"), 5000, nonce, out _, out _));
        Assert.False(DesktopAccountOAuth.TryCallback(Request($"/oauth/callback?state={nonce}&code=abcdefgh12", "evil.example:5000"), 5000, nonce, out _, out _));
        Assert.False(DesktopAccountOAuth.TryCallback(Request($"/oauth/callback?state={nonce}&code=abcdefgh12&code=x"), 5000, nonce, out _, out _));
        Assert.False(DesktopAccountOAuth.TryCallback(Request($"/other?state={nonce}&code=abcdefgh12"), 5000, nonce, out _, out _));
        Assert.False(DesktopAccountOAuth.TryCallback(Request($"/oauth/callback?state={nonce}&code=short"), 5000, nonce, out _, out _));
        var challenge = new string('c', 43);
        // The authorize URL is accepted only for the expected provider, with ReturnUrl as the
        // redirect and a code challenge; another provider is refused, and so is the other sign-in
        // URL shown below.
        Assert.True(DesktopAccountOAuth.IsAuthorizeUrl($"https://your-project-ref.supabase.co/auth/v1/authorize?provider=google&redirect_to={Uri.EscapeDataString(DesktopAccountOAuth.ReturnUrl)}&code_challenge={challenge}&code_challenge_method=s256"));
        Assert.False(DesktopAccountOAuth.IsAuthorizeUrl($"https://your-project-ref.supabase.co/auth/v1/authorize?provider=github&redirect_to={Uri.EscapeDataString(DesktopAccountOAuth.ReturnUrl)}&code_challenge={challenge}&code_challenge_method=s256"));
        Assert.False(DesktopAccountOAuth.IsNeonAuthorizeUrl("https://your-neon-auth-endpoint.neonauth.aws.neon.tech/homesecurity/auth/sign-in/social/init?token=abcdefgh&x=1"));
    }

    [Fact]
    public void ExternalLinksAreDriveFoldersAndDocumentationOnly()
    {
        // A Drive folder link needs an id of enough length with nothing after it, on the exact
        // host; a host that only begins with that name is refused.
        Assert.True(ExternalLinks.IsDriveFolder("https://drive.google.com/drive/folders/abcdefghij_-12"));
        Assert.False(ExternalLinks.IsDriveFolder("https://drive.google.com/drive/folders/short"));
        Assert.False(ExternalLinks.IsDriveFolder("https://drive.google.com/drive/folders/abcdefghij/x"));
        Assert.False(ExternalLinks.IsDriveFolder("https://drive.google.com.evil/drive/folders/abcdefghij"));
        // Only the exact documentation page is accepted, without a query; panel.html does not
        // count as documentation.
        Assert.True(ExternalLinks.IsDocumentation("https://homesecurity.example/kamera/rodo.html"));
        Assert.False(ExternalLinks.IsDocumentation("https://homesecurity.example/kamera/rodo.html?x=1"));
        Assert.False(ExternalLinks.IsDocumentation("https://homesecurity.example/kamera/panel.html"));
    }

    [Fact]
    public void PanelDiagnosticsKeepOnlyKnownCameraStateFields()
    {
        // Project keeps only known fields with accepted values: at with -1 and the unknown secret
        // field are dropped, leaving type, role, live and fps in that order.
        var state = (Dictionary<string, object?>)PanelDiagnostics.Project("{\"type\":\"camera-state\",\"role\":\"webrtc\",\"live\":true,\"fps\":25,\"at\":-1,\"secret\":\"x\"}")!;
        Assert.Equal(new[] { "type", "role", "live", "fps" }, state.Keys);
        // A message sent as a JSON string holding the object is read too; an unknown role value is
        // dropped while type stays.
        Assert.Equal("camera-state", ((Dictionary<string, object?>)PanelDiagnostics.Project(JsonSerializer.Serialize("{\"type\":\"camera-state\",\"role\":\"admin\"}"))!)["type"]);
        Assert.False(((Dictionary<string, object?>)PanelDiagnostics.Project("{\"type\":\"camera-state\",\"role\":\"admin\"}")!).ContainsKey("role"));
        // Other types, broken JSON and a message padded past 16400 characters all give null.
        Assert.Null(PanelDiagnostics.Project("{\"type\":\"other\"}"));
        Assert.Null(PanelDiagnostics.Project("{\"type\":"));
        Assert.Null(PanelDiagnostics.Project("{\"type\":\"camera-state\",\"pad\":\"" + new string('x', 16400) + "\"}"));
    }

    [Fact]
    public void UpdaterRefusesForeignPathsAndAChangedPackage()
    {
        using var home = new TempDir();
        using var install = new TempDir();
        var updates = Path.Combine(home.Path, "HomeSecurityDesktop", "Updates");
        Directory.CreateDirectory(updates);
        var pending = Path.Combine(updates, "pending.json");
        var outside = home.File("outside.zip");
        File.WriteAllText(outside, "zip");
        // A pending update whose package lies outside the Updates folder is not applied: the run
        // exits 0 and pending.json stays.
        File.WriteAllText(pending, JsonSerializer.Serialize(new { PackagePath = outside, Version = "9.9.9", Sha256 = new string('0', 64) }));
        using (var run = Desktop.Start(home.Path, null, "--apply-update", outside, install.Path, "999999", pending)) Assert.Equal(0, run.Exit(30));
        Assert.True(File.Exists(pending));

        // A package inside the folder whose hash does not match: pending.json is removed, the
        // installed exe keeps its content, and update-apply-failed is written to the diagnostics
        // events.
        var package = Path.Combine(updates, "HomeSecurityDesktop-9.9.9.zip");
        File.WriteAllText(package, "changed after download");
        File.WriteAllText(pending, JsonSerializer.Serialize(new { PackagePath = package, Version = "9.9.9", Sha256 = new string('a', 64) }));
        File.WriteAllText(install.File("HomeSecurityDesktop.exe"), "installed");
        using (var run = Desktop.Start(home.Path, null, "--apply-update", package, install.Path, "999999", pending)) Assert.Equal(0, run.Exit(30));
        Assert.False(File.Exists(pending));
        Assert.Equal("installed", File.ReadAllText(install.File("HomeSecurityDesktop.exe")));
        Assert.Contains("update-apply-failed", File.ReadAllText(Path.Combine(home.Path, "HomeSecurityDesktop", "Diagnostics", "events.ndjson")));
    }
}
