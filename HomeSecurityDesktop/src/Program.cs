/*
 * Hosts the Windows desktop shell. Main either runs a test window or a headless agent check chosen
 * by command-line flags, acts as the updater helper when started with --apply-update, hands a
 * staged update to such a helper, or opens the main WebView2 window. The window loads the web
 * panel from a fixed public host and passes messages between the page and native code for sign-in
 * and updates. It also polls a remote manifest and downloads and hashes a newer package, then
 * records it in pending.json under the local data folder before closing so a copied executable can
 * install it. That helper waits for the old process, re-checks the hash, copies files into the
 * install folder with a backup, rolls back on failure and relaunches the program, logging its
 * steps to files next to pending.json.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using HomeSecurity.Agent.Client;
using HomeSecurity.Agent.Contracts;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace HomeSecurityDesktop;

/// <summary>
/// Static entry point. Update state that both the normal run and the helper run need lives in files
/// under DataRoot rather than in memory, because the two runs are separate processes.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Compared with the manifest version through System.Version, so it must stay a parsable dotted
    /// number; it is also half of the web-shell cache marker.
    /// </summary>
    internal const string DesktopVersion = "1.4.170";
    /// <summary>
    /// Sent to the page as ui_build in PanelUrl and combined with DesktopVersion in the marker that
    /// decides whether WebView caches are cleared.
    /// </summary>
    private const string WebPanelBuild = "306";
    private const string PanelUrl = "https://qualalin.github.io/kamera/?desktop=1&native=windows&host=computer&ui_build=" + WebPanelBuild;
    /// <summary>
    /// Navigation, automatic permission grants and the startup probe are all limited to this host,
    /// compared case-insensitively against Uri.Host.
    /// </summary>
    private const string PublicHost = "qualalin.github.io";
    /// <summary>
    /// Fetched with an added ?t= query of Unix seconds, so each check asks for a fresh copy instead
    /// of a cached one.
    /// </summary>
    private const string UpdateManifestUrl = "https://qualalin.github.io/kamera/desktop-update.json";
    /// <summary>
    /// One client shared by the manifest and package requests; each call site also passes its own,
    /// shorter cancellation deadline.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(16) };

    [STAThread]
    private static void Main(string[] args)
    {
        // Test modes are checked before the update hand-off, so running one of them never starts a
        // staged update. Each takes an output path as its second argument, made absolute before
        // use.
        if (args.Length == 2 && args[0] == "--recording-storage-test")
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new RecordingStorageTestWindow(Path.GetFullPath(args[1])));
            return;
        }
        if (args.Length == 2 && args[0] == "--camera-workspace-test")
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new CameraWorkspaceTestWindow(Path.GetFullPath(args[1])));
            return;
        }
        if (args.Length == 2 && args[0] == "--agent-health-test")
        {
            // Headless check: it starts the agent runtime, sends two commands and writes a
            // summary, where ok is true only when startup and both commands succeeded. The runtime
            // is disposed when Main returns.
            using var runtime = new AgentRuntime();
            var started = runtime.EnsureStartedAsync().GetAwaiter().GetResult();
            var client = new AgentCommandClient();
            // Both commands receive the same empty JSON object as their payload.
            var payload = AgentProtocol.Element(new { });
            var ping = client.ExecuteAsync("agent.ping", payload).GetAwaiter().GetResult();
            var snapshot = client.ExecuteAsync("system.snapshot", payload).GetAwaiter().GetResult();
            File.WriteAllText(Path.GetFullPath(args[1]), JsonSerializer.Serialize(new
            {
                ok = started && ping.Status == "succeeded" && snapshot.Status == "succeeded",
                ping = ping.Status,
                snapshot = snapshot.Status,
                engine = ping.Result?.GetProperty("media").GetString()
            }));
            return;
        }
        if (args.Length == 2 && args[0] == "--bundle-test")
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new BundleTestWindow(Path.GetFullPath(args[1])));
            return;
        }
        // Unlike the other test modes, this one accepts two or more arguments and passes the whole
        // array on.
        if (args.Length >= 2 && args[0] == "--agent-bridge-test")
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new AgentBridgeTestWindow(args));
            return;
        }
        // Exactly five arguments, matching the list StartPreparedUpdateIfAny builds: the flag, the
        // package path, the install folder, the old process id and the pending file path.
        if (args.Length == 5 && args[0] == "--apply-update")
        {
            ApplyPreparedUpdate(args);
            return;
        }
        // When a staged update is handed to a helper process, this process returns at once so the
        // helper's wait on its id can finish. Otherwise the normal window starts.
        if (StartPreparedUpdateIfAny()) return;
        // Reached only on a normal start after any pending hand-off was declined, so helper copies
        // from earlier updates can be removed here.
        CleanupOldUpdaterCopies();
        ApplicationConfiguration.Initialize();
        Application.Run(new HomeSecurityWindow());
    }

    /// <summary>
    /// Per-user local data folder shared by the window and the updater helper; the WebView profile,
    /// update files and diagnostics all live below it.
    /// </summary>
    private static string DataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HomeSecurityDesktop");
    private static string UpdateRoot => Path.Combine(DataRoot, "Updates");
    /// <summary>
    /// Its presence on disk is the signal that a verified package is staged. Several UI states call
    /// File.Exists on it directly instead of keeping a flag.
    /// </summary>
    private static string PendingUpdatePath => Path.Combine(UpdateRoot, "pending.json");
    private static string DiagnosticsRoot => Path.Combine(DataRoot, "Diagnostics");
    /// <summary>
    /// Holds the DesktopVersion:WebPanelBuild pair for which WebView caches were last cleared.
    /// </summary>
    private static string WebShellMarkerPath => Path.Combine(DataRoot, "web-shell-build.txt");

    /// <summary>
    /// Best-effort logging: latest.json is overwritten with the newest event, indented, while
    /// events.ndjson gets one compact JSON line per event. Any I/O or serialization error is
    /// swallowed, so callers can log from catch and finally blocks without raising a new exception.
    /// </summary>
    private static void WriteDiagnostic(string kind, object? detail = null)
    {
        try
        {
            Directory.CreateDirectory(DiagnosticsRoot);
            var item = new { at = DateTimeOffset.UtcNow, kind, detail };
            File.WriteAllText(Path.Combine(DiagnosticsRoot, "latest.json"), JsonSerializer.Serialize(item, new JsonSerializerOptions { WriteIndented = true }));
            File.AppendAllText(Path.Combine(DiagnosticsRoot, "events.ndjson"), JsonSerializer.Serialize(item) + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Matches other processes by executable name only, excluding this process id. The updater
    /// helper runs under a name with a GUID suffix, so it is not counted. Every Process object
    /// returned is disposed in finally.
    /// </summary>
    private static bool AnotherDesktopIsRunning()
    {
        using var current = Process.GetCurrentProcess();
        var processes = Process.GetProcessesByName("HomeSecurityDesktop");
        try { return processes.Any(process => process.Id != current.Id); }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }

    /// <summary>
    /// Hands a staged update to a helper copy of this executable and returns true once that process
    /// has started. It returns false when there is no pending.json, when another instance is
    /// running, or when anything throws. A pending.json that parses but lacks a version, a
    /// 64-character hash or an existing package is deleted, so it is not tried again.
    /// </summary>
    private static bool StartPreparedUpdateIfAny()
    {
        try
        {
            if (!File.Exists(PendingUpdatePath) || AnotherDesktopIsRunning()) return false;
            var pending = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(PendingUpdatePath));
            // Path of the running executable. It is copied below so the helper does not run from
            // the install folder it is about to overwrite.
            var current = System.Reflection.Assembly.GetEntryAssembly()?.Location;
            // Only the hash length is checked here; ApplyPreparedUpdate repeats the hex-digit
            // check and re-hashes the package contents.
            if (pending is null || string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(pending.Version) || pending.Sha256?.Length != 64 || string.IsNullOrWhiteSpace(pending.PackagePath) || !File.Exists(pending.PackagePath))
            {
                try { File.Delete(PendingUpdatePath); } catch { }
                return false;
            }
            var helpers = Path.Combine(UpdateRoot, "helpers");
            Directory.CreateDirectory(helpers);
            // A fresh GUID per launch gives each helper its own file, so a copy left over from a
            // previous run cannot block this one.
            var updater = Path.Combine(helpers, $"HomeSecurityDesktop.Updater.{Guid.NewGuid():N}.exe");
            File.Copy(current, updater, true);
            // UseShellExecute is false so that ArgumentList reaches the new process as separate,
            // properly quoted arguments.
            var startInfo = new ProcessStartInfo(updater) { UseShellExecute = false };
            startInfo.ArgumentList.Add("--apply-update");
            startInfo.ArgumentList.Add(pending.PackagePath);
            // Trailing separators are removed here; ApplyPreparedUpdate adds exactly one back when
            // it builds the prefix used for its path-containment check.
            startInfo.ArgumentList.Add(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // The helper waits for this process id to exit before touching any file.
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
            startInfo.ArgumentList.Add(PendingUpdatePath);
            Process.Start(startInfo);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs in the helper process. It checks the arguments against the fixed update paths and waits
    /// for the old instance, then re-hashes the package and extracts it to a staging folder. Next
    /// it backs up each file it will overwrite, copies the new files and relaunches the installed
    /// executable. A failure after copying begins undoes the copied files in reverse order; if that
    /// succeeds and the old process had exited, the previous version is restarted.
    /// </summary>
    private static void ApplyPreparedUpdate(string[] args)
    {
        var packagePath = Path.GetFullPath(args[1]);
        var installDirectory = Path.GetFullPath(args[2]);
        var pendingPath = Path.GetFullPath(args[4]);
        // The arguments are accepted only if the package sits strictly inside UpdateRoot and the
        // pending path is exactly PendingUpdatePath. Otherwise the helper returns without logging
        // anything.
        if (!packagePath.StartsWith(Path.GetFullPath(UpdateRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(pendingPath, Path.GetFullPath(PendingUpdatePath), StringComparison.OrdinalIgnoreCase) ||
            !Directory.Exists(installDirectory) || !File.Exists(packagePath) || !File.Exists(pendingPath)) return;

        // Cleanup and rollback state read by the try, catch and finally blocks below.
        string? staging = null;
        string? backup = null;
        // One entry per destination in copy order, holding the backup path, or null when the file
        // did not exist before.
        var changes = new List<(string Destination, string? OldCopy)>();
        // Set just before the first file is overwritten; from then on any failure triggers
        // rollback.
        var committed = false;
        // Stays true unless some rollback step fails. It controls both the restart of the old
        // version and the deletion of the backup folder.
        var rollbackComplete = true;
        // After a failure, the old version is relaunched only when this flag shows it had exited.
        var oldVersionFinished = false;
        var relaunched = false;
        try
        {
            // A non-numeric, zero or negative id stops the update before any file is touched.
            if (!int.TryParse(args[3], out var processId) || processId <= 0) throw new InvalidDataException("Nieprawidłowy proces aktualizacji.");
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which is
                // treated as already exited. A process still alive after 60 seconds aborts the
                // update.
                using var old = Process.GetProcessById(processId);
                if (!old.WaitForExit(60_000)) throw new IOException("Program nie zakończył jeszcze pracy. Aktualizacja wstrzymana.");
                oldVersionFinished = true;
            }
            catch (ArgumentException) { oldVersionFinished = true; }
            // Checked after the wait, so an instance started in the meantime also blocks the
            // update.
            if (AnotherDesktopIsRunning()) throw new IOException("Inne okno HOME SECURITY jest uruchomione. Aktualizacja wstrzymana.");
            var pending = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(pendingPath));
            // Before hashing, the package path must match the one recorded at download time and
            // the stored hash must be 64 hex characters.
            if (pending is null ||
                !string.Equals(Path.GetFullPath(pending.PackagePath), packagePath, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(pending.Version) ||
                pending.Sha256 is null || pending.Sha256.Length != 64 || !pending.Sha256.All(Uri.IsHexDigit))
                throw new InvalidDataException("Nieprawidłowe dane aktualizacji.");
            using (var stream = File.OpenRead(packagePath))
            {
                // Hashing again catches any change to the zip between download and install.
                // Convert.ToHexString yields uppercase, which is why the comparison ignores case.
                var actual = Convert.ToHexString(SHA256.HashData(stream));
                if (!string.Equals(actual, pending.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Pakiet aktualizacji zmienił się po pobraniu.");
            }

            // Extraction goes to a unique folder under UpdateRoot rather than straight into the
            // install folder, so a bad archive leaves the installation untouched.
            staging = Path.Combine(UpdateRoot, "staging-" + Guid.NewGuid().ToString("N"));
            ZipFile.ExtractToDirectory(packagePath, staging);
            // The required files are the desktop executable, Panel/index.html and the agent under
            // Agent/<version>/. That folder name must equal the version stored in pending.json.
            if (!File.Exists(Path.Combine(staging, "HomeSecurityDesktop.exe")) ||
                !File.Exists(Path.Combine(staging, "Panel", "index.html")) ||
                !File.Exists(Path.Combine(staging, "Agent", pending.Version, "HomeSecurityAgent.exe")))
                throw new InvalidDataException("Pakiet nie zawiera kompletnego programu i agenta Windows.");

            // The prefix ends in exactly one separator; without it, a sibling folder such as App2
            // would pass a StartsWith check against App.
            var installRoot = installDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Maps each extracted file to its install destination and rejects any relative path
            // that is rooted, climbs out of staging, or resolves outside the install folder. A
            // single bad entry aborts the whole update before anything is copied.
            var updatedFiles = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories)
                .Select(source =>
                {
                    var relative = Path.GetRelativePath(staging, source);
                    var destination = Path.GetFullPath(Path.Combine(installDirectory, relative));
                    if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
                        !destination.StartsWith(installRoot, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Niebezpieczna ścieżka pliku aktualizacji.");
                    return (Source: source, Relative: relative, Destination: destination);
                })
                .ToArray();
            if (updatedFiles.Length < 3) throw new InvalidDataException("Niekompletny pakiet aktualizacji.");

            // Backups mirror the relative layout inside a unique rollback folder, so each entry
            // can be copied straight back to its destination.
            backup = Path.Combine(UpdateRoot, "rollback-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(backup);
            // Backup pass: each existing destination is copied before any destination is
            // overwritten. Files that are new get a null backup, so rollback deletes them instead.
            foreach (var item in updatedFiles)
            {
                string? previousCopy = null;
                if (File.Exists(item.Destination))
                {
                    previousCopy = Path.Combine(backup, item.Relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(previousCopy)!);
                    File.Copy(item.Destination, previousCopy, true);
                }
                changes.Add((item.Destination, previousCopy));
            }
            // Marking the commit before copying means a failure halfway through the copy loop
            // still rolls back the files already written.
            committed = true;
            // Copy pass in the same order as the backup pass; folders that are new in the package
            // are created first.
            foreach (var item in updatedFiles)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(item.Destination)!);
                File.Copy(item.Source, item.Destination, true);
            }
            // pending.json is removed once all files are in place, so the next start does not try
            // to apply the same package again.
            File.Delete(pendingPath);
            // Launched through the shell with the install folder as working directory. A null
            // result counts as failure and rolls back the copied files.
            if (Process.Start(new ProcessStartInfo(Path.Combine(installDirectory, "HomeSecurityDesktop.exe"))
            {
                UseShellExecute = true,
                WorkingDirectory = installDirectory
            }) is null)
            {
                throw new IOException("Windows nie uruchomił nowej wersji programu.");
            }
            relaunched = true;
            WriteDiagnostic("update-installed", new { version = pending.Version });
            // The package is deleted only after a successful relaunch, and an error while deleting
            // it is ignored.
            try { File.Delete(packagePath); } catch { }
        }
        catch (Exception error)
        {
            // The committed flag in the log tells a validation failure apart from an interrupted
            // copy.
            WriteDiagnostic("update-apply-failed", new { error = error.Message, committed });
            // Rollback walks the changes in reverse: files that existed are restored from backup,
            // and files that were new are deleted. Each step is tried even when an earlier one
            // failed.
            if (committed)
                foreach (var item in ((IEnumerable<(string Destination, string? OldCopy)>)changes).Reverse())
                    try
                    {
                        if (item.OldCopy is null) { if (File.Exists(item.Destination)) File.Delete(item.Destination); }
                        else File.Copy(item.OldCopy, item.Destination, true);
                    }
                    catch (Exception rollbackError)
                    {
                        rollbackComplete = false;
                        WriteDiagnostic("update-rollback-failed", new { item.Destination, error = rollbackError.Message });
                    }
            // pending.json is removed after a failure as well, so a broken package is not retried
            // at every start and a new download is needed.
            try { File.Delete(pendingPath); } catch { }
            // The previous installation is relaunched only if every rollback step worked and the
            // old process had exited. This includes failures before any file was copied, where
            // rollbackComplete was never cleared.
            if (rollbackComplete && oldVersionFinished)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(Path.Combine(installDirectory, "HomeSecurityDesktop.exe"))
                    {
                        UseShellExecute = true,
                        WorkingDirectory = installDirectory
                    });
                }
                catch (Exception restartError)
                {
                    WriteDiagnostic("update-old-version-restart-failed", new { error = restartError.Message });
                }
            }
        }
        finally
        {
            // The staging folder is removed on both success and failure.
            try { if (staging is not null && Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            // The backup folder is kept only when no relaunch happened and rollback was
            // incomplete, which leaves the saved copies on disk.
            try { if ((relaunched || rollbackComplete) && backup is not null && Directory.Exists(backup)) Directory.Delete(backup, true); } catch { }
        }
    }

    /// <summary>
    /// Removes helper executables left by earlier updates. A file that cannot be deleted throws,
    /// and the single catch ends the loop, so the remaining files wait for a later start.
    /// </summary>
    private static void CleanupOldUpdaterCopies()
    {
        try
        {
            var helpers = Path.Combine(UpdateRoot, "helpers");
            if (!Directory.Exists(helpers)) return;
            foreach (var file in Directory.EnumerateFiles(helpers, "HomeSecurityDesktop.Updater.*.exe"))
                File.Delete(file);
        }
        catch { }
    }

    /// <summary>
    /// Shape of the remote update JSON. A property absent from the JSON arrives as null, which the
    /// checks in CheckForUpdateAsync reject.
    /// </summary>
    private sealed record DesktopUpdateManifest(string Version, string PackageUrl, string Sha256);
    /// <summary>
    /// Contents of pending.json: the absolute package path, the version and the hash verified after
    /// download.
    /// </summary>
    private sealed record PendingUpdate(string PackagePath, string Version, string Sha256);

    /// <summary>
    /// Main window: it hosts the panel in WebView2 under a startup overlay, and it owns the update
    /// bar, the periodic update checks and the page message handlers.
    /// </summary>
    private sealed class HomeSecurityWindow : Form
    {
        private readonly WebView2 webView = new() { Dock = DockStyle.Fill };
        /// <summary>
        /// Overlay shown above the WebView until CheckStartupViewAsync sees a known panel element
        /// or stops polling.
        /// </summary>
        private readonly Panel startupNotice = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(18, 23, 21) };
        private readonly Label startupStatus = new()
        {
            Dock = DockStyle.Fill,
            ForeColor = Color.FromArgb(255, 244, 219),
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 13f),
            Text = "Uruchamianie HOME SECURITY…"
        };
        /// <summary>
        /// Hidden until startup fails or takes longer than 15 seconds; it then opens
        /// BrowserLoginUrl in the default browser.
        /// </summary>
        private readonly Button startupWeb = new() { Dock = DockStyle.Bottom, Height = 50, Text = "Otwórz logowanie w przeglądarce", Visible = false };
        /// <summary>
        /// Ticks every 750 ms while the startup overlay is visible.
        /// </summary>
        private readonly System.Windows.Forms.Timer startupWatch = new() { Interval = 750 };
        private readonly Stopwatch startupElapsed = new();
        /// <summary>
        /// Prevents overlapping probes, since one probe can wait up to 2 seconds while ticks arrive
        /// every 750 ms.
        /// </summary>
        private bool startupProbeBusy;
        private const string BrowserLoginUrl = "https://qualalin.github.io/kamera/panel.html?auth=login&konto=neon";
        /// <summary>
        /// Docked at the top and shown only when native update actions are allowed and an offer
        /// exists.
        /// </summary>
        private readonly Panel updateBar = new()
        {
            Dock = DockStyle.Top,
            Height = 56,
            Visible = false,
            BackColor = Color.FromArgb(19, 27, 47)
        };
        private readonly Label updateInfo = new()
        {
            ForeColor = Color.FromArgb(229, 235, 249),
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 9f)
        };
        private readonly Button checkUpdateButton = new()
        {
            AutoSize = true,
            Height = 36,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(46, 60, 96),
            Text = "Sprawdź aktualizacje",
            UseVisualStyleBackColor = false
        };
        private readonly Button cancelUpdateButton = new()
        {
            AutoSize = true,
            Height = 36,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(78, 53, 64),
            Text = "Anuluj pobraną aktualizację",
            Visible = false,
            UseVisualStyleBackColor = false
        };
        private readonly Button updateButton = new()
        {
            AutoSize = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(190, 27, 50),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Text = "↻ Aktualizacja",
            UseVisualStyleBackColor = false
        };
        /// <summary>
        /// Disposed on FormClosed. Monitoring starts only after the WebView is ready.
        /// </summary>
        private readonly AgentRuntime agentRuntime = new();
        /// <summary>
        /// Busy flags: checkingUpdate and downloadingUpdate stop overlapping checks, downloads and
        /// installs started from buttons, timers and page messages.
        /// </summary>
        private bool checkingUpdate;
        /// <summary>
        /// 600,000 ms is ten minutes, matching the autoCheckMinutes value in the published state.
        /// </summary>
        private readonly System.Windows.Forms.Timer updateCheckTimer = new() { Interval = 600_000 };
        private readonly NotifyIcon updateNotification = new() { Text = "HOME SECURITY — aktualizacje" };
        /// <summary>
        /// Last version announced by balloon tip, so each version is announced only once per
        /// window.
        /// </summary>
        private string? lastNotifiedUpdateVersion;
        /// <summary>
        /// Set while the confirmation dialog is open, so a second click or page message cannot
        /// stack another dialog.
        /// </summary>
        private bool updatePromptOpen;
        private AgentWebViewBridge? agentBridge;
        private bool downloadingUpdate;
        /// <summary>
        /// Docked inside updateBar; it uses Marquee style when the total size is unknown.
        /// </summary>
        private readonly ProgressBar updateProgress = new()
        {
            Dock = DockStyle.Bottom,
            Height = 6,
            Visible = false
        };
        /// <summary>
        /// panelUnlocked follows the latest desktop.update.visibility message and is reset on each
        /// navigation, while panelEverUnlocked only goes from false to true. Native updates are
        /// allowed before the first unlock and while unlocked, but not once the panel was unlocked
        /// and then locked. E.g. login screen at start gives false/false, so allowed; locked later
        /// gives false/true, so blocked.
        /// </summary>
        private bool panelUnlocked;
        private bool CanUseNativeUpdate => panelUnlocked || !panelEverUnlocked;
        private bool panelEverUnlocked;
        /// <summary>
        /// Manifest of a newer version from the last successful check; null when the installed
        /// version is current or after a cancel.
        /// </summary>
        private DesktopUpdateManifest? offeredUpdate;
        /// <summary>
        /// True for a remote offer or for a package already staged on disk.
        /// </summary>
        private bool HasUpdateOffer => offeredUpdate is not null || File.Exists(PendingUpdatePath);
        /// <summary>
        /// Only successful checks move the displayed timestamp; the attempted time drives the
        /// two-minute throttle when the window is activated.
        /// </summary>
        private DateTimeOffset? lastSuccessfulUpdateCheckUtc;
        private DateTimeOffset? lastAttemptedUpdateCheckUtc;
        /// <summary>
        /// Latest state object, replayed to the page on query and visibility messages; it starts
        /// with status none.
        /// </summary>
        private object? updateState = new { type = "desktop.update.state", status = "none" };
        /// <summary>
        /// Handshake with the page: the prepare request carries updatePreparationId, and a
        /// desktop.update.prepared reply with the same id completes this source with its ok flag.
        /// </summary>
        private TaskCompletionSource<bool>? updatePrepared;
        private string? updatePreparationId;
        /// <summary>
        /// Places visible buttons from right to left, starting 16 px inside the bar's right edge,
        /// then gives the info label the space that is left. E.g. width 1600 gives right 1584; a
        /// 200 px button lands at x 1384, and right becomes 1375 for the next button.
        /// </summary>
        private void LayoutUpdateCenter()
        {
            var y = 8; var right = updateBar.ClientSize.Width - 16;
            foreach (var button in new[] { updateButton, cancelUpdateButton, checkUpdateButton })
            {
                if (!button.Visible) continue;
                button.Width = Math.Max(120, button.PreferredSize.Width + 12);
                button.Height = 36;
                button.Location = new Point(Math.Max(12, right - button.Width), y);
                right -= button.Width + 9;
            }
            // The label width never drops below 100 px, even when the buttons fill the bar.
            updateInfo.SetBounds(16, 4, Math.Max(100, right - 24), 42);
        }
        /// <summary>
        /// Rebuilds updateState, pushes it to the page when the page source is trusted, and syncs
        /// the native bar. While CoreWebView2 is still null, as during the constructor's call, the
        /// post throws and the empty catch skips it.
        /// </summary>
        private void PublishUpdateState(string status, string message = "", double? percent = null, long? receivedBytes = null, long? totalBytes = null)
        {
            updateState = new
            {
                type = "desktop.update.state",
                status,
                availableVersion = offeredUpdate?.Version,
                installedVersion = DesktopVersion,
                available = HasUpdateOffer,
                restartRequired = !panelEverUnlocked,
                lastCheckedAtUtc = lastSuccessfulUpdateCheckUtc?.ToString("O"),
                autoCheckMinutes = 10,
                message,
                percent,
                receivedBytes,
                totalBytes
            };
            try
            {
                if (AgentWebViewBridge.Trusted(webView.CoreWebView2.Source))
                    webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(updateState));
            }
            catch { }
            // Shown as local day.month hours:minutes, or as a placeholder before any successful
            // check.
            var checkedText = lastSuccessfulUpdateCheckUtc?.ToLocalTime().ToString("dd.MM HH:mm") ?? "jeszcze nie sprawdzono";
            updateInfo.Text = $"Zainstalowana {DesktopVersion} · ostatnie sprawdzenie: {checkedText} · {message}";
            // Visible for a remote offer or a staged package, the same condition as
            // HasUpdateOffer.
            updateButton.Visible = offeredUpdate is not null || File.Exists(PendingUpdatePath);
            if (!HasUpdateOffer) updateNotification.Visible = false;
            // Only the staged status relabels the button as install now. Other statuses keep the
            // text set by ShowUpdateOffer or by the download code.
            if (status == "staged")
            {
                updateButton.Text = "↻ Zainstaluj teraz";
                updateButton.Enabled = CanUseNativeUpdate && !downloadingUpdate;
            }
            cancelUpdateButton.Visible = File.Exists(PendingUpdatePath);
            // Checking is disabled while busy or while a package is staged, because a staged
            // package short-circuits CheckForUpdateAsync anyway.
            checkUpdateButton.Enabled = !checkingUpdate && !downloadingUpdate && !File.Exists(PendingUpdatePath);
            // Stays hidden after the panel has been unlocked and locked again, even when an offer
            // exists.
            updateBar.Visible = CanUseNativeUpdate && HasUpdateOffer;
            LayoutUpdateCenter();
        }

        /// <summary>
        /// Builds the window and wires the update controls and timers. WebView startup begins on
        /// Shown, after the window and its overlay are displayed.
        /// </summary>
        public HomeSecurityWindow()
        {
            Text = "HOME SECURITY Desktop";
            MinimumSize = new Size(1180, 720);
            ClientSize = new Size(1600, 950);
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            BackColor = Color.FromArgb(7, 11, 22);
            var iconPath = Path.Combine(AppContext.BaseDirectory, "home-security.ico");
            // Falls back to a system icon when the .ico file is missing next to the executable.
            Icon = File.Exists(iconPath) ? new Icon(iconPath) : SystemIcons.Shield;
            updateNotification.Icon = Icon;
            // Clicking the balloon restores and activates the window, but only while an offer is
            // pending and no download is running.
            updateNotification.BalloonTipClicked += (_, _) =>
            {
                if (IsDisposed || offeredUpdate is null || downloadingUpdate) return;
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
            };
            FormBorderStyle = FormBorderStyle.Sizable;
            KeyPreview = true;
            updateBar.Controls.Add(updateInfo);
            updateBar.Controls.Add(checkUpdateButton);
            updateBar.Controls.Add(cancelUpdateButton);
            updateBar.Controls.Add(updateButton);
            updateBar.Controls.Add(updateProgress);
            updateButton.Visible = false;
            checkUpdateButton.FlatAppearance.BorderColor = Color.FromArgb(120, 140, 185);
            cancelUpdateButton.FlatAppearance.BorderColor = Color.FromArgb(173, 103, 115);
            // The button only checks when native updates are allowed; the timer tick below does
            // not test that condition.
            checkUpdateButton.Click += async (_, _) => { if (CanUseNativeUpdate) await CheckForUpdateAsync(); };
            cancelUpdateButton.Click += (_, _) => CancelPreparedUpdate();
            updateCheckTimer.Tick += async (_, _) => await CheckForUpdateAsync();
            // Checks again when the window regains focus, but only once the WebView exists, while
            // idle, and at most once every two minutes after the last attempt.
            Activated += async (_, _) =>
            {
                if (webView.CoreWebView2 is null || checkingUpdate || downloadingUpdate) return;
                if (lastAttemptedUpdateCheckUtc is { } lastAttempt && DateTimeOffset.UtcNow - lastAttempt < TimeSpan.FromMinutes(2)) return;
                await CheckForUpdateAsync();
            };
            // The timers, tray icon and agent runtime are released when the form closes; more
            // FormClosed handlers are added during startup.
            FormClosed += (_, _) => { updateCheckTimer.Dispose(); updateNotification.Dispose(); agentRuntime.Dispose(); };
            updateBar.Resize += (_, _) => LayoutUpdateCenter();
            updateButton.FlatAppearance.BorderColor = Color.FromArgb(255, 112, 128);
            updateButton.Click += async (_, _) => await ConfirmAndInstallUpdateAsync();
            startupNotice.Controls.Add(startupStatus);
            startupNotice.Controls.Add(startupWeb);
            // webView and startupNotice both fill the client area, and BringToFront keeps the
            // overlay on top until it is hidden.
            Controls.Add(webView);
            Controls.Add(startupNotice);
            Controls.Add(updateBar);
            startupNotice.BringToFront();
            startupWeb.Click += (_, _) =>
            {
                // Opened through the shell so the default browser handles the URL; a failure only
                // changes the status text.
                try { Process.Start(new ProcessStartInfo(BrowserLoginUrl) { UseShellExecute = true }); }
                catch (Exception error) when (error is Win32Exception or InvalidOperationException)
                {
                    startupStatus.Text = "Nie udało się otworzyć przeglądarki. Użyj oficjalnej strony HOME SECURITY.";
                }
            };
            startupWatch.Tick += async (_, _) => await CheckStartupViewAsync();
            FormClosed += (_, _) => startupWatch.Dispose();
            // A startup failure shows the browser fallback and logs only the exception type name.
            Shown += async (_, _) =>
            {
                startupElapsed.Start();
                startupWatch.Start();
                try { await StartPanelAsync(); }
                catch (Exception error)
                {
                    // The window may close while startup is awaited; in that case the controls are
                    // left alone.
                    if (IsDisposed) return;
                    startupWatch.Stop();
                    startupStatus.Text = "Nie udało się uruchomić okna HOME SECURITY. Możesz otworzyć logowanie w przeglądarce.";
                    startupWeb.Visible = true;
                    WriteDiagnostic("startup-view-failed", new { error = error.GetType().Name });
                }
            };
            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.F11) ToggleFullScreen();
            };
            // Initial state before any check. The WebView is not ready yet, so only the native
            // label changes.
            PublishUpdateState("none", "Sprawdzam przy uruchomieniu, co 10 minut i po powrocie do okna. Pobieranie tylko za zgodą.");
            WriteDiagnostic("desktop-start", new { version = DesktopVersion, pid = Environment.ProcessId });
        }

        /// <summary>
        /// Timer callback that decides when the overlay can go. After 15 seconds it offers the
        /// browser fallback, and after one minute it stops polling. Until then it asks the page
        /// whether any known panel element is visible.
        /// </summary>
        private async Task CheckStartupViewAsync()
        {
            if (IsDisposed || !startupNotice.Visible) return;
            if (startupElapsed.Elapsed > TimeSpan.FromSeconds(15))
            {
                startupStatus.Text = "Panel HOME SECURITY jeszcze się nie otworzył. Możesz zaczekać albo otworzyć logowanie w przeglądarce.";
                startupWeb.Visible = true;
            }
            if (startupElapsed.Elapsed > TimeSpan.FromMinutes(1))
            {
                startupWatch.Stop();
                WriteDiagnostic("startup-view-timeout", new { pid = Environment.ProcessId });
                return;
            }
            // Probing waits until the WebView exists and shows a document on PublicHost, so a
            // document from another origin does not hide the overlay.
            if (startupProbeBusy || webView.CoreWebView2 is not { } core ||
                !Uri.TryCreate(core.Source, UriKind.Absolute, out var current) ||
                !string.Equals(current.Host, PublicHost, StringComparison.OrdinalIgnoreCase))
                return;

            startupProbeBusy = true;
            try
            {
                // Returns true when any listed element exists, is not hidden and has a layout box;
                // getClientRects is empty for elements that are not rendered.
                const string expression = """
                    (() => ['publicHome','authDialog','lock','app','bootError','hsPanelEntryStatus'].some(id => {
                        const node = document.getElementById(id);
                        return node && !node.hidden && node.getClientRects().length > 0;
                    }))()
                    """;
                // ExecuteScriptAsync returns JSON text, so a true result arrives as the string
                // true. The 2-second limit throws TimeoutException, which is swallowed, and a
                // later tick tries again.
                var value = await core.ExecuteScriptAsync(expression).WaitAsync(TimeSpan.FromSeconds(2));
                if (!IsDisposed && value == "true")
                {
                    startupWatch.Stop();
                    startupNotice.Visible = false;
                    WriteDiagnostic("startup-view-ready", new { pid = Environment.ProcessId, version = DesktopVersion });
                }
            }
            catch (Exception error) when (error is TimeoutException or InvalidOperationException or System.Runtime.InteropServices.COMException) { }
            finally { startupProbeBusy = false; }
        }

        /// <summary>
        /// Runs a WebView2 start step up to three times, retrying only for the HResult matched in
        /// the filter, with 750 ms between tries; other exceptions pass straight through. E.g. two
        /// matching failures then a success logs attempt 3, and a third matching failure is
        /// rethrown wrapped in InvalidOperationException.
        /// </summary>
        private async Task<T> RetryWebViewStartupTimeoutAsync<T>(Func<Task<T>> initialize, string stage)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    var result = await initialize();
                    WriteDiagnostic("webview-startup-stage", new { stage, attempt });
                    return result;
                }
                catch (Exception error) when (error.HResult == unchecked((int)0x800705B4))
                {
                    if (attempt >= 3) throw new InvalidOperationException("Sterownik grafiki nie zdążył uruchomić panelu. Spróbuj ponownie za chwilę.", error);
                    WriteDiagnostic("webview-startup-timeout-retry", new { stage, attempt });
                    await Task.Delay(750);
                }
            }
        }

        /// <summary>
        /// Creates the WebView2 environment and controller, installs the bridges, document-created
        /// scripts and event handlers, then navigates to PanelUrl and starts update checks. Order
        /// matters: scripts added with AddScriptToExecuteOnDocumentCreatedAsync affect only
        /// documents created afterwards, and caches are cleared before the first navigation.
        /// </summary>
        private async Task StartPanelAsync()
        {
            // Dedicated user-data folder under DataRoot, reused across runs, so panel storage
            // persists between starts.
            var dataPath = Path.Combine(DataRoot, "WebView");
            // Lets the page start media playback without a user gesture.
            var environmentOptions = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
            var environment = await RetryWebViewStartupTimeoutAsync(
                () => CoreWebView2Environment.CreateAsync(null, dataPath, environmentOptions),
                "environment");
            await RetryWebViewStartupTimeoutAsync(async () =>
            {
                await webView.EnsureCoreWebView2Async(environment);
                return true;
            }, "controller");
            agentRuntime.StartMonitoring();
            agentBridge = new AgentWebViewBridge(webView.CoreWebView2);
            // The storage bridge gets a callback rather than a value, so it reads the current
            // unlock state at each use.
            var recordingStorage = new RecordingStorageBridge(webView.CoreWebView2, () => panelUnlocked);
            FormClosed += (_, _) => recordingStorage.Dispose();
            await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.__HOME_SECURITY_STORAGE_BRIDGE__ = true;");
            FormClosed += (_, _) => agentBridge?.Dispose();
            await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.__HOME_SECURITY_AGENT_BRIDGE__ = true;");
            await RefreshWebShellIfNeededAsync();
            new BundledPanel().Attach(webView.CoreWebView2);
            // Flags that page scripts see on every new document, marking that the panel runs
            // inside the Windows shell.
            await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.__HOME_SECURITY_DESKTOP__ = true; window.__HOME_SECURITY_DEVICE__ = 'windows'; window.__HOME_SECURITY_BUNDLED_PANEL__ = true; window.__HOME_SECURITY_ACCOUNT_OAUTH__ = true; window.__HOME_SECURITY_NEON_OAUTH__ = true;");
            WriteDiagnostic("webview-ready", new { dataPath });
            var settings = webView.CoreWebView2.Settings;
            // Context menus and DevTools are turned off, while browser accelerator keys stay on.
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = true;
            settings.IsStatusBarEnabled = false;
            // Camera, microphone and location requests are granted automatically only for pages on
            // PublicHost; any other request is left to the default WebView2 handling.
            webView.CoreWebView2.PermissionRequested += (_, e) =>
            {
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) &&
                    string.Equals(uri.Host, PublicHost, StringComparison.OrdinalIgnoreCase) &&
                    e.PermissionKind is CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.Camera or CoreWebView2PermissionKind.Geolocation)
                {
                    e.State = CoreWebView2PermissionState.Allow;
                    WriteDiagnostic("media-permission-allowed", new { e.Uri, kind = e.PermissionKind.ToString() });
                }
            };
            var accountOAuth = new DesktopAccountOAuth();
            // Only one native sign-in runs at a time: signInRequest holds its id and signInTimeout
            // its cancellation source, and both are cleared in the finally block.
            CancellationTokenSource? signInTimeout = null;
            string? signInRequest = null;
            FormClosed += (_, _) => accountOAuth.Dispose();
            // Page-to-native dispatcher. Messages count only when they come from the document
            // currently shown and AgentWebViewBridge.Trusted accepts its source. Each known type
            // returns after handling, other messages fall through to diagnostics, and malformed
            // JSON is ignored.
            webView.CoreWebView2.WebMessageReceived += async (_, e) =>
            {
                if (e.Source != webView.CoreWebView2.Source || !AgentWebViewBridge.Trusted(e.Source)) return;
                try
                {
                    using var envelope = JsonDocument.Parse(e.WebMessageAsJson);
                    var root = envelope.RootElement;
                    if (root.ValueKind == JsonValueKind.Object &&
                        root.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String)
                    {
                        // Cancels the running sign-in only when the id matches the request in
                        // progress.
                        if (type.GetString() == "desktop.auth.cancel")
                        {
                            if (root.TryGetProperty("id", out var cancelId) &&
                                cancelId.ValueKind == JsonValueKind.String &&
                                cancelId.GetString() == signInRequest &&
                                signInTimeout is not null)
                                signInTimeout.Cancel();
                            return;
                        }
                        // Both sign-in kinds share this flow and differ only in which
                        // DesktopAccountOAuth method is called.
                        var neon = type.GetString() == "desktop.auth.neon";
                        if (neon || type.GetString() == "desktop.auth.google")
                        {
                            // Natywny popup nie może uruchamiać kilku równoległych callbacków.
                            if (!root.TryGetProperty("id", out var requestId) ||
                                requestId.ValueKind != JsonValueKind.String ||
                                !Guid.TryParse(requestId.GetString(), out Guid _) ||
                                !root.TryGetProperty("url", out var start) ||
                                start.ValueKind != JsonValueKind.String)
                                return;
                            var authorizationUrl = start.GetString()!;
                            var stateRequest = requestId.GetString()!;
                            // A second request while one is running is dropped without a reply.
                            if (signInRequest is not null) return;
                            signInRequest = stateRequest;
                            using var timeout = new CancellationTokenSource();
                            signInTimeout = timeout;
                            var sourceAtStart = e.Source;
                            try
                            {
                                // Opens the authorization URL in the default browser and awaits
                                // the callback. It ends when the callback arrives or the token is
                                // cancelled by a cancel message or a navigation.
                                var oauth = neon
                                    ? await accountOAuth.SignInNeonAsync(authorizationUrl,
                                        url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }), timeout.Token)
                                    : await accountOAuth.SignInAsync(authorizationUrl,
                                        url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }), timeout.Token);
                                // Kod przekazujemy tylko wtedy, gdy panel nadal pokazuje to samo zaufane źródło.
                                if (!IsDisposed &&
                                    webView.CoreWebView2.Source == sourceAtStart &&
                                    AgentWebViewBridge.Trusted(sourceAtStart))
                                {
                                    // Both sign-in kinds reply with type
                                    // desktop.auth.google.result and echo the request id.
                                    webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                                    {
                                        type = "desktop.auth.google.result",
                                        id = stateRequest,
                                        code = oauth.Code,
                                        error = oauth.Error
                                    }));
                                    // Only a successful code brings the window back to the front.
                                    if (oauth.Code is not null)
                                    {
                                        if (WindowState == FormWindowState.Minimized)
                                            WindowState = FormWindowState.Normal;
                                        Activate();
                                    }
                                }
                            }
                            finally
                            {
                                // Cleared even when the sign-in throws, so a failed attempt does
                                // not block the next one.
                                signInTimeout = null;
                                signInRequest = null;
                            }
                            return;
                        }
                        if (type.GetString() == "desktop.update.visibility")
                        {
                            // A missing or non-true visible flag counts as locked, and
                            // panelEverUnlocked stays true once set.
                            panelUnlocked = root.TryGetProperty("visible", out var visible) && visible.ValueKind == JsonValueKind.True;
                            panelEverUnlocked |= panelUnlocked;
                            updateBar.Visible = CanUseNativeUpdate && HasUpdateOffer;
                            // Replies with the current state so the page can draw its update
                            // section.
                            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(updateState));
                            return;
                        }
                        if (type.GetString() == "desktop.update.query")
                        {
                            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(updateState));
                            return;
                        }
                        if (type.GetString() == "desktop.update.check")
                        {
                            // Checks and installs triggered from the page require an unlocked
                            // panel.
                            if (panelUnlocked) await CheckForUpdateAsync();
                            return;
                        }
                        if (type.GetString() == "desktop.update.cancel")
                        {
                            CancelPreparedUpdate();
                            return;
                        }
                        if (type.GetString() == "desktop.update.request")
                        {
                            if (!panelUnlocked) return;
                            // With nothing offered or staged, the request becomes a check;
                            // otherwise it goes through the confirmation dialog.
                            if (offeredUpdate is null && !File.Exists(PendingUpdatePath))
                                await CheckForUpdateAsync();
                            else
                                await ConfirmAndInstallUpdateAsync();
                            return;
                        }
                        if (type.GetString() == "desktop.update.prepared")
                        {
                            // A stale or unknown id is ignored. ok must be JSON true, so any other
                            // value completes the handshake as false.
                            if (root.TryGetProperty("id", out var id) &&
                                id.ValueKind == JsonValueKind.String &&
                                id.GetString() == updatePreparationId)
                                updatePrepared?.TrySetResult(root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True);
                            return;
                        }
                    }
                    // Other messages are handed to PanelDiagnostics.Project, and its result is
                    // logged when it is not null.
                    if (PanelDiagnostics.Project(e.WebMessageAsJson) is { } state)
                        WriteDiagnostic("panel-state", state);
                }
                catch (JsonException) { }
            };
            // Any navigation locks native update controls until the new page reports visibility
            // again, and it cancels a running sign-in. This handler is subscribed before the host
            // filter below, so it runs even for navigations that filter cancels.
            webView.CoreWebView2.NavigationStarting += (_, _) =>
            {
                panelUnlocked = false;
                updateBar.Visible = CanUseNativeUpdate && HasUpdateOffer;
                signInTimeout?.Cancel();
            };
            webView.CoreWebView2.ProcessFailed += (_, e) =>
                WriteDiagnostic("webview-process-failed", new { reason = e.Reason.ToString(), kind = e.ProcessFailedKind.ToString() });
            // Marking the request handled stops WebView2 from opening its own popup. Only
            // user-initiated requests from a trusted page, for links ExternalLinks accepts, open
            // in the default browser.
            webView.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                if (!e.IsUserInitiated || !AgentWebViewBridge.Trusted(webView.CoreWebView2.Source) ||
                    (!ExternalLinks.IsDriveFolder(e.Uri) && !ExternalLinks.IsDocumentation(e.Uri))) return;
                try { Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true }); }
                catch (Exception error) when (error is Win32Exception or InvalidOperationException)
                {
                    WriteDiagnostic("external-drive-open-failed", new { code = "BROWSER_UNAVAILABLE" });
                }
            };
            // Cancels any navigation whose target is not an absolute URL on PublicHost.
            webView.CoreWebView2.NavigationStarting += (_, e) =>
            {
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var next) || !string.Equals(next.Host, PublicHost, StringComparison.OrdinalIgnoreCase))
                    e.Cancel = true;
            };
            webView.CoreWebView2.Navigate(PanelUrl);
            WriteDiagnostic("panel-navigation", new { PanelUrl, source = "installed-bundle", DesktopVersion, AppContext.BaseDirectory });
            // The first check runs without being awaited, and the timer then repeats it every ten
            // minutes.
            _ = CheckForUpdateAsync();
            updateCheckTimer.Start();
        }

        /// <summary>
        /// Clears the HTTP cache plus the panel origin's Cache Storage and service workers once per
        /// DesktopVersion:WebPanelBuild pair, e.g. when the marker reads 1.4.169:305 and the
        /// current pair is 1.4.170:306. The marker is written only after both DevTools calls finish
        /// within 4 seconds each, so a failure retries at the next start.
        /// </summary>
        private async Task RefreshWebShellIfNeededAsync()
        {
            try
            {
                var cached = File.Exists(WebShellMarkerPath) ? File.ReadAllText(WebShellMarkerPath).Trim() : string.Empty;
                var installedShell = $"{DesktopVersion}:{WebPanelBuild}";
                if (cached == installedShell) return;
                await webView.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.clearBrowserCache", "{}").WaitAsync(TimeSpan.FromSeconds(4));
                await webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                    "Storage.clearDataForOrigin",
                    "{\"origin\":\"https://qualalin.github.io\",\"storageTypes\":\"cache_storage,service_workers\"}")
                    .WaitAsync(TimeSpan.FromSeconds(4));
                Directory.CreateDirectory(DataRoot);
                File.WriteAllText(WebShellMarkerPath, installedShell);
                WriteDiagnostic("web-shell-cache-cleared", new { build = WebPanelBuild });
            }
            catch (Exception error)
            {
                WriteDiagnostic("web-shell-cache-clear-failed", new { build = WebPanelBuild, error = error.Message });
            }
        }
        /// <summary>
        /// F11 switches between borderless and sizable, and the window is maximized in both states.
        /// </summary>
        private void ToggleFullScreen()
        {
            var fullScreen = FormBorderStyle == FormBorderStyle.None;
            FormBorderStyle = fullScreen ? FormBorderStyle.Sizable : FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
        }

        /// <summary>
        /// Failures that switch to the curl fallback. OperationCanceledException is included, so
        /// hitting a deadline token also falls back.
        /// </summary>
        private static bool IsUpdateTransportFailure(Exception error) =>
            error is HttpRequestException or HttpIOException or OperationCanceledException;

        /// <summary>
        /// Downloads with the system curl.exe: config files ignored, HTTPS only even for redirects,
        /// at most 3 redirects, a 15-second connect limit, caps on total time and size, and --
        /// before the URL so it is never read as an option. A non-zero exit code throws with curl's
        /// error text.
        /// </summary>
        private static async Task DownloadWithWindowsCurlAsync(string url, string destination, int seconds, long maxBytes)
        {
            var curl = Path.Combine(Environment.SystemDirectory, "curl.exe");
            if (!File.Exists(curl)) throw new IOException("Systemowy mechanizm awaryjnego pobierania nie jest dostępny.");
            var startInfo = new ProcessStartInfo(curl)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            foreach (var argument in new[]
            {
                "--disable", "--fail", "--silent", "--show-error", "--location", "--max-redirs", "3",
                "--proto", "=https", "--proto-redir", "=https", "--connect-timeout", "15",
                "--max-time", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "--max-filesize", maxBytes.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "--output", destination, "--", url
            })
                startInfo.ArgumentList.Add(argument);
            using var process = Process.Start(startInfo) ?? throw new IOException("Nie udało się uruchomić awaryjnego pobierania.");
            // Standard error is read while waiting for exit, so a full pipe buffer cannot stall
            // the child process.
            var standardError = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            var stderrText = (await standardError).Trim();
            if (process.ExitCode != 0)
                throw new IOException($"Awaryjne pobieranie nie powiodło się ({process.ExitCode}). {stderrText}");
        }

        /// <summary>
        /// Reads the manifest with HttpClient and, after a transport failure, tries once more
        /// through curl into a temporary file, limited to 30 seconds and 64 KiB.
        /// JsonSerializerOptions.Web matches the web defaults GetFromJsonAsync uses, so both paths
        /// parse the JSON the same way.
        /// </summary>
        private async Task<DesktopUpdateManifest?> ReadUpdateManifestAsync(string url, CancellationToken cancellationToken)
        {
            try { return await Http.GetFromJsonAsync<DesktopUpdateManifest>(url, cancellationToken); }
            catch (Exception error) when (IsUpdateTransportFailure(error))
            {
                WriteDiagnostic("update-manifest-transport-fallback", new { error = error.Message });
                // GetTempFileName creates an empty file that curl overwrites, and finally deletes
                // it either way.
                var path = Path.GetTempFileName();
                try
                {
                    await DownloadWithWindowsCurlAsync(url, path, 30, 64 * 1024);
                    using var stream = File.OpenRead(path);
                    return await JsonSerializer.DeserializeAsync<DesktopUpdateManifest>(stream, JsonSerializerOptions.Web);
                }
                finally { try { File.Delete(path); } catch { } }
            }
        }

        /// <summary>
        /// One update check. It skips when busy and reports staged when pending.json exists;
        /// otherwise it fetches the manifest within 20 seconds, compares versions and clears or
        /// sets the offer. On failure any earlier offer is kept and reported as still available.
        /// </summary>
        private async Task CheckForUpdateAsync()
        {
            if (checkingUpdate || downloadingUpdate) return;
            if (File.Exists(PendingUpdatePath))
            {
                PublishUpdateState("staged", "Aktualizacja jest pobrana. Kliknij „Zainstaluj teraz”, aby bezpiecznie zapisać nagranie, zainstalować nową wersję i uruchomić program ponownie.");
                return;
            }
            checkingUpdate = true;
            lastAttemptedUpdateCheckUtc = DateTimeOffset.UtcNow;
            PublishUpdateState("checking", "Sprawdzam oficjalny kanał aktualizacji Windows…");
            try
            {
                using var manifestDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var manifest = await ReadUpdateManifestAsync(
                    $"{UpdateManifestUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}", manifestDeadline.Token);
                // System.Version compares each part numerically, so 1.4.99 is older than 1.4.170;
                // an unparsable version fails the whole check.
                if (manifest is null || !Version.TryParse(manifest.Version, out var remote))
                    throw new InvalidDataException("Kanał aktualizacji nie podał poprawnej wersji.");
                var local = Version.Parse(DesktopVersion);
                // The package URL and hash are checked only when the remote version is newer:
                // HTTPS on the default port, no user info, the fixed host, a path under
                // /kamera/updates/, and 64 hex characters.
                if (remote > local &&
                    (!Uri.TryCreate(manifest.PackageUrl, UriKind.Absolute, out var packageUrl) ||
                     packageUrl.Scheme != Uri.UriSchemeHttps ||
                     !packageUrl.IsDefaultPort ||
                     packageUrl.UserInfo.Length != 0 ||
                     !string.Equals(packageUrl.Host, "qualalin.github.io", StringComparison.OrdinalIgnoreCase) ||
                     !packageUrl.AbsolutePath.StartsWith("/kamera/updates/", StringComparison.Ordinal) ||
                     manifest.Sha256?.Length != 64 || !manifest.Sha256.All(Uri.IsHexDigit)))
                    throw new InvalidDataException("Nowe wydanie ma nieprawidłowe źródło lub sumę kontrolną.");
                // A check counts as successful only after validation has passed.
                lastSuccessfulUpdateCheckUtc = DateTimeOffset.UtcNow;
                WriteDiagnostic("update-manifest", new { local = DesktopVersion, remote = manifest.Version });
                // An equal or older remote version clears any previous offer.
                if (remote <= local)
                {
                    offeredUpdate = null;
                    PublishUpdateState("current", "Wersja " + DesktopVersion + " jest aktualna. Kolejna kontrola automatycznie za 10 minut lub po powrocie do programu.");
                    return;
                }
                offeredUpdate = manifest;
                ShowUpdateOffer(manifest.Version);
                WriteDiagnostic("update-offered", new { version = manifest.Version });
            }
            catch (Exception error)
            {
                WriteDiagnostic("update-check-failed", new { error = error.Message });
                if (offeredUpdate is not null)
                    PublishUpdateState("available", $"Nie udało się ponownie sprawdzić kanału. Ostatnio wykryto {offeredUpdate.Version}. Możesz ponowić sprawdzenie.");
                else
                    PublishUpdateState("error", "Nie udało się sprawdzić aktualizacji. Sprawdź internet i ponów próbę.");
            }
            finally
            {
                checkingUpdate = false;
                checkUpdateButton.Enabled = !downloadingUpdate && !File.Exists(PendingUpdatePath);
                // Stopping and restarting the timer resets its ten-minute countdown from the end
                // of this check, whatever started it.
                if (updateCheckTimer.Enabled) { updateCheckTimer.Stop(); updateCheckTimer.Start(); }
            }
        }

        /// <summary>
        /// Relabels and enables the update button, publishes the available state and raises the
        /// tray notification.
        /// </summary>
        private void ShowUpdateOffer(string version)
        {
            updateButton.Text = "↻ Zaktualizuj do wersji " + version;
            updateButton.Enabled = true;
            PublishUpdateState("available", $"NOWA WERSJA. Wybierz „Zaktualizuj”, aby ją pobrać, bezpiecznie domknąć nagranie, zainstalować i automatycznie uruchomić program ponownie.");
            NotifyForAvailableUpdate(version);
        }

        /// <summary>
        /// Shows a 7-second balloon once per version; later checks that find the same version stay
        /// quiet.
        /// </summary>
        private void NotifyForAvailableUpdate(string version)
        {
            if (IsDisposed || string.Equals(lastNotifiedUpdateVersion, version, StringComparison.Ordinal)) return;
            updateNotification.Visible = true;
            updateNotification.ShowBalloonTip(
                7000,
                "HOME SECURITY Desktop " + version,
                "Nowa wersja jest dostępna. Możesz nadal korzystać z programu. Kliknij, aby otworzyć aplikację.",
                ToolTipIcon.Info);
            lastNotifiedUpdateVersion = version;
        }

        /// <summary>
        /// Asks for confirmation before downloading or installing, with No as the default button.
        /// After the dialog closes, the permission and disposal checks run again. The choice is
        /// also dropped if pending.json appeared or vanished, or the offered manifest was replaced,
        /// while the dialog was open.
        /// </summary>
        private async Task ConfirmAndInstallUpdateAsync()
        {
            if (!CanUseNativeUpdate || downloadingUpdate || updatePromptOpen || IsDisposed) return;
            var prepared = File.Exists(PendingUpdatePath);
            var offered = offeredUpdate;
            if (!prepared && offered is null) return;
            updatePromptOpen = true;
            DialogResult decision;
            try
            {
                // The text asks about downloading when nothing is staged, or about installing when
                // a package is.
                decision = MessageBox.Show(this,
                    $"{(prepared ? null : "Pobrać i zainstalować HOME SECURITY Desktop " + offered?.Version + " teraz?")}" +
                    $"{(prepared ? "Zainstalować pobraną aktualizację teraz?" : "")}\n\nJeśli trwa nagranie, program najpierw zapisze bieżący fragment, a potem uruchomi się ponownie. Jeśli zapis się nie powiedzie, instalacja się nie rozpocznie. Możesz wybrać Nie i dalej korzystać z programu.",
                    "HOME SECURITY · Potwierdź aktualizację",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button2);
            }
            finally { updatePromptOpen = false; }
            if (decision != DialogResult.Yes || IsDisposed || !CanUseNativeUpdate) return;
            // Druga kontrola jest celowa: okno mogło czekać na odpowiedź.
            if (prepared != File.Exists(PendingUpdatePath) || (!prepared && !ReferenceEquals(offered, offeredUpdate))) return;
            // Covers both cases: a staged package goes straight to the restart hand-off, and an
            // offer is downloaded first.
            await DownloadAndPrepareOfferedUpdateAsync();
        }

        /// <summary>
        /// Deletes only pending.json, leaving the downloaded zip in UpdateRoot, and clears the
        /// offer. The next check offers the version again if it is still newer.
        /// </summary>
        private void CancelPreparedUpdate()
        {
            // Refused while a download or hand-off runs, and after the panel was locked again.
            if (!CanUseNativeUpdate || downloadingUpdate) return;
            try
            {
                if (!File.Exists(PendingUpdatePath)) return;
                File.Delete(PendingUpdatePath);
                offeredUpdate = null;
                updateButton.Enabled = true;
                PublishUpdateState("current", "Anulowano instalację przy następnym uruchomieniu. Twoje nagrania nie zostały zmienione.");
                WriteDiagnostic("update-cancelled", new { version = DesktopVersion });
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                PublishUpdateState("error", "Nie udało się anulować przygotowanej aktualizacji. " + error.Message);
            }
        }

        /// <summary>
        /// Starts the updater helper and closes this window. Before the panel has ever been
        /// unlocked, it does so at once. Otherwise it needs an unlocked panel on a trusted page
        /// with a package staged, then asks the page to save the recording, allowing two minutes
        /// for a reply. On any failure it returns false, republishes staged, and sends
        /// desktop.update.abort if preparation had begun.
        /// </summary>
        private async Task<bool> RestartIntoPreparedUpdateAsync()
        {
            if (!panelEverUnlocked && File.Exists(PendingUpdatePath) && !IsDisposed)
            {
                if (!StartPreparedUpdateIfAny())
                {
                    PublishUpdateState("staged", "Nie udało się uruchomić aktualizacji. Zamknij inne okna HOME SECURITY i spróbuj ponownie.");
                    return false;
                }
                WriteDiagnostic("update-restart-before-login", new { version = DesktopVersion });
                PublishUpdateState("installing",
                    "Instaluję aktualizację i uruchamiam program ponownie…");
                // Closing the main form ends Main, so the process exits and the helper waiting on
                // its id can continue.
                Close();
                return true;
            }
            if (!panelUnlocked || !File.Exists(PendingUpdatePath) || webView.CoreWebView2 is null ||
                !AgentWebViewBridge.Trusted(webView.CoreWebView2.Source))
            {
                PublishUpdateState("staged",
                    "Pakiet jest pobrany, ale panel nie jest gotowy do bezpiecznego restartu. Odblokuj HOME SECURITY i wybierz „Zainstaluj teraz”.");
                return false;
            }
            // A fresh id for each attempt, so a late reply to an earlier attempt cannot complete
            // this one.
            updatePreparationId = Guid.NewGuid().ToString("N");
            // Continuations run asynchronously, so completing the source from the message handler
            // does not run the rest of this method inside that handler.
            updatePrepared = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                PublishUpdateState("preparing", "Zapisuję ostatni fragment nagrania przed instalacją. Nie wyłączaj komputera.");
                webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                {
                    type = "desktop.update.prepare",
                    id = updatePreparationId
                }));
                // WaitAsync throws TimeoutException after two minutes, which reaches the catch
                // just like a false reply.
                if (!await updatePrepared.Task.WaitAsync(TimeSpan.FromMinutes(2)))
                    throw new IOException("Nagranie nie zostało bezpiecznie zapisane. Aktualizacja wstrzymana.");
                // Checked again because during the wait the panel could lock, the window close or
                // the package be cancelled.
                if (!panelUnlocked || IsDisposed || !File.Exists(PendingUpdatePath))
                    throw new InvalidOperationException("Sesja została zamknięta przed instalacją.");
                PublishUpdateState("installing", "Nagranie zapisane. Zamykanie, instalowanie i automatyczne ponowne uruchamianie programu…");
                WriteDiagnostic("update-restart-authorized", new { version = DesktopVersion });
                if (!StartPreparedUpdateIfAny()) throw new IOException("Nie udało się uruchomić instalatora aktualizacji.");
                Close();
                return true;
            }
            catch (Exception error)
            {
                WriteDiagnostic("update-auto-restart-blocked", new { error = error.Message });
                if (webView.CoreWebView2 is not null && updatePreparationId is not null)
                {
                    try
                    {
                        webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                        {
                            type = "desktop.update.abort",
                            id = updatePreparationId
                        }));
                    }
                    catch { }
                }
                if (!IsDisposed)
                    PublishUpdateState("staged",
                        "Aktualizacja pobrana, ale automatyczny restart nie powiódł się: " + error.Message +
                        " Kliknij „Zainstaluj teraz”, aby ponowić po sprawdzeniu nagrań.");
                return false;
            }
            finally
            {
                // Cleared so that any later prepared reply is ignored.
                updatePrepared = null;
                updatePreparationId = null;
            }
        }

        /// <summary>
        /// Downloads the offered package to a .download file, using curl after a transport failure,
        /// and checks its SHA-256 against the manifest. It then moves the file into place, writes
        /// pending.json and hands off to RestartIntoPreparedUpdateAsync. If a package is already
        /// staged, it skips the download and only does the hand-off.
        /// </summary>
        private async Task DownloadAndPrepareOfferedUpdateAsync()
        {
            if (!CanUseNativeUpdate || downloadingUpdate) return;
            // Another running instance would make the helper refuse to start, so the download does
            // not begin.
            if (AnotherDesktopIsRunning())
            {
                PublishUpdateState("available", "Zamknij inne okna HOME SECURITY przed instalacją aktualizacji.");
                return;
            }
            if (File.Exists(PendingUpdatePath))
            {
                // downloadingUpdate also marks the hand-off as busy, so repeated clicks are
                // ignored while the page saves the recording.
                downloadingUpdate = true;
                try { await RestartIntoPreparedUpdateAsync(); }
                finally
                {
                    downloadingUpdate = false;
                    // Re-enabled only when the package is still staged and native updates are
                    // allowed.
                    if (!IsDisposed) updateButton.Enabled = CanUseNativeUpdate && File.Exists(PendingUpdatePath);
                }
                return;
            }
            if (offeredUpdate is not { } manifest) return;
            downloadingUpdate = true;
            // The file name includes the version, e.g. HomeSecurityDesktop-1.4.171.zip, and the
            // hash is checked on the temporary file before it gets this name.
            var packagePath = Path.Combine(UpdateRoot, "HomeSecurityDesktop-" + manifest.Version + ".zip");
            var temporaryPath = packagePath + ".download";
            updateButton.Enabled = false;
            updateButton.Text = "Pobieranie aktualizacji…";
            try
            {
                Directory.CreateDirectory(UpdateRoot);
                PublishUpdateState("downloading", "Pobieranie aktualizacji…");
                updateProgress.Visible = true;
                FileStream target;
                try
                {
                    // 25 seconds are allowed for the headers; the 15-minute deadline for the body
                    // starts only once they have arrived.
                    using var headersDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                    using var response = await Http.GetAsync(manifest.PackageUrl, HttpCompletionOption.ResponseHeadersRead, headersDeadline.Token);
                    using var downloadDeadline = new CancellationTokenSource(TimeSpan.FromMinutes(15));
                    response.EnsureSuccessStatusCode();
                    var total = response.Content.Headers.ContentLength;
                    // Percent starts at 0 only when the server sends a positive Content-Length;
                    // otherwise progress is reported in MB.
                    PublishUpdateState("downloading", "Pobieranie aktualizacji…", total is > 0 ? 0 : null, 0, total);
                    using (var source = await response.Content.ReadAsStreamAsync())
                    using (target = File.Create(temporaryPath))
                    {
                        var buffer = new byte[65_536];
                        long received = 0;
                        var lastReport = Stopwatch.StartNew();
                        int length;
                        while ((length = await source.ReadAsync(buffer, downloadDeadline.Token)) > 0)
                        {
                            await target.WriteAsync(buffer.AsMemory(0, length), downloadDeadline.Token);
                            received += length;
                            // Progress is reported at most once per 150 ms, but the chunk that
                            // reaches a known total is always reported. E.g. a 50 MiB total with
                            // 12.5 MiB received shows 25%.
                            if (lastReport.ElapsedMilliseconds < 150 && received != total) continue;
                            lastReport.Restart();
                            var percent = total is > 0 ? Math.Min(100, 100.0 * received / total.Value) : (double?)null;
                            updateProgress.Style = percent is null ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
                            if (percent is { } exactPercent) updateProgress.Value = (int)exactPercent;
                            // Without a total, the MB figure comes from integer division, so
                            // 3,500,000 bytes shows 3 MB.
                            PublishUpdateState("downloading", percent is null ? $"Pobrano {received / 1_048_576} MB" : $"Pobrano {percent.Value:0}%", percent, received, total);
                        }
                        // A body shorter or longer than the stated Content-Length is rejected.
                        if (total is not null && received != total.Value)
                            throw new InvalidDataException("Pobieranie nie jest kompletne.");
                    }
                }
                catch (Exception error) when (IsUpdateTransportFailure(error))
                {
                    // The partial file from the HttpClient attempt is deleted, and curl downloads
                    // from the start with limits of 900 seconds and 512 MiB.
                    WriteDiagnostic("update-package-transport-fallback", new { error = error.Message });
                    File.Delete(temporaryPath);
                    updateProgress.Style = ProgressBarStyle.Marquee;
                    PublishUpdateState("downloading", "Pobieranie przez zapasowe połączenie Windows…");
                    await DownloadWithWindowsCurlAsync(manifest.PackageUrl, temporaryPath, 900, 512L * 1024 * 1024);
                }
                // The hash check applies to both download paths.
                PublishUpdateState("verifying", "Sprawdzanie pakietu…");
                string actual;
                using (target = File.OpenRead(temporaryPath))
                {
                    actual = Convert.ToHexString(await SHA256.HashDataAsync(target));
                }
                if (!string.Equals(actual, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(temporaryPath);
                    WriteDiagnostic("update-hash-mismatch", new { manifest.Version, actual });
                    throw new InvalidDataException("Pobrany pakiet ma nieprawidłową sumę kontrolną.");
                }
                // Overwrites any earlier zip of the same version.
                File.Move(temporaryPath, packagePath, true);
                // pending.json is first written to a .tmp file and then moved over the real name,
                // so StartPreparedUpdateIfAny reads a complete file rather than a partly written
                // one.
                var pendingTemporaryPath = PendingUpdatePath + ".tmp";
                File.WriteAllText(pendingTemporaryPath, JsonSerializer.Serialize(new PendingUpdate(packagePath, manifest.Version, manifest.Sha256)));
                File.Move(pendingTemporaryPath, PendingUpdatePath, true);
                WriteDiagnostic("update-ready", new { version = manifest.Version, packagePath });
                updateButton.Text = "Wersja " + manifest.Version + " gotowa";
                PublishUpdateState("staged", "Pakiet sprawdzony. Zapisuję nagranie i przygotowuję automatyczny restart…");
                // Its result is not used: a failed hand-off has already published its own staged
                // message and leaves the package staged.
                await RestartIntoPreparedUpdateAsync();
            }
            catch (Exception error)
            {
                // If a preparation id is still set, the page is told to abort preparing.
                if (updatePreparationId is not null && webView.CoreWebView2 is not null)
                {
                    try
                    {
                        webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                        {
                            type = "desktop.update.abort",
                            id = updatePreparationId
                        }));
                    }
                    catch { }
                }
                WriteDiagnostic("update-download-failed", new { manifest.Version, error = error.Message });
                updateButton.Enabled = true;
                updateButton.Text = "↻ Spróbuj ponownie: " + manifest.Version;
                PublishUpdateState("error", "Aktualizacja nie została zainstalowana. " + error.Message);
            }
            finally
            {
                // Removes the temporary file after a failed download; after a successful move
                // there is nothing left to delete.
                try { File.Delete(temporaryPath); } catch { }
                downloadingUpdate = false;
                updatePrepared = null;
                updatePreparationId = null;
                if (!IsDisposed)
                {
                    updateProgress.Visible = false;
                    // Checking stays disabled while a package is staged.
                    checkUpdateButton.Enabled = !File.Exists(PendingUpdatePath);
                    if (File.Exists(PendingUpdatePath))
                        updateButton.Enabled = CanUseNativeUpdate;
                }
            }
        }
    }
}
