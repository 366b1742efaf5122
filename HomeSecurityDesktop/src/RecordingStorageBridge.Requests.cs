using System.Text.Json;
using HomeSecurity.Agent;
using Microsoft.Web.WebView2.Core;

namespace HomeSecurityDesktop;

// The page's storage requests and the background upload worker. A request is
// {type:"storage.<action>", id, ...}: state; policy {mode, integrationId, folderId};
// disconnect; begin {name, size, revision}; append {transfer, offset, data (base64)};
// complete {transfer}; abort {transfer}. Each is answered {type:"storage.result", id, result, error}.
internal sealed partial class RecordingStorageBridge
{
    private async void OnMessage(object? _, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var source = e.Source;
        var generation = navigation;
        if (source != web.Source || !Trusted(source)) return;
        string id;
        JsonElement request;
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            request = document.RootElement.Clone();
            if (request.ValueKind != JsonValueKind.Object || !request.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String ||
                type.GetString() is not { } name || !name.StartsWith("storage.", StringComparison.Ordinal) || name == "storage.result" ||
                !request.TryGetProperty("id", out var requestId) || requestId.ValueKind != JsonValueKind.String) return;
            id = requestId.GetString()!;
        }
        catch (JsonException) { return; }
        // One step at a time, so appends to a transfer stay in order and a policy change never
        // interleaves with a segment.
        try { await serial.WaitAsync(lifetime.Token); } catch (OperationCanceledException) { return; }
        try
        {
            EnsureCurrent(source, generation);
            Reply(id, await Task.Run(() => Handle(request)), null, source, generation);
        }
        catch (Exception error) when (error is IOException or ArgumentException or InvalidOperationException or UnauthorizedAccessException or FormatException or KeyNotFoundException or JsonException)
        {
            Reply(id, null, error is IOException or ArgumentException or InvalidOperationException && error.Message.All(c => c is >= 'A' and <= 'Z' or '_') ? error.Message : "STORAGE_REQUEST_FAILED", source, generation);
        }
        finally { serial.Release(); }
    }

    private object? Handle(JsonElement request)
    {
        Guid Transfer() => request.GetProperty("transfer").GetGuid();
        switch (request.GetProperty("type").GetString())
        {
            case "storage.state":
                return storage.Snapshot();
            case "storage.policy":
                var mode = request.GetProperty("mode").GetString()!;
                var connected = mode != "local";
                var integration = connected ? request.GetProperty("integrationId").GetGuid() : default;
                if (connected && credentials.GetMetadata(integration) is not { Status: not "disabled" }) throw new ArgumentException("INTEGRATION_NOT_CONFIGURED");
                // Once Drive is connected the desktop uploads itself, so the old scanner must stop.
                if (connected) StopLegacyScanner();
                storage.Write(new RecordingStoragePolicy(mode, connected, integration, connected ? request.GetProperty("folderId").GetString() : null));
                return storage.Snapshot();
            case "storage.disconnect":
                lock (uploadGate) activeUpload?.Cancel();
                storage.AbandonTransfers();
                storage.Write(new RecordingStoragePolicy());
                return storage.Snapshot();
            case "storage.begin":
                var policy = storage.Read();
                if (credentials.GetMetadata(policy.IntegrationId) is not { Status: not "disabled" }) throw new IOException("INTEGRATION_NOT_CONFIGURED");
                var transfer = storage.Begin(request.GetProperty("name").GetString()!, request.GetProperty("size").GetInt64(), request.GetProperty("revision").GetInt64());
                // The page now holds a recording session: its replies still arrive if the panel
                // locks while the segment is being saved.
                recordingSessionAuthorized = true;
                return new { transfer };
            case "storage.append":
                return new { received = storage.Append(Transfer(), request.GetProperty("offset").GetInt64(), request.GetProperty("data").GetBytesFromBase64()) };
            case "storage.complete":
                return storage.Complete(Transfer());
            case "storage.abort":
                storage.Abort(Transfer());
                return new { aborted = true };
            default:
                throw new ArgumentException("UNKNOWN_STORAGE_REQUEST");
        }
    }

    /// <summary>
    /// While the bridge lives: uploads the queued segments of the connected integration to Drive,
    /// then removes the spool files whose upload Drive confirmed.
    /// </summary>
    private async Task RunWorker()
    {
        using var api = new GoogleDriveApi(credentials, sessionDirectory: Path.Combine(directory, "drive-sessions"));
        var worker = new DriveUploadWorker(new DriveUploadQueue(database), api);
        while (!lifetime.IsCancellationRequested)
        {
            CancellationTokenSource? upload = null;
            try
            {
                var policy = storage.Read();
                if (policy.Connected)
                {
                    lock (uploadGate) activeUpload = upload = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    while (await worker.RunOne(upload.Token, policy.IntegrationId) && !upload.IsCancellationRequested) { }
                }
                storage.CleanupConfirmed();
            }
            catch (Exception error) when (error is OperationCanceledException or IOException or UnauthorizedAccessException or JsonException or DriveFailure or Microsoft.Data.Sqlite.SqliteException) { }
            finally
            {
                lock (uploadGate) activeUpload = null;
                upload?.Dispose();
            }
            try { await Task.Delay(TimeSpan.FromSeconds(5), lifetime.Token); } catch (OperationCanceledException) { break; }
        }
    }
}
