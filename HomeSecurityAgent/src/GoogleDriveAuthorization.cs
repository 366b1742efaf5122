/*
 * Runs a desktop OAuth authorization-code flow with PKCE against Google and stores the resulting
 * Drive credential. Authorize checks the installed-app client JSON and opens the consent URL in
 * the default browser, with a loopback redirect. It then accepts HTTP connections on that port
 * until one carries the matching state and a code. The code is exchanged at the token endpoint,
 * and the granted scope and refresh token are checked. Client id, secret and refresh token are
 * then serialized and passed to IntegrationCredentials.ConfigureDrive. With a folder given, picker
 * parameters narrow consent to that folder and the callback must confirm the same id.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HomeSecurity.Agent;

public static class GoogleDriveAuthorization
{
    public const string Scope = "https://www.googleapis.com/auth/drive.file";

    /// <summary>
    /// Unpadded base64url: 32 random bytes give 44 Base64 characters ending in one '=', so the
    /// result is 43 characters.
    /// </summary>
    private static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=')
        .Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The store is touched only by the single ConfigureDrive call at the end, so any failure
    /// before it leaves the stored credentials as they were.
    /// </summary>
    public static async Task Authorize(string clientJson, Guid integration, IntegrationCredentials store, CancellationToken cancellation, bool fullDrive = false, string? pickFolder = null)
    {
        if (pickFolder is not null)
        {
            GoogleDriveApi.ValidateId(pickFolder);
            // The picker parameters overwrite the scope with drive.file, so combining them with
            // fullDrive is rejected up front.
            if (fullDrive) throw new ArgumentException("Picker requires drive.file only.");
        }
        // Client files over 16 KiB (16,384 bytes) are rejected before they are read or parsed.
        if (new FileInfo(clientJson).Length > 16 * 1024) throw new DriveFailure("OAUTH_CLIENT_FILE_INVALID", true);
        using var config = JsonDocument.Parse(await File.ReadAllBytesAsync(clientJson, cancellation));
        // Requires a root object with an "installed" object holding string client_id and
        // client_secret; any other shape fails with the same code.
        if (config.RootElement.ValueKind != JsonValueKind.Object ||
            !config.RootElement.TryGetProperty("installed", out var client) ||
            client.ValueKind != JsonValueKind.Object ||
            !client.TryGetProperty("client_id", out var idProperty) || idProperty.ValueKind != JsonValueKind.String ||
            !client.TryGetProperty("client_secret", out var secretProperty) || secretProperty.ValueKind != JsonValueKind.String)
            throw new DriveFailure("OAUTH_CLIENT_FILE_INVALID", true);
        var clientId = idProperty.GetString()!;
        var clientSecret = secretProperty.GetString()!;
        if (!clientId.EndsWith(".apps.googleusercontent.com", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(clientSecret))
            throw new DriveFailure("OAUTH_CLIENT_FILE_INVALID", true);

        // Verifier and state are independent 43-character random values; only the SHA-256
        // challenge of the verifier goes to the browser, and the verifier itself is sent only in
        // the token exchange (PKCE S256).
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var state = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The browser round trip, callback wait and token exchange together get at most five
        // minutes.
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        var ct = timeout.Token;
        // Port 0 lets the OS pick a free loopback port; that port forms the redirect URI, which
        // the token exchange must repeat exactly.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var redirect = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            var requestedScope = fullDrive ? "https://www.googleapis.com/auth/drive" : Scope;
            var query = new Dictionary<string, string>
            {
                ["client_id"] = clientId, ["redirect_uri"] = redirect, ["response_type"] = "code",
                ["scope"] = requestedScope, ["code_challenge"] = challenge, ["code_challenge_method"] = "S256",
                ["state"] = state, ["access_type"] = "offline", ["prompt"] = "consent"
            };
            if (pickFolder is not null) AddPickerParameters(query, pickFolder);
            // Every key and value is percent-encoded; UseShellExecute opens the URL with the
            // system's default browser.
            Process.Start(new ProcessStartInfo(
                "https://accounts.google.com/o/oauth2/v2/auth?" + string.Join("&", query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)))) { UseShellExecute = true });
            string? code = null;
            while (code is null)
            {
                // Connections are handled one at a time; any stray or malformed request is dropped
                // and the loop waits for the next until the overall timeout ends the wait.
                using var connection = await listener.AcceptTcpClientAsync(ct);
                using var stream = connection.GetStream();
                using var connectionLimit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each connection gets five seconds and at most 8192 bytes to deliver its request
                // headers.
                connectionLimit.CancelAfter(TimeSpan.FromSeconds(5));
                var bytes = new byte[8192];
                var used = 0;
                try
                {
                    while (used < bytes.Length)
                    {
                        var read = await stream.ReadAsync(bytes.AsMemory(used), connectionLimit.Token);
                        if (read == 0) break;
                        used += read;
                        // Stops at the blank line ending the headers; a request body is never
                        // read.
                        if (Encoding.ASCII.GetString(bytes, 0, used).Contains("\r\n\r\n", StringComparison.Ordinal)) break;
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { continue; }
                var request = Encoding.ASCII.GetString(bytes, 0, used).Split("\r\n")[0].Split(' ');
                // Only a three-part GET request line whose target starts with "/?", such as "GET
                // /?state=..&code=.. HTTP/1.1", is considered.
                if (request.Length != 3 || request[0] != "GET" || !request[1].StartsWith("/?", StringComparison.Ordinal)) continue;
                var values = new Dictionary<string, string>();
                var malformed = false;
                foreach (var pair in request[1][2..].Split('&'))
                {
                    var keyValue = pair.Split('=', 2);
                    // A duplicate or value-less query parameter makes the request malformed, so it
                    // is skipped rather than letting a later value shadow an earlier one.
                    if (keyValue.Length != 2 || !values.TryAdd(Uri.UnescapeDataString(keyValue[0]),
                        Uri.UnescapeDataString(keyValue[1].Replace('+', ' '))))
                        malformed = true;
                }
                if (malformed) continue;
                // A callback without exactly the state generated above gets no reply and is
                // ignored.
                if (!values.TryGetValue("state", out var received) || received != state) continue;
                var body = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\nCache-Control: no-store\r\nConnection: close\r\n\r\nHOME SECURITY: mozna zamknac te karte. Wynik autoryzacji pojawi sie w programie.");
                // The browser gets its plain-text reply before the outcome is judged, so a page
                // appears even when consent was denied.
                await stream.WriteAsync(body, ct);
                if (values.ContainsKey("error")) throw new DriveFailure("OAUTH_CONSENT_DENIED", true);
                // In picker mode the picked_file_ids value must equal the requested folder id,
                // otherwise the flow fails.
                if (pickFolder is not null) ValidatePickedFolder(values.GetValueOrDefault("picked_file_ids"), pickFolder);
                if (!values.TryGetValue("code", out code) || string.IsNullOrWhiteSpace(code)) throw new DriveFailure("OAUTH_CALLBACK_INVALID", true);
            }

            // Redirects are not followed, so a 3xx from the token endpoint fails the success check
            // below.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(60) };
            using var response = await http.PostAsync("https://oauth2.googleapis.com/token", new FormUrlEncodedContent(
                new Dictionary<string, string>
                {
                    ["client_id"] = clientId, ["client_secret"] = clientSecret, ["code"] = code,
                    ["code_verifier"] = verifier, ["redirect_uri"] = redirect, ["grant_type"] = "authorization_code"
                }), ct);
            if (!response.IsSuccessStatusCode) throw new DriveFailure("OAUTH_EXCHANGE_FAILED", true);
            using var document = await GoogleDriveApi.ReadJson(response, ct);
            // The space-separated granted scopes must include the requested one; a missing scope
            // or refresh_token property makes GetProperty throw.
            if (!(document.RootElement.GetProperty("scope").GetString() ?? "").Split(' ').Contains(requestedScope))
                throw new DriveFailure("OAUTH_SCOPE_NOT_GRANTED", true);
            var refreshToken = document.RootElement.GetProperty("refresh_token").GetString();
            if (string.IsNullOrWhiteSpace(refreshToken)) throw new DriveFailure("OAUTH_REFRESH_TOKEN_MISSING", true);
            var credential = JsonSerializer.SerializeToUtf8Bytes(new DriveCredential(clientId, clientSecret, refreshToken));
            // The serialized credential is zeroed whether ConfigureDrive returns or throws.
            try { store.ConfigureDrive(integration, credential); }
            finally { CryptographicOperations.ZeroMemory(credential); }
        }
        finally { listener.Stop(); }
    }

    internal static void AddPickerParameters(Dictionary<string, string> query, string folder)
    {
        GoogleDriveApi.ValidateId(folder);
        // Forces the drive.file scope and single, folder-only selection, pre-filled with the given
        // folder id.
        query["scope"] = Scope;
        query["include_granted_scopes"] = "false";
        query["trigger_onepick"] = "true";
        query["prompt"] = "consent";
        query["allow_multiple"] = "false";
        query["allow_folder_selection"] = "true";
        query["mimetypes"] = "application/vnd.google-apps.folder";
        query["file_ids"] = folder;
    }

    internal static void ValidatePickedFolder(string? picked, string expected)
    {
        GoogleDriveApi.ValidateId(expected);
        // A null value also fails, as does any difference in case, because the comparison is
        // ordinal.
        if (picked != expected) throw new DriveFailure("PICKER_FOLDER_NOT_CONFIRMED", true);
    }
}
