/*
 * Tests the Drive client's rules in process, with a fake HTTP handler playing Google's token and
 * Drive endpoints. They cover how HTTP failures map to blocked or retry, token caching per
 * credential revision, the checks on resumable upload sessions, the queue's backoff and leases,
 * and the authorization checks. Drive builds a temporary database, credential store and upload
 * queue that share one folder. GoogleDriveApi and DriveUploadWorker are built on top of it per
 * test. The last test puts a scripted xdg-open first on PATH to play the browser during the OAuth
 * callback.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using HomeSecurity.Agent;
using Xunit;

namespace HomeSecurity.Tests;

public class DriveRuleTests
{
    /// <summary>
    /// Answers every request with the given function and records its method and path, so tests can
    /// count calls such as token refreshes.
    /// </summary>
    private sealed class FakeGoogle(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<string> Requests { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.Method + " " + request.RequestUri!.AbsolutePath);
            return Task.FromResult(answer(request));
        }
    }

    /// <summary>
    /// Builds a response whose body is the object serialized as UTF-8 JSON.
    /// </summary>
    private static HttpResponseMessage Json(HttpStatusCode status, object body) => new(status) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
    /// <summary>
    /// The token endpoint's reply: an access token valid for an hour.
    /// </summary>
    private static HttpResponseMessage Token() => Json(HttpStatusCode.OK, new { access_token = "token", expires_in = 3600 });

    /// <summary>
    /// Holds one integration with a stored Drive credential, plus a queue over the same database,
    /// all inside a temporary folder that Dispose deletes.
    /// </summary>
    private sealed class Drive : IDisposable
    {
        public readonly TempDir Dir = new();
        public readonly Guid Integration = Guid.NewGuid();
        public readonly IntegrationCredentials Credentials;
        public readonly DriveUploadQueue Queue;
        public Drive()
        {
            var database = new AgentDatabase(Dir.Path);
            Credentials = new IntegrationCredentials(database, Dir.File("secrets"));
            Configure();
            Queue = new DriveUploadQueue(database);
        }
        /// <summary>
        /// Writes the credential again;
        /// AccessTokenIsCachedPerCredentialRevisionAndRefreshedAfter401 calls it a second time to
        /// change the stored revision.
        /// </summary>
        public void Configure() => Credentials.ConfigureDrive(Integration, JsonSerializer.SerializeToUtf8Bytes(new DriveCredential("id.apps.googleusercontent.com", "secret", "refresh")));
        /// <summary>
        /// Writes a zero-filled .mp4 of the given size under a unique name and returns its path.
        /// </summary>
        public string File(int size) { var path = Dir.File(Guid.NewGuid().ToString("N") + ".mp4"); System.IO.File.WriteAllBytes(path, new byte[size]); return path; }
        public void Dispose() => Dir.Dispose();
    }

    /// <summary>
    /// Each row gives status, body, expected code, blocked and retry. For example, a 403 with
    /// reason userRateLimitExceeded retries, while a 403 for quota or with an unparsable body
    /// blocks. 404 and 401 block, 502 and 429 retry, and 400 does neither.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Forbidden, "{\"error\":{\"errors\":[{\"reason\":\"userRateLimitExceeded\"}]}}", "GOOGLE_RATE_LIMIT", false, true)]
    [InlineData(HttpStatusCode.Forbidden, "{\"error\":{\"errors\":[{\"reason\":\"storageQuotaExceeded\"}]}}", "GOOGLE_PERMISSION_OR_QUOTA", true, false)]
    [InlineData(HttpStatusCode.Forbidden, "not json", "GOOGLE_PERMISSION_OR_QUOTA", true, false)]
    [InlineData(HttpStatusCode.NotFound, "", "GOOGLE_HTTP_404", true, false)]
    [InlineData(HttpStatusCode.BadGateway, "", "GOOGLE_HTTP_502", false, true)]
    [InlineData((HttpStatusCode)429, "", "GOOGLE_HTTP_429", false, true)]
    [InlineData(HttpStatusCode.BadRequest, "", "GOOGLE_HTTP_400", false, false)]
    [InlineData(HttpStatusCode.Unauthorized, "", "GOOGLE_REAUTH_REQUIRED", true, false)]
    public async Task GoogleErrorsMapToBlockedOrRetry(HttpStatusCode status, string body, string code, bool blocked, bool retry)
    {
        // Ensure is called on the raw response and must throw a DriveFailure for each status here.
        var failure = await Assert.ThrowsAsync<DriveFailure>(() => GoogleDriveApi.Ensure(new HttpResponseMessage(status) { Content = new StringContent(body) }, default));
        Assert.Equal((code, blocked, retry), (failure.Code, failure.Blocked, failure.Retry));
    }

    [Fact]
    public async Task AccessTokenIsCachedPerCredentialRevisionAndRefreshedAfter401()
    {
        using var drive = new Drive();
        var unauthorizedOnce = false;
        // Token requests always succeed. While unauthorizedOnce is true, the next Drive request
        // resets it to false and returns 401, so only one 401 is sent.
        var google = new FakeGoogle(request => request.RequestUri!.Host == "oauth2.googleapis.com" ? Token()
            : unauthorizedOnce && !(unauthorizedOnce = false) ? new HttpResponseMessage(HttpStatusCode.Unauthorized)
            : Json(HttpStatusCode.OK, new { ids = new[] { "generated1" } }));
        using var api = new GoogleDriveApi(drive.Credentials, google);
        int Tokens() => google.Requests.Count(r => r == "POST /token");
        // The first call fetches a token (1); the second reuses it, so the count stays 1.
        Assert.Equal("generated1", await api.GenerateId(drive.Integration, default));
        await api.GenerateId(drive.Integration, default);
        Assert.Equal(1, Tokens());
        // Rewriting the credential makes the cached token stale, so the next call fetches a second
        // token.
        drive.Configure();
        await api.GenerateId(drive.Integration, default);
        Assert.Equal(2, Tokens());
        // A 401 on a Drive call makes the client fetch a third token.
        unauthorizedOnce = true;
        await api.GenerateId(drive.Integration, default);
        Assert.Equal(3, Tokens());
    }

    [Theory]
    [InlineData("bytes=0-100", "UPLOAD_PROGRESS_INVALID")]
    [InlineData(null, "UPLOAD_PROGRESS_INVALID")]
    [InlineData("elsewhere", "UPLOAD_LOCATION_REJECTED")]
    public async Task UploadRefusesProgressOutsideTheChunkAndForeignSessions(string? range, string code)
    {
        using var drive = new Drive();
        // Serves generateIds and a writable folder, and answers the session POST with a Location.
        // The host is foreign when range is "elsewhere". Any PUT gets a 308 whose Range header is
        // the row's value, or no header when it is null.
        var google = new FakeGoogle(request => request.RequestUri!.Host == "oauth2.googleapis.com" ? Token() : (request.Method.Method, request.RequestUri.AbsolutePath) switch
        {
            ("GET", "/drive/v3/files/generateIds") => Json(HttpStatusCode.OK, new { ids = new[] { "remote1" } }),
            ("GET", "/drive/v3/files/folder123456") => Json(HttpStatusCode.OK, new { mimeType = "application/vnd.google-apps.folder", trashed = false, capabilities = new { canAddChildren = true } }),
            ("GET", _) => new HttpResponseMessage(HttpStatusCode.NotFound),
            ("POST", _) => new HttpResponseMessage(HttpStatusCode.OK) { Headers = { Location = new Uri(range == "elsewhere" ? "https://uploads.example/upload/drive/v3/files?id=1" : "https://www.googleapis.com/upload/drive/v3/files?upload_id=1") } },
            _ => range is null ? new HttpResponseMessage((HttpStatusCode)308) : new HttpResponseMessage((HttpStatusCode)308) { Headers = { { "Range", range } } }
        });
        // The file is 100 bytes, so the acknowledged range may reach byte 99 at most;
        // "bytes=0-100" claims one byte more.
        var job = drive.Queue.Enqueue(drive.Integration, drive.File(100), "folder123456");
        using var api = new GoogleDriveApi(drive.Credentials, google, drive.Dir.File("sessions"));
        // RunOne returns true when it took a job; the failure is recorded on the job instead of
        // being thrown.
        Assert.True(await new DriveUploadWorker(drive.Queue, api).RunOne());
        // The failure code is read from the job's stored details.
        Assert.Equal(code, JsonSerializer.SerializeToElement(drive.Queue.Details(job)).GetProperty("code").GetString());
    }

    [Fact]
    public async Task SavedSessionServesOnlyItsOwnJob()
    {
        using var drive = new Drive();
        // A PUT whose Content-Range carries a byte range is an upload and gets 503. A PUT without
        // one is a status query and gets 308 with bytes 0-9 acknowledged.
        var google = new FakeGoogle(request => request.RequestUri!.Host == "oauth2.googleapis.com" ? Token() : (request.Method.Method, request.RequestUri.AbsolutePath) switch
        {
            ("GET", "/drive/v3/files/folder123456") => Json(HttpStatusCode.OK, new { mimeType = "application/vnd.google-apps.folder", trashed = false, capabilities = new { canAddChildren = true } }),
            ("GET", _) => new HttpResponseMessage(HttpStatusCode.NotFound),
            ("POST", _) => new HttpResponseMessage(HttpStatusCode.OK) { Headers = { Location = new Uri("https://www.googleapis.com/upload/drive/v3/files?upload_id=1") } },
            _ => request.Content!.Headers.ContentRange?.HasRange == true ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) : new HttpResponseMessage((HttpStatusCode)308) { Headers = { { "Range", "bytes=0-9" } } }
        });
        drive.Queue.Enqueue(drive.Integration, drive.File(100), "folder123456");
        // Claims the queued job by hand and reserves remote id "remote1", the id the saved session
        // is bound to.
        var job = drive.Queue.ReserveRemoteId(drive.Queue.Claim(DateTimeOffset.UtcNow)!, "remote1");
        using var api = new GoogleDriveApi(drive.Credentials, google, drive.Dir.File("sessions"));
        using (var file = DriveUploadQueue.OpenInput(job.Path))
            Assert.Equal("GOOGLE_HTTP_503", (await Assert.ThrowsAsync<DriveFailure>(() => api.Upload(job, file, () => { }, default))).Code);
        // Asking the saved session for progress returns 10, the count of bytes 0 through 9.
        Assert.Equal(10, await api.AcknowledgedBytes(job, default));
        // The same job under another remote id may not reuse that session and is refused with
        // SESSION_BINDING_INVALID.
        Assert.Equal("SESSION_BINDING_INVALID", (await Assert.ThrowsAsync<DriveFailure>(() => api.AcknowledgedBytes(job with { RemoteId = "remote2" }, default))).Code);
    }

    [Fact]
    public void QueueBacksOffRetriesAndRefusesALostLease()
    {
        using var drive = new Drive();
        var id = drive.Queue.Enqueue(drive.Integration, drive.File(10), "folder123456");
        var now = DateTimeOffset.UtcNow;
        var first = drive.Queue.Claim(now)!;
        // A retryable failure puts the job into retry_wait instead of failing it.
        drive.Queue.Finish(first, new DriveFailure("NETWORK_OR_TIMEOUT", retry: true));
        Assert.Equal("retry_wait", drive.Queue.Status(id));
        // Nine seconds after the failure the job is still waiting; by fifteen seconds it can be
        // claimed again, as attempt 2.
        Assert.Null(drive.Queue.Claim(now.AddSeconds(9)));
        var second = drive.Queue.Claim(now.AddSeconds(15))!;
        Assert.Equal(2, second.Attempts);
        // Six minutes on, the second claim was never finished, so the same job is claimed again as
        // attempt 3.
        var third = drive.Queue.Claim(now.AddMinutes(6))!;
        Assert.Equal((id, 3), (third.Id, third.Attempts));
        // Finishing the older claim after the job was claimed again fails with LEASE_LOST.
        Assert.Equal("LEASE_LOST", Assert.Throws<DriveFailure>(() => drive.Queue.Finish(second)).Code);
        // A failure marked blocked leaves the job in "blocked".
        drive.Queue.Finish(third, new DriveFailure("LOCAL_FILE_CHANGED", true));
        Assert.Equal("blocked", drive.Queue.Status(id));
        // A folder id containing a slash is refused when enqueuing.
        Assert.Throws<ArgumentException>(() => drive.Queue.Enqueue(drive.Integration, drive.File(10), "bad/folder"));
    }

    [Fact]
    public async Task AuthorizationChecksPickerAndClientFile()
    {
        // A picker answer that names another folder, or none, does not confirm the chosen folder.
        Assert.Equal("PICKER_FOLDER_NOT_CONFIRMED", Assert.Throws<DriveFailure>(() => GoogleDriveAuthorization.ValidatePickedFolder("otherFolder", "folder123456")).Code);
        Assert.Equal("PICKER_FOLDER_NOT_CONFIRMED", Assert.Throws<DriveFailure>(() => GoogleDriveAuthorization.ValidatePickedFolder(null, "folder123456")).Code);
        var query = new Dictionary<string, string> { ["scope"] = "https://www.googleapis.com/auth/drive" };
        // Overwrites the scope with GoogleDriveAuthorization.Scope and adds the picked folder id
        // and the one-pick flag.
        GoogleDriveAuthorization.AddPickerParameters(query, "folder123456");
        Assert.Equal((GoogleDriveAuthorization.Scope, "folder123456", "true"), (query["scope"], query["file_ids"], query["trigger_onepick"]));

        using var drive = new Drive();
        var client = drive.Dir.File("client.json");
        // A client id outside the googleusercontent form makes Authorize fail with
        // OAUTH_CLIENT_FILE_INVALID.
        File.WriteAllText(client, "{\"installed\":{\"client_id\":\"someone.example.com\",\"client_secret\":\"s\"}}");
        Assert.Equal("OAUTH_CLIENT_FILE_INVALID", (await Assert.ThrowsAsync<DriveFailure>(() => GoogleDriveAuthorization.Authorize(client, drive.Integration, drive.Credentials, default))).Code);
        // The same call with the extra flag and folder arguments throws ArgumentException instead.
        await Assert.ThrowsAsync<ArgumentException>(() => GoogleDriveAuthorization.Authorize(client, drive.Integration, drive.Credentials, default, true, "folder123456"));
    }

    [Fact]
    public async Task AuthorizationCallbackIgnoresAForeignStateAndStopsOnDenial()
    {
        using var drive = new Drive();
        var client = drive.Dir.File("client.json");
        File.WriteAllText(client, "{\"installed\":{\"client_id\":\"id.apps.googleusercontent.com\",\"client_secret\":\"secret\"}}");
        // A browser whose user first lands a stray callback, then denies consent.
        var browser = Path.Combine(drive.Dir.Path, "xdg-open");
        // Reads the state and redirect_uri from the authorization URL. It calls the callback
        // twice: first with an unknown state and a code, then with the real state and
        // access_denied. Errors from those calls are swallowed.
        File.WriteAllText(browser, "#!/usr/bin/env python3\nimport sys, urllib.parse, urllib.request\nq = dict(urllib.parse.parse_qsl(urllib.parse.urlsplit(sys.argv[1]).query))\n" +
            "for query in ('state=stray&code=x', 'state=' + urllib.parse.quote(q['state']) + '&error=access_denied'):\n" +
            "    try: urllib.request.urlopen(q['redirect_uri'] + '?' + query, timeout=5).read()\n    except Exception: pass\n");
        System.Diagnostics.Process.Start("chmod", "+x " + browser)!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the test folder first on PATH makes the scripted xdg-open run instead of the
        // system one.
        Environment.SetEnvironmentVariable("PATH", drive.Dir.Path + ":" + path);
        // The stray callback is ignored, and the denial ends Authorize with OAUTH_CONSENT_DENIED;
        // PATH is restored even if this fails.
        try { Assert.Equal("OAUTH_CONSENT_DENIED", (await Assert.ThrowsAsync<DriveFailure>(() => GoogleDriveAuthorization.Authorize(client, drive.Integration, drive.Credentials, default))).Code); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
