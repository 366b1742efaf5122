/*
 * Uploads a local file into a Google Drive folder using the resumable upload protocol, authorised
 * by OAuth access tokens obtained from stored refresh credentials. Every Drive call goes through
 * Send, which gets a cached or fresh token from AccessToken and retries once after a 401. Upload
 * checks the folder, skips the work when Confirm finds the file already in place, resumes a saved
 * session or opens a new one, then sends 8 MiB chunks and confirms the result. Session URIs
 * persist per job in an optional SecretStore. Errors surface as DriveFailure codes with two
 * boolean flags.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace HomeSecurity.Agent;

public sealed class GoogleDriveApi : IDisposable
{
    private readonly HttpClient http;
    private readonly IntegrationCredentials credentials;
    private readonly SecretStore? sessions;
    /// <summary>
    /// Cached access tokens per integration; an entry is reused only while its revision equals
    /// credentials.DriveRevision and its expiry lies in the future.
    /// </summary>
    private readonly Dictionary<Guid, (string Revision, string Token, DateTimeOffset Expires)> tokens = [];

    public GoogleDriveApi(IntegrationCredentials credentials, HttpMessageHandler? handler = null, string? sessionDirectory = null)
    {
        this.credentials = credentials;
        // Without a session directory, LoadSession always returns null and SaveSession does
        // nothing, so every upload that is not already confirmed opens a new session.
        sessions = sessionDirectory is null ? null : new(sessionDirectory);
        // Redirects are not followed, so 308 progress replies and the session Location header
        // reach this code instead of being chased by the handler.
        http = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            // The timeout applies to each request, including 8 MiB chunk PUTs. The buffer cap
            // matches ReadJson's 64 KiB limit for bodies buffered by Send.
            Timeout = TimeSpan.FromSeconds(60),
            MaxResponseContentBufferSize = 64 * 1024,
        };
    }

    public void Dispose()
    {
        tokens.Clear();
        http.Dispose();
    }

    /// <summary>
    /// On a cache miss, resolves the credential bytes, exchanges the refresh token at the token
    /// endpoint and caches the result with its lifetime cut by 60 seconds. For example, expires_in
    /// 3600 caches for 3540 s, while expires_in 30 gives max(0, -30) = 0, so the next call
    /// refreshes again.
    /// </summary>
    private async Task<string> AccessToken(Guid integration, CancellationToken ct)
    {
        // The revision is read first, so a changed credential makes the cached token miss on the
        // next call.
        var revision = credentials.DriveRevision(integration);
        if (tokens.TryGetValue(integration, out var cached) && cached.Revision == revision && cached.Expires > DateTimeOffset.UtcNow)
        {
            return cached.Token;
        }

        var bytes = credentials.ResolveDrive(integration);
        try
        {
            var secret = JsonSerializer.Deserialize<DriveCredential>(bytes)
                ?? throw new DriveFailure("SECRET_FORMAT", true, false);
            using var response = await http.PostAsync(
                "https://oauth2.googleapis.com/token",
                new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["client_id"] = secret.ClientId,
                    ["client_secret"] = secret.ClientSecret,
                    ["refresh_token"] = secret.RefreshToken,
                    ["grant_type"] = "refresh_token",
                }),
                ct);
            // Checked before Ensure, which would otherwise report a 400 as GOOGLE_HTTP_400.
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
            {
                throw new DriveFailure("GOOGLE_REAUTH_REQUIRED", true, false);
            }

            await Ensure(response, ct);
            using var document = await ReadJson(response, ct);
            var token = document.RootElement.GetProperty("access_token").GetString()
                ?? throw new DriveFailure("TOKEN_RESPONSE_INVALID", true, false);
            var seconds = document.RootElement.GetProperty("expires_in").GetInt32();
            // Lifetimes outside 1 to 86400 seconds are rejected, not cached.
            if (seconds is <= 0 or > 86400)
            {
                throw new DriveFailure("TOKEN_RESPONSE_INVALID", true, false);
            }
            tokens[integration] = (revision, token, DateTimeOffset.UtcNow.AddSeconds(Math.Max(0, seconds - 60)));
            return token;
        }
        catch (JsonException)
        {
            throw new DriveFailure("SECRET_FORMAT", true, false);
        }
        finally
        {
            // The raw credential bytes are zeroed whether the exchange succeeds or throws.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Takes a factory because a request message cannot be sent twice, so each attempt builds a new
    /// one. On the first 401 the cached token is dropped, which forces AccessToken to refresh. A
    /// second 401 ends with GOOGLE_REAUTH_REQUIRED. The caller owns and disposes the returned
    /// response.
    /// </summary>
    private async Task<HttpResponseMessage> Send(Guid integration, Func<HttpRequestMessage> factory, CancellationToken ct)
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var token = await AccessToken(integration, ct);
            using var request = factory();
            request.Headers.Authorization = new("Bearer", token);
            // ResponseContentRead buffers the whole body here, bounded by
            // MaxResponseContentBufferSize.
            var response = await http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
            if (response.StatusCode != HttpStatusCode.Unauthorized)
            {
                return response;
            }
            tokens.Remove(integration);
            response.Dispose();
        }
        throw new DriveFailure("GOOGLE_REAUTH_REQUIRED", true, false);
    }

    /// <summary>
    /// Maps a non-success status to a DriveFailure. For example, 404 gives GOOGLE_HTTP_404 with
    /// flags (true, false), and 503 gives GOOGLE_HTTP_503 with (false, true). A 403 is told apart
    /// by its error reasons.
    /// </summary>
    internal static async Task Ensure(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new DriveFailure("GOOGLE_REAUTH_REQUIRED", true, false);
        }
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            var retry = false;
            // A body that cannot be parsed leaves retry false, giving GOOGLE_PERMISSION_OR_QUOTA.
            // A RESPONSE_TOO_LARGE failure from ReadJson is not caught and passes through.
            try
            {
                using var document = await ReadJson(response, ct);
                retry = document.RootElement.GetProperty("error").GetProperty("errors")
                    .EnumerateArray().Any(e => e.GetProperty("reason").GetString() is "rateLimitExceeded" or "userRateLimitExceeded");
            }
            catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException) { }
            throw new DriveFailure(retry ? "GOOGLE_RATE_LIMIT" : "GOOGLE_PERMISSION_OR_QUOTA", !retry, retry);
        }
        throw new DriveFailure($"GOOGLE_HTTP_{(int)response.StatusCode}", response.StatusCode == HttpStatusCode.NotFound,
            response.StatusCode >= HttpStatusCode.InternalServerError || response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.Conflict or (HttpStatusCode)429);
    }

    /// <summary>
    /// Copies the body in 4 KiB reads and fails once the total would pass 65536 bytes. A body of
    /// exactly 64 KiB parses, while 65537 bytes throws. Callers must dispose the returned document.
    /// </summary>
    internal static async Task<JsonDocument> ReadJson(HttpResponseMessage response, CancellationToken ct)
    {
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct)) > 0)
        {
            if (buffer.Length + read > 64 * 1024)
            {
                throw new DriveFailure("RESPONSE_TOO_LARGE", false, false);
            }
            buffer.Write(chunk, 0, read);
        }
        return JsonDocument.Parse(buffer.ToArray());
    }

    /// <summary>
    /// Allows 1 to 200 ASCII letters, digits, '-' or '_', so an id placed into a Drive URL path
    /// cannot add path segments or query text. It returns the input so it can be used inline.
    /// </summary>
    public static string ValidateId(string id)
    {
        if (id.Length is < 1 or > 200 || id.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
        {
            throw new ArgumentException("Invalid Google resource ID.");
        }
        return id;
    }

    /// <summary>
    /// Requires a folder MIME type, not trashed, with canAddChildren true. Anything else is
    /// FOLDER_NOT_WRITABLE. supportsAllDrives lets shared-drive folders pass.
    /// </summary>
    public async Task ValidateFolder(Guid integration, string folder, CancellationToken ct)
    {
        ValidateId(folder);
        using var response = await Send(integration, () => new(HttpMethod.Get,
            $"https://www.googleapis.com/drive/v3/files/{folder}?fields=id,mimeType,trashed,capabilities(canAddChildren)&supportsAllDrives=true"), ct);
        await Ensure(response, ct);
        using var document = await ReadJson(response, ct);
        var root = document.RootElement;
        if (root.GetProperty("mimeType").GetString() != "application/vnd.google-apps.folder"
            || root.GetProperty("trashed").GetBoolean()
            || !root.GetProperty("capabilities").GetProperty("canAddChildren").GetBoolean())
        {
            throw new DriveFailure("FOLDER_NOT_WRITABLE", true, false);
        }
    }

    /// <summary>
    /// Reserves one Drive file id, validated before it is returned.
    /// </summary>
    public async Task<string> GenerateId(Guid integration, CancellationToken ct)
    {
        using var response = await Send(integration, () => new(HttpMethod.Get,
            "https://www.googleapis.com/drive/v3/files/generateIds?count=1&space=drive&type=files"), ct);
        await Ensure(response, ct);
        using var document = await ReadJson(response, ct);
        return ValidateId(document.RootElement.GetProperty("ids")[0].GetString()!);
    }

    /// <summary>
    /// Returns false when the id does not exist. Returns true only when the id, size, MD5, parent
    /// folder and job marker all match and the file is not trashed. Any other existing file throws
    /// REMOTE_CONTENT_CONFLICT.
    /// </summary>
    public async Task<bool> Confirm(DriveUpload job, CancellationToken ct)
    {
        using var response = await Send(job.IntegrationId, () => new(HttpMethod.Get,
            $"https://www.googleapis.com/drive/v3/files/{ValidateId(job.RemoteId)}?fields=id,size,md5Checksum,parents,trashed,appProperties&supportsAllDrives=true"), ct);
        // A 404 is handled before Ensure, which would turn it into GOOGLE_HTTP_404.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
        await Ensure(response, ct);
        using var document = await ReadJson(response, ct);
        var root = document.RootElement;
        // Drive returns size as a string, so it is compared with the invariant decimal form of
        // job.Size. MD5 ignores case. The marker is the job id in "N" format, set when the session
        // is created.
        if (root.GetProperty("id").GetString() != job.RemoteId || root.GetProperty("trashed").GetBoolean()
            || root.GetProperty("size").GetString() != job.Size.ToString(System.Globalization.CultureInfo.InvariantCulture)
            || !string.Equals(root.GetProperty("md5Checksum").GetString(), job.Md5, StringComparison.OrdinalIgnoreCase)
            || !root.GetProperty("parents").EnumerateArray().Any(p => p.GetString() == job.FolderId)
            || root.GetProperty("appProperties").GetProperty("homeSecurityJob").GetString() != job.Id.ToString("N"))
        {
            throw new DriveFailure("REMOTE_CONTENT_CONFLICT", true, false);
        }
        return true;
    }

    private static Uri ValidateSession(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "https"
            || uri.Host != "www.googleapis.com" || uri.Port != 443 || !uri.AbsolutePath.StartsWith("/upload/drive/", StringComparison.Ordinal)
            || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0)
        {
            throw new DriveFailure("UPLOAD_LOCATION_REJECTED", false, false);
        }
        return uri;
    }

    /// <summary>
    /// Reads the saved record for this job id and rejects it with SESSION_BINDING_INVALID if it was
    /// stored for another integration or remote id. Crypto, JSON and IO errors become
    /// SESSION_UNREADABLE. DriveFailures raised inside pass through unchanged.
    /// </summary>
    private Uri? LoadSession(DriveUpload job)
    {
        byte[]? bytes = null;
        try
        {
            bytes = sessions?.Read(job.Id.ToString("N"));
            if (bytes is null)
            {
                return null;
            }
            var saved = JsonSerializer.Deserialize<SavedSession>(bytes)!;
            if (saved.IntegrationId != job.IntegrationId || saved.RemoteId != job.RemoteId)
            {
                throw new DriveFailure("SESSION_BINDING_INVALID", true, false);
            }
            return ValidateSession(saved.Uri);
        }
        catch (Exception error) when (error is CryptographicException or JsonException or IOException)
        {
            throw new DriveFailure("SESSION_UNREADABLE", true, false);
        }
        finally
        {
            if (bytes is not null)
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
    }

    /// <summary>
    /// Stores the session bound to the integration and remote id so LoadSession can check the
    /// binding. The serialized bytes are zeroed afterwards.
    /// </summary>
    private void SaveSession(DriveUpload job, Uri session)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new SavedSession(job.IntegrationId, job.RemoteId, session.AbsoluteUri));
        try { sessions?.Save(job.Id.ToString("N"), bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private sealed record SavedSession(Guid IntegrationId, string RemoteId, string Uri);

    /// <summary>
    /// Turns a Range header "bytes=0-N" into the next offset N+1. For example, "bytes=0-8388607"
    /// with total 20000000 gives 8388608. No header means nothing is stored yet, so the result is
    /// 0. Other forms, or N at or beyond total, throw UPLOAD_PROGRESS_INVALID.
    /// </summary>
    private static long Offset(HttpResponseMessage response, long total)
    {
        var ranges = response.Headers.TryGetValues("Range", out var values) ? values.SingleOrDefault() : null;
        if (ranges is null)
        {
            return 0;
        }
        if (!ranges.StartsWith("bytes=0-", StringComparison.Ordinal) || !long.TryParse(ranges.AsSpan(8), out var bytes) || bytes < 0 || bytes >= total)
        {
            throw new DriveFailure("UPLOAD_PROGRESS_INVALID", false, true);
        }
        return bytes + 1;
    }

    public async Task<long?> AcknowledgedBytes(DriveUpload job, CancellationToken ct)
    {
        var session = LoadSession(job);
        if (session is null)
        {
            return null;
        }
        using var response = await Send(job.IntegrationId, () =>
        {
            var request = new HttpRequestMessage(HttpMethod.Put, session) { Content = new ByteArrayContent([]) };
            request.Content.Headers.TryAddWithoutValidation("Content-Range", $"bytes */{job.Size}");
            return request;
        }, ct);
        if (response.StatusCode == HttpStatusCode.PermanentRedirect)
        {
            return Offset(response, job.Size);
        }
        if (response.IsSuccessStatusCode)
        {
            return job.Size;
        }
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        await Ensure(response, ct);
        return null;
    }

    /// <summary>
    /// Order matters: check the folder, then Confirm, since an earlier attempt may already have
    /// finished, then resume or create a session, send the chunks and confirm again. The file must
    /// be seekable, because its Position is set for each chunk. renew is called before each chunk
    /// and before the final check.
    /// </summary>
    public async Task Upload(DriveUpload job, FileStream file, Action renew, CancellationToken ct)
    {
        await ValidateFolder(job.IntegrationId, job.FolderId, ct);
        renew();
        if (await Confirm(job, ct))
        {
            return;
        }
        var session = LoadSession(job);
        long offset = 0;
        if (session is not null)
        {
            using var status = await Send(job.IntegrationId, () =>
            {
                var request = new HttpRequestMessage(HttpMethod.Put, session) { Content = new ByteArrayContent([]) };
                request.Content.Headers.TryAddWithoutValidation("Content-Range", $"bytes */{job.Size}");
                return request;
            }, ct);
            // The session reports completion, but the file does not yet match, so the job stays
            // pending instead of re-uploading.
            if (status.IsSuccessStatusCode)
            {
                if (await Confirm(job, ct))
                {
                    return;
                }
                throw new DriveFailure("UPLOAD_CONFIRMATION_PENDING", false, true);
            }
            if (status.StatusCode == HttpStatusCode.PermanentRedirect)
            {
                offset = Offset(status, job.Size);
            }
            else if (status.StatusCode == HttpStatusCode.NotFound)
            {
                // A 404 means the session is gone, so a new one is opened and sending starts from
                // offset 0.
                session = null;
            }
            else
            {
                await Ensure(status, ct);
            }
        }
        if (session is null)
        {
            using var status = await Send(job.IntegrationId, () =>
            {
                // Creates the session with the reserved id, name, parent and job marker that
                // Confirm later checks. The X-Upload headers declare the type and total length.
                var request = new HttpRequestMessage(HttpMethod.Post, "https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable&supportsAllDrives=true")
                {
                    Content = JsonContent.Create(new
                    {
                        id = job.RemoteId,
                        name = job.Name,
                        parents = new[] { job.FolderId },
                        appProperties = new { homeSecurityJob = job.Id.ToString("N") },
                    }),
                };
                request.Headers.TryAddWithoutValidation("X-Upload-Content-Type", "application/octet-stream");
                request.Headers.TryAddWithoutValidation("X-Upload-Content-Length", job.Size.ToString(System.Globalization.CultureInfo.InvariantCulture));
                return request;
            }, ct);
            await Ensure(status, ct);
            // The session is validated and saved before any bytes are sent, so a later attempt can
            // resume it.
            session = ValidateSession(status.Headers.Location?.ToString() ?? "");
            SaveSession(job, session);
        }

        // One 8 MiB buffer is reused for every chunk.
        var buffer = new byte[8 * 1024 * 1024];
        while (offset < job.Size)
        {
            renew();
            // The file is repositioned on every pass because the server may keep fewer bytes than
            // were sent. For example, with a size of 20000000 the chunks cover 0-8388607 and
            // 8388608-16777215, and the final count is 3222784.
            file.Position = offset;
            var count = (int)Math.Min(buffer.Length, job.Size - offset);
            await file.ReadExactlyAsync(buffer.AsMemory(0, count), ct);
            // The factory captures buffer, count and offset, so a retry after a 401 resends the
            // same bytes.
            using var chunk = await Send(job.IntegrationId, () =>
            {
                var request = new HttpRequestMessage(HttpMethod.Put, session)
                {
                    Content = new ByteArrayContent(buffer, 0, count),
                };
                request.Content.Headers.ContentType = new("application/octet-stream");
                request.Content.Headers.ContentRange = new(offset, offset + count - 1, job.Size);
                return request;
            }, ct);
            if (chunk.StatusCode == HttpStatusCode.PermanentRedirect)
            {
                var received = Offset(chunk, job.Size);
                // Progress must move forward and stay within this chunk. Otherwise the reply is
                // treated as invalid.
                if (received <= offset || received > offset + count)
                {
                    throw new DriveFailure("UPLOAD_PROGRESS_INVALID", false, true);
                }
                offset = received;
                continue;
            }
            // Any non-308 reply ends the loop: a success means the upload finished, and errors
            // throw here.
            await Ensure(chunk, ct);
            break;
        }
        renew();
        // The final check verifies size and MD5. A mismatch throws REMOTE_CONTENT_CONFLICT from
        // Confirm, and a missing file leaves the job pending.
        if (!await Confirm(job, ct))
        {
            throw new DriveFailure("UPLOAD_CONFIRMATION_PENDING", false, true);
        }
    }
}
