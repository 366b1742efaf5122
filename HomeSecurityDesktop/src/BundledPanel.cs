using Microsoft.Web.WebView2.Core;

namespace HomeSecurityDesktop;

/// <summary>
/// Answers the /kamera/... requests of the pages the desktop opens (the panel and the test probes)
/// from the installed Panel folder beside the program; /kamera/ is its index.html. Nothing outside
/// that folder is served, and a file it lacks is answered 404.
/// </summary>
internal sealed class BundledPanel
{
    internal static readonly string[] Hosts = ["qualalin.github.io", "homesecurity.example", "panel.example"];
    private readonly string root;

    public BundledPanel(string? root = null) => this.root = Path.GetFullPath(root ?? Path.Combine(AppContext.BaseDirectory, "Panel"));

    public void Attach(CoreWebView2 web)
    {
        foreach (var host in Hosts) web.AddWebResourceRequestedFilter("https://" + host + "/kamera/*", CoreWebView2WebResourceContext.All);
        web.WebResourceRequested += (_, args) =>
        {
            if (Resolve(args.Request.Uri) is not { } file) return;
            args.Response = File.Exists(file)
                ? web.Environment.CreateWebResourceResponse(File.OpenRead(file), 200, "OK", "Content-Type: " + ContentType(file) + "\r\nCache-Control: no-cache")
                : web.Environment.CreateWebResourceResponse(new MemoryStream(), 404, "Not Found", "Content-Type: text/plain");
        };
    }

    /// <summary>The bundled file for a request, or null when the request is not the bundle's.</summary>
    internal string? Resolve(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps || !Hosts.Contains(u.Host, StringComparer.OrdinalIgnoreCase) ||
            !u.AbsolutePath.StartsWith("/kamera/", StringComparison.Ordinal)) return null;
        var relative = Uri.UnescapeDataString(u.AbsolutePath.Substring("/kamera/".Length));
        if (relative.Length == 0) relative = "index.html";
        var file = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        return file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && !relative.Contains('\\') ? file : null;
    }

    internal static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".ico" => "image/x-icon",
        ".wasm" => "application/wasm",
        _ => "application/octet-stream"
    };
}
