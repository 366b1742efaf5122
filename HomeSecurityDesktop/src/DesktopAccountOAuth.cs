/*
 * Validates a provider authorize URL, opens a bootstrap page in the system browser and waits on a
 * one-shot loopback HTTP listener for the callback. The bootstrap page receives the authorize URL,
 * a fresh nonce and the listener port, encoded as base64url JSON in its fragment. Each incoming
 * connection is parsed by hand and accepted only if the start line, Host header, path, query keys
 * and nonce all match; otherwise it gets a 400 and the wait goes on. A busy flag allows one
 * sign-in at a time per instance, and the caller's token, Dispose and a deadline can each end the
 * wait.
 */
namespace HomeSecurityDesktop;

using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;

// Sign-in runs in the native browser; the loopback callback accepts only the request that
// carries the 32-byte random nonce and hands the returned code back to the caller.
internal sealed class DesktopAccountOAuth : IDisposable {
    internal const string AccountOrigin = "https://your-project-ref.supabase.co";
    /// <summary>
    /// This is the only redirect_to value that IsAuthorizeUrl accepts.
    /// </summary>
    internal const string ReturnUrl = "https://homesecurity.example/kamera/";
    /// <summary>
    /// Total time allowed for one sign-in, from opening the listener to receiving a valid callback;
    /// it defaults to 3 minutes.
    /// </summary>
    private readonly TimeSpan deadline;
    /// <summary>
    /// 0 means idle and 1 means a sign-in is running; it is switched only through Interlocked.
    /// </summary>
    private int busy;
    /// <summary>
    /// Cancelled by Dispose, and linked into every sign-in's token, so disposing ends any wait in
    /// progress.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();

    internal DesktopAccountOAuth(TimeSpan? deadline = null) {
        this.deadline = deadline ?? TimeSpan.FromMinutes(3);
    }

    /// <summary>
    /// Splits a query into decoded pairs, accepting at most 8192 characters and 16 pairs with no
    /// duplicate keys after decoding. "?a&amp;b=" gives a="" and b="", while "?a=1&amp;a=2" fails
    /// on TryAdd; WebUtility.UrlDecode also turns '+' into a space.
    /// </summary>
    internal static bool TryQuery(string query,
        out Dictionary<string, string> values) {
        values = new(StringComparer.Ordinal);
        if (query.Length > 8192) return false;
        foreach (string part in query.TrimStart('?').Split('&',
            StringSplitOptions.RemoveEmptyEntries)) {
            string[] pair = part.Split('=', 2);
            string key = WebUtility.UrlDecode(pair[0]);
            string value = pair.Length == 2 ? WebUtility.UrlDecode(pair[1]) : "";
            if (values.Count >= 16 || !values.TryAdd(key, value)) return false;
        }
        return true;
    }

    /// <summary>
    /// Accepts 8 to 2048 characters from the URI unreserved set only: ASCII letters, digits, '-',
    /// '.', '_' and '~'.
    /// </summary>
    internal static bool SafeCode(string? code) => code is { Length: >= 8 and <= 2048 } &&
        code.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~');

    /// <summary>
    /// 32 bytes in base64 is 44 characters ending in one '='; trimmed and made URL-safe that is 43,
    /// which also matches an S256 code challenge.
    /// </summary>
    internal static bool SafeNonce(string? nonce) => nonce is { Length: 43 } &&
        nonce.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Requires an exact https URL on port 443 with the fixed host and path and no user info or
    /// fragment. Query keys must come from the allowed set; provider must be "google", redirect_to
    /// must equal ReturnUrl and code_challenge must be 43 base64url characters. A missing key
    /// yields null and fails its equality check.
    /// </summary>
    internal static bool IsAuthorizeUrl(string value) {
        if (value.Length > 8192 || !Uri.TryCreate(value, UriKind.Absolute, out Uri? u) ||
            u.Scheme != "https" || u.Port != 443 || u.UserInfo.Length != 0 || u.Fragment.Length != 0 ||
            u.Host != "your-project-ref.supabase.co" || u.AbsolutePath != "/auth/v1/authorize" ||
            !TryQuery(u.Query, out Dictionary<string, string>? q)) return false;
        HashSet<string> allowed = ["provider", "redirect_to", "scopes",
            "code_challenge", "code_challenge_method", "skip_http_redirect", "prompt"];
        return q.Keys.All(allowed.Contains) && q.GetValueOrDefault("provider") == "google" &&
            q.GetValueOrDefault("redirect_to") == ReturnUrl && SafeNonce(q.GetValueOrDefault("code_challenge")) &&
            string.Equals(q.GetValueOrDefault("code_challenge_method"), "s256", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The JSON holds the keys "url", "nonce" and "port", encoded as unpadded base64url; because it
    /// sits in the fragment, the browser does not send it in the page request.
    /// </summary>
    internal static string BootstrapUrl(string url, string nonce, int port) {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new { url, nonce, port });
        return "https://homesecurity.example/kamera/desktop-auth.html#" +
            Convert.ToBase64String(payload).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// The query must hold exactly one pair, "token", whose value passes SafeCode.
    /// </summary>
    internal static bool IsNeonAuthorizeUrl(string value) {
        if (value.Length > 8192 || !Uri.TryCreate(value, UriKind.Absolute, out Uri? u) ||
            u.Scheme != "https" || u.Port != 443 || u.UserInfo.Length != 0 || u.Fragment.Length != 0 ||
            u.Host != "your-neon-auth-endpoint.neonauth.aws.neon.tech" ||
            u.AbsolutePath != "/homesecurity/auth/sign-in/social/init" ||
            !TryQuery(u.Query, out Dictionary<string, string>? q)) return false;
        return q.Count == 1 && SafeCode(q.GetValueOrDefault("token"));
    }

    internal static string NeonBootstrapUrl(string url, string nonce, int port) {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new { url, nonce, port });
        return "https://homesecurity.example/kamera/desktop-neon-auth.html#" +
            Convert.ToBase64String(payload).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// A rejected URL returns at once, before the busy flag is touched or any listener is opened.
    /// </summary>
    internal Task<Result> SignInAsync(string authorizeUrl, Action<string> openBrowser,
        CancellationToken cancellation = default) {
        if (!IsAuthorizeUrl(authorizeUrl)) return Task.FromResult(new Result(null, "AUTH_URL_REJECTED"));
        return SignInCoreAsync(
            (nonce, port) => BootstrapUrl(authorizeUrl, nonce, port), openBrowser, cancellation);
    }

    internal Task<Result> SignInNeonAsync(string authorizeUrl, Action<string> openBrowser,
        CancellationToken cancellation = default) {
        if (!IsNeonAuthorizeUrl(authorizeUrl)) return Task.FromResult(new Result(null, "AUTH_URL_REJECTED"));
        return SignInCoreAsync(
            (nonce, port) => NeonBootstrapUrl(authorizeUrl, nonce, port), openBrowser, cancellation);
    }

    private async Task<Result> SignInCoreAsync(
        Func<string, int, string> bootstrap, Action<string> openBrowser,
        CancellationToken cancellation) {
        // A concurrent second call gets AUTH_ALREADY_RUNNING; it returns before the try, so the
        // finally block does not clear the first call's flag.
        if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) return new(null, "AUTH_ALREADY_RUNNING");
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellation);
        timeout.CancelAfter(deadline);
        // Port 0 lets the OS pick a free port, bound to loopback only.
        TcpListener listener = new(IPAddress.Loopback, 0);
        try {
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            string nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The browser opens only after the listener is started, so the callback cannot arrive
            // before something is listening; launch failures map to AUTH_BROWSER_UNAVAILABLE.
            openBrowser(bootstrap(nonce, port));
            while (!timeout.IsCancellationRequested) {
                using TcpClient client = await listener.AcceptTcpClientAsync(timeout.Token);
                try {
                    using CancellationTokenSource readDeadline =
                        CancellationTokenSource.CreateLinkedTokenSource(timeout.Token);
                    // Each connection gets 5 s to send its headers, so a stalled client cannot
                    // block the next one until the overall deadline.
                    readDeadline.CancelAfter(TimeSpan.FromSeconds(5));
                    if (!TryCallback(await ReadHeadersAsync(client.GetStream(), readDeadline.Token),
                        port, nonce, out string? code, out string? error)) {
                        // An invalid callback gets a 400 and the loop keeps waiting for the right
                        // one.
                        await RespondAsync(client, false, timeout.Token); continue;
                    }
                    await RespondAsync(client, true, timeout.Token); return new(code, error);
                } catch (Exception ex) when (ex is IOException or ArgumentException or OperationCanceledException) {
                    // A failed connection is skipped unless the overall token has fired, in which
                    // case the loop ends with a cancel or timeout result.
                    if (timeout.IsCancellationRequested) break; continue;
                }
            }
            return new(null, cancellation.IsCancellationRequested ? "AUTH_CANCELLED" : "AUTH_TIMEOUT");
        } catch (OperationCanceledException) {
            return new(null, cancellation.IsCancellationRequested ? "AUTH_CANCELLED" : "AUTH_TIMEOUT");
        } catch (Exception ex) when (ex is SocketException or IOException or
            System.ComponentModel.Win32Exception or InvalidOperationException) {
            return new(null, "AUTH_BROWSER_UNAVAILABLE");
        } finally {
            listener.Stop();
            Interlocked.Exchange(ref busy, 0);
        }
    }

    internal static bool TryCallback(string request, int port, string nonce,
        out string? code, out string? error) {
        code = null;
        error = null;
        string[] lines = request.Split("\r\n", StringSplitOptions.None);
        if (lines.Length < 2 || lines.Length > 100 || request.Length > 8192) return false;
        string[] start = lines[0].Split(' ');
        // The start line needs exactly three space-separated parts, the method GET, HTTP/1.0 or
        // 1.1, and a target that begins with one slash, so "//" targets are refused.
        if (start.Length != 3 || (start[2] != "HTTP/1.1" && start[2] != "HTTP/1.0") ||
            start[0] != "GET" || !start[1].StartsWith('/') || start[1].StartsWith("//")) return false;
        string[] host = lines.Skip(1).Where(line => line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (host.Length != 1 || host[0][5..].Trim() != "127.0.0.1:" + port) return false;
        if (!Uri.TryCreate("http://127.0.0.1:" + port + start[1], UriKind.Absolute, out Uri? u) ||
            u.Host != "127.0.0.1" || u.Port != port || u.AbsolutePath != "/oauth/callback" ||
            !TryQuery(u.Query, out Dictionary<string, string>? q) ||
            q.Keys.Any(key => key is not ("state" or "code" or "error"))) return false;
        // A missing state becomes "", which fails SafeNonce.
        string state = q.GetValueOrDefault("state") ?? "";
        // FixedTimeEquals takes the same time wherever the bytes differ; SafeNonce has already
        // limited state to ASCII.
        if (!SafeNonce(state) || !CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(state), Encoding.ASCII.GetBytes(nonce))) return false;
        // An error without a code ends the sign-in as cancelled; the error's own value is ignored.
        if (q.ContainsKey("error") && !q.ContainsKey("code")) { error = "AUTH_CANCELLED"; return true; }
        code = q.GetValueOrDefault("code");
        // Both code and error present returns false, so that request gets a 400 and the wait
        // continues.
        return SafeCode(code) && !q.ContainsKey("error");
    }

    /// <summary>
    /// Reads until the blank line that ends the headers and returns the text before it; a closed
    /// stream or 8192 bytes without a terminator throws IOException, which the accept loop treats
    /// as a bad connection.
    /// </summary>
    private static async Task<string> ReadHeadersAsync(NetworkStream stream,
        CancellationToken cancellation) {
        byte[] bytes = new byte[8192]; int used = 0;
        while (used < bytes.Length) {
            int read = await stream.ReadAsync(bytes.AsMemory(used), cancellation);
            if (read == 0) throw new IOException("Incomplete HTTP header");
            used += read;
            string text = Encoding.ASCII.GetString(bytes, 0, used);
            int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end >= 0) return text[..end];
        }
        throw new IOException("HTTP header too large");
    }

    private static async Task RespondAsync(TcpClient client, bool accepted, CancellationToken cancellation) {
        byte[] body = Encoding.UTF8.GetBytes(accepted
            ? """<!doctype html><html lang="pl"><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><title>HOME SECURITY</title><h1>HOME SECURITY</h1><p>Możesz wrócić do programu HOME SECURITY i zamknąć tę kartę.</p></html>"""
            : "Invalid callback");
        // Content-Length counts UTF-8 bytes, which exceed the character count for the Polish page
        // text; the policy headers stop the page loading anything and stop it being cached.
        byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {(accepted ? "200 OK" : "400 Bad Request")}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nContent-Security-Policy: default-src 'none'\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
        await client.GetStream().WriteAsync(head, cancellation);
        await client.GetStream().WriteAsync(body, cancellation);
    }

    public void Dispose() => lifetime.Cancel();

    /// <summary>
    /// Exactly one member is non-null in every returned value: Code on success, Error otherwise.
    /// </summary>
    internal sealed record Result(string? Code, string? Error);
}
