/*
 * Connects a WebView2 page to the local recording storage, credential store and agent database,
 * all kept in a per-user application data folder or in a test folder. The constructor subscribes
 * to page messages and navigation, and it starts a background worker only outside test mode. Each
 * navigation increases a generation counter, withdraws the recording-session authorization and
 * abandons storage transfers. Work that captured an older generation, or that belongs to a
 * different page source, is then refused by EnsureCurrent or silently dropped by Reply. Dispose
 * cancels the lifetime token and removes both event subscriptions.
 */
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Text.Json;
using HomeSecurity.Agent;
using HomeSecurity.Agent.Client;
using HomeSecurity.Agent.Contracts;

namespace HomeSecurityDesktop;

internal sealed partial class RecordingStorageBridge : IDisposable
{
    private readonly CoreWebView2 web;
    private readonly Func<bool> unlocked;
    private readonly RecordingStorage storage;
    private readonly AgentDatabase database;
    private readonly IntegrationCredentials credentials;
    private readonly string directory;
    private readonly SemaphoreSlim serial = new(1, 1);
    private readonly CancellationTokenSource lifetime = new();
    private readonly object uploadGate = new();
    private long navigation;
    private bool recordingSessionAuthorized;
    private CancellationTokenSource? activeUpload;
    private readonly string? testDocument;

    /// <summary>
    /// The public constructor passes null for the test folder and document, so the default data
    /// folder and the shared trust check apply, and the worker starts.
    /// </summary>
    public RecordingStorageBridge(CoreWebView2 web, Func<bool> unlocked) : this(web, unlocked, null, null)
    {
    }

    private RecordingStorageBridge(CoreWebView2 web, Func<bool> unlocked, string? testDirectory, string? testDocument)
    {
        this.web = web;
        this.unlocked = unlocked;
        this.testDocument = testDocument;
        directory = testDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HomeSecurityAgent");
        storage = new RecordingStorage(directory);
        database = new AgentDatabase(directory, false);
        credentials = new IntegrationCredentials(database, Path.Combine(directory, "integration-secrets"));
        web.WebMessageReceived += OnMessage;
        web.NavigationStarting += OnNavigation;
        // Test instances skip the worker, so only message handling runs; the started task is
        // deliberately not awaited.
        if (testDocument is null) _ = Task.Run(RunWorker);
    }

    internal static RecordingStorageBridge CreateForTest(CoreWebView2 web, Func<bool> unlocked, string directory, string document)
        => new(web, unlocked, directory, document);

    /// <summary>
    /// In test mode, only the exact test document URL counts as trusted; otherwise the check is
    /// left to AgentWebViewBridge.
    /// </summary>
    private bool Trusted(string source)
        => testDocument is null ? AgentWebViewBridge.Trusted(source) : source == testDocument;

    private void OnNavigation(object? _, CoreWebView2NavigationStartingEventArgs args)
    {
        // Incrementing the generation makes every value captured before this navigation fail the
        // comparisons in EnsureCurrent and Reply.
        navigation++;
        recordingSessionAuthorized = false;
        storage.AbandonTransfers();
    }

    private void EnsureCurrent(string source, long generation)
    {
        // Throws rather than returns, so a caller stops midway once the panel locks, the page
        // navigates or its source changes.
        if (!unlocked() || generation != navigation || source != web.Source) throw new IOException("PANEL_LOCKED_OR_CHANGED");
    }

    private void StopLegacyScanner()
    {
        if (testDocument is not null) return;
        // The appended separator keeps the prefix match from also accepting a sibling folder whose
        // name only starts with DriveSync.
        var programDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Home Security", "DriveSync") + Path.DirectorySeparatorChar;
        foreach (var process in Process.GetProcessesByName("HomeSecurityDriveSync"))
        {
            using (process)
            {
                try
                {
                    // Only processes in the current user's session are touched.
                    if (process.SessionId != Process.GetCurrentProcess().SessionId) continue;
                    var executable = process.MainModule?.FileName;
                    if (executable is not null && Path.GetFullPath(executable).StartsWith(programDirectory, StringComparison.OrdinalIgnoreCase))
                    {
                        process.Kill();
                        // Each matching process gets five seconds to exit before the migration is
                        // reported as still blocked.
                        if (!process.WaitForExit(5000)) throw new IOException("LEGACY_SYNC_STILL_ACTIVE");
                    }
                }
                catch (System.ComponentModel.Win32Exception) { throw new IOException("LEGACY_SYNC_MIGRATION_FAILED"); }
                catch (InvalidOperationException) { }
            }
        }
    }

    private void Reply(string id, object? result, string? error, string source, long generation)
    {
        // A reply may still go out while the panel is locked if a recording session was authorized
        // for this page.
        var sessionOpen = unlocked() || recordingSessionAuthorized;
        if (!sessionOpen || generation != navigation || source != web.Source || lifetime.IsCancellationRequested) return;
        try
        {
            web.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "storage.result", id, result, error }, AgentProtocol.Json));
        }
        catch (InvalidOperationException) { }
    }

    public void Dispose()
    {
        // Cancelling first makes any Reply still in flight drop its message.
        lifetime.Cancel();
        web.WebMessageReceived -= OnMessage;
        web.NavigationStarting -= OnNavigation;
    }
}
