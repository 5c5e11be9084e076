using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using SessionsPro.Core;

namespace SessionsPro.App;

/// <summary>
/// Checks for app updates and installs them by running the downloaded
/// installer quietly against this folder. The installer only runs after its
/// size and signature are checked, and this copy quits right after starting it.
/// </summary>
internal sealed class UpdateController
{
    /// <summary>
    /// One shared client serves both the feed and the installer. The 10-minute timeout covers the
    /// download; the feed check uses its own 20-second token.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(10),
    };

    private readonly AppController _app;
    private readonly AppServices _services;
    private UpdateWindow? _window;
    private bool _declinedThisRun;

    public UpdateController(AppController app, AppServices services)
    {
        _app = app;
        _services = services;
    }

    /// The update feed URL — `SESSIONSPRO_UPDATE_FEED` overrides it (testing),
    /// and the MSIX build never updates itself (Store owns that).
    static string? Feed
    {
        get
        {
            string? env = Environment.GetEnvironmentVariable("SESSIONSPRO_UPDATE_FEED");
            if (!string.IsNullOrEmpty(env)) return env;
            return StartupRegistration.IsPackaged ? null : "https://updates.example/download/windows.json";
        }
    }

    public bool IsAvailable => Feed is not null;

    /// First check shortly after startup.
    public void Start()
    {
        if (Feed is null) return;
        _ = Task.Run(async () =>
        {
            // Downloads left by an earlier run are stale.
            string updatesDirectory = Path.Combine(_services.StateDirectory, "updates");
            // Cleanup runs before the delay, so stale installers go even if the check fails.
            if (Directory.Exists(updatesDirectory))
                foreach (string stale in Directory.EnumerateFiles(updatesDirectory)) TryDelete(stale);

            await Task.Delay(TimeSpan.FromSeconds(8));
            await CheckAsync(userInitiated: false);
        });
    }

    public async Task CheckAsync(bool userInitiated)
    {
        string? feed = Feed;
        if (feed is null) return;
        UpdateManifest? manifest;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // Adds the version with "&" if the feed already has a query. "…/windows.json" becomes
            // "…/windows.json?v=1.2.0", and "…?ch=beta" becomes "…?ch=beta&v=1.2.0".
            string json = await Http.GetStringAsync(feed + (feed.Contains('?') ? "&" : "?") + "v=" + _services.AppVersion, cts.Token);
            // The manifest is parsed against the origin from AllowedOrigin. A null result is
            // treated like a network failure.
            manifest = Updates.Parse(json, AllowedOrigin(feed));
            if (manifest is null) throw new InvalidDataException("unreadable update feed");
        }
        catch (Exception exception)
        {
            Log.Write("update check failed: " + exception.Message);
            if (userInitiated) OnUi(() => MessageBox.Show(
                "Couldn't check for updates. Check your internet connection and try again.",
                "Sessions Pro for Codex"));
            return;
        }

        bool newer = Updates.IsNewer(manifest.Version, _services.AppVersion);
        Log.Write($"update check: current {_services.AppVersion}, available {manifest.Version}");
        if (!newer)
        {
            if (userInitiated) OnUi(() => MessageBox.Show(
                $"You have the latest version ({_services.AppVersion}).",
                "Sessions Pro for Codex"));
            return;
        }

        // Declined once this run: don't nag on every check.
        if (_declinedThisRun && !userInitiated) return;

        OnUi(() =>
        {
            // Only one prompt at a time. A later check brings the open one forward instead.
            if (_window is not null) { _window.Activate(); return; }
            _window = new UpdateWindow(this, manifest, _services.AppVersion);
            // Clearing the field on close lets the next check open a fresh window.
            _window.Closed += (_, _) => _window = null;
            _window.Show();
            _window.Activate();
        });
    }

    public void Decline() => _declinedThisRun = true;

    /// Downloads the installer into state storage and checks its
    /// size and signature before anything may run it.
    public async Task<string?> DownloadAsync(UpdateManifest manifest, IProgress<double> progress, CancellationToken token)
    {
        string directory = Path.Combine(_services.StateDirectory, "updates");
        Directory.CreateDirectory(directory);
        // Earlier installers are removed, so the folder holds only the file about to be written.
        foreach (string old in Directory.EnumerateFiles(directory)) TryDelete(old);
        string path = Path.Combine(directory, $"SessionsPro-{manifest.Version}-Setup.exe");
        try
        {
            using var response = await Http.GetAsync(manifest.Url,
                HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            await using (Stream source = await response.Content.ReadAsStreamAsync(token))
            await using (FileStream target = File.Create(path))
            {
                // Stop as soon as more than the manifest's declared length
                // arrives: a redirect or a compromised feed could otherwise fill the disk.
                var buffer = new byte[1 << 16];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), token);
                    done += read;
                    // The check runs after the write, so at most one 64 KiB buffer beyond Length
                    // reaches disk before the throw. The catch then deletes the file.
                    if (done > manifest.Length) throw new InvalidDataException("download is larger than expected");
                    // The fraction runs from 0 to 1, matching the progress bar's Maximum of 1. For
                    // example, 32 MiB of a 64 MiB installer reports 0.5.
                    progress.Report((double)done / manifest.Length);
                }
            }
            // A wrong size is interrupted/corrupt; a wrong signature is a
            // tampered or unsigned package. Neither may ever run.
            if (!Updates.VerifyFile(path, manifest, "GK8GiAglPs/xmH8DdL2hvCnkFMWDG0AnVA4+7CIZ8KU="))
            {
                Log.Write("update download rejected: signature or size mismatch");
                TryDelete(path);
                return null;
            }
            return path;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Log.Write("update download failed: " + exception.Message);
            TryDelete(path);
            return null;
        }
    }

    /// Runs the installer quietly against the same folder (keeps data,
    /// relaunches) and quits this copy.
    public void Install(string setupPath)
    {
        // BaseDirectory ends with a separator. Trimming it keeps the /D= value without a trailing
        // backslash.
        string directory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        Log.Write($"installing update from {setupPath} into {directory}");
        // The installer is started from the verified path only. /D= is kept last in the argument
        // string.
        Process.Start(new ProcessStartInfo(setupPath, $"/S /RELAUNCH /D={directory}")
        {
            UseShellExecute = false,
        });
        // This copy quits right after starting the installer, so the files in this folder can be
        // replaced.
        _app.Quit();
    }

    static string AllowedOrigin(string feed)
    {
        // A test feed may come from localhost; only the shipped default is
        // pinned to the real website origin.
        if (feed == "https://updates.example/download/windows.json") return "https://updates.example";
        return new Uri(feed).GetLeftPart(UriPartial.Authority);
    }

    private static void OnUi(Action action) =>
        Application.Current?.Dispatcher.BeginInvoke(action);

    private static void TryDelete(string path)
    {
        // Locked or protected files are left in place. Startup cleanup and the next download try
        // again.
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>The update prompt: version, short notes, download progress.</summary>
public partial class UpdateWindow : Window
{
    private readonly UpdateController _updates;
    private readonly UpdateManifest _manifest;
    private CancellationTokenSource? _download;

    internal UpdateWindow(UpdateController updates, UpdateManifest manifest, string currentVersion)
    {
        _updates = updates;
        _manifest = manifest;
        InitializeComponent();
        VersionText.Text = $"Version {manifest.Version} is ready. You have {currentVersion}.";
        NotesText.Text = string.IsNullOrWhiteSpace(manifest.Notes) ? "Bug fixes and improvements." : manifest.Notes;
        // Closing the window, including through Cancel, stops a running download.
        Closed += (_, _) => _download?.Cancel();
    }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        _updates.Decline();
        Close();
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = false;
        LaterButton.Content = "Cancel";
        ErrorText.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        ProgressText.Text = "Downloading the update…";
        Progress.Value = 0;
        _download = new CancellationTokenSource();
        string? path;
        try
        {
            path = await _updates.DownloadAsync(_manifest,
                new Progress<double>(p => Progress.Value = p), _download.Token);
        }
        catch (OperationCanceledException) { return; }
        if (path is null)
        {
            ProgressPanel.Visibility = Visibility.Collapsed;
            ErrorText.Text = "The update couldn't be downloaded. Try again later, or download it from updates.example.";
            ErrorText.Visibility = Visibility.Visible;
            UpdateButton.IsEnabled = true;
            LaterButton.Content = "Later";
            return;
        }
        ProgressText.Text = "Installing… Sessions Pro for Codex restarts on its own. Your ChatGPT windows stay open.";
        // Buttons are disabled before Install, so a second click can't start another installer.
        Buttons.IsEnabled = false;
        _updates.Install(path);
    }
}
