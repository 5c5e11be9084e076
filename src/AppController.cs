/*
 * Builds the launcher, titler, license, update and usage parts over one shared AppServices, wires
 * their events to the tray and windows in Start, then routes launch arguments. Start must run
 * before HandleArguments so the tray exists and the license is running. Opening a profile passes a
 * license check first. The main window and the paywall are each kept as one lazily made instance
 * that is dropped when it closes.
 */
using System.Linq;
using System.Windows;
using SessionsPro.Core;

namespace SessionsPro.App;

/// <summary>
/// Owns what the app does and connects the tray, the windows, the launcher and the license.
/// </summary>
internal sealed class AppController : IDisposable
{
    public AppServices Services { get; } = new();
    public ProfileLauncher Launcher { get; }
    public WindowTitler Titler { get; }
    public LicenseController License { get; }
    public UpdateController Updates { get; }
    public UsageController Usage { get; }

    /// <summary>The profile whose window is in front, if any.</summary>
    public Profile? ForegroundProfile => Titler.Foreground;

    public bool MainWindowOpen => _main is { IsVisible: true };

    private TrayIcon? _tray;
    private MainWindow? _main;
    private PaywallWindow? _paywall;

    public event Action? ProfilesChanged;

    public AppController()
    {
        Launcher = new ProfileLauncher(Services);
        Titler = new WindowTitler(Services);
        License = new LicenseController(Services);
        Updates = new UpdateController(this, Services);
        Usage = new UsageController(this);
    }

    public void Start(string[] args)
    {
        // Arguments containing "key=" are left out of this log line.
        Log.Write($"start {Services.AppVersion} args=[{string.Join(" ", args.Where(a => !a.Contains("key=", StringComparison.OrdinalIgnoreCase)))}]");
        _tray = new TrayIcon(this);
        Titler.ForegroundProfileChanged += p => _tray?.ShowActive(p);

        // These handlers are attached before License.Start and Usage.Start, so events raised once
        // those are running reach the tray and windows.
        License.PaywallNeeded += () =>
        {
            Log.Write("preview over: paywall");
            ShowPaywall();
        };
        // Without a license once the countdown ends, the profiles are closed.
        License.CloseEverything += async () =>
        {
            Log.Write("no license after countdown: closing profiles");
            try { await QuitAllProfilesAsync(); }
            catch (Exception ex) { Log.Write("closing profiles: " + ex.Message); }
            // With the usage meter enabled, the app keeps running.
            if (!Usage.Enabled) Quit();
        };
        // Passed as a delegate rather than a value, so it reflects Usage.Enabled at the moment it
        // is called.
        License.KeepsRunningAfterPreview = () => Usage.Enabled;
        Usage.Changed += () => _tray?.RefreshUsage();

        Titler.Start();
        License.Start();
        StartupRegistration.EnsureEnabled(Services);
        Updates.Start();
        Usage.Start();
        HandleArguments(args, false);
    }

    /// <summary>
    /// Handles a launch: a sessionsproforcodex: link, a profile pinned to a taskbar button, a second launch
    /// of the app, or the startup task.
    /// </summary>
    public void HandleArguments(string[] args, bool fromSecondLaunch)
    {
        // Checked in order: a link wins over a pinned profile, which wins over the window. A link
        // is handled asynchronously, and nothing else runs for it.
        if (args.FirstOrDefault(a => a.StartsWith("sessionsproforcodex:", StringComparison.OrdinalIgnoreCase)) is { } link)
        {
            _ = HandleActivationLinkAsync(link);
            return;
        }

        if (TaskbarIdentity.ProfileToOpen(args) is { } pinnedId)
        {
            if (Services.Store.Load().FirstOrDefault(p => p.Id == pinnedId) is { } profile)
            {
                OpenProfile(profile);
                return;
            }

            // A pinned id with no matching profile falls through to the window rules below.
            Log.Write("pinned profile no longer exists");
        }

        // "--background" comes from the startup task: no window. A second launch always shows the window.
        if (args.Contains("--background") && !fromSecondLaunch)
            return;

        // For example, ["--background"] from the startup task returns before here, but the same
        // list forwarded by a second copy reaches this line and shows the window.
        ShowMainWindow();
    }

    /// <summary>Opens a profile, if the person is licensed; otherwise asks for one.</summary>
    public void OpenProfile(Profile profile)
    {
        if (!License.CanOpenProfiles)
        {
            ShowPaywall();
            return;
        }

        try
        {
            Launcher.Open(profile);
            // The continuation runs on a pool thread, so retitling is marshalled to the dispatcher
            // and happens about four seconds after the open.
            Task.Delay(TimeSpan.FromSeconds(4)).ContinueWith(_ => Application.Current.Dispatcher.Invoke(Titler.RetitleAll));
        }
        catch (Exception ex)
        {
            Log.Write("open failed: " + ex.Message);
            MessageBox.Show(ex.Message, "Sessions Pro for Codex", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Raised after a failed open as well, since it follows the catch.
        ProfilesChanged?.Invoke();
    }

    public void OpenAll()
    {
        // Each profile goes through OpenProfile, so without a license each one asks for the
        // paywall, which stays a single window.
        foreach (var profile in Services.Store.Load())
            OpenProfile(profile);
    }

    /// <summary>Opens the profile marked as primary, or the window if there is none.</summary>
    public void OpenPrimary()
    {
        if (Services.Store.Load().FirstOrDefault(p => p.IsPrimary) is { } primary)
            OpenProfile(primary);
        else
            ShowMainWindow();
    }

    public async Task QuitAllProfilesAsync()
    {
        // All profiles are quit at once and awaited together; listeners hear of the change only
        // after every quit finishes.
        await Task.WhenAll(Services.Store.Load().Select(ChatGPTWindows.QuitAsync));
        ProfilesChanged?.Invoke();
    }

    public void NotifyProfilesChanged()
    {
        Titler.RetitleAll();
        ProfilesChanged?.Invoke();
    }

    public void ShowMainWindow(bool newProfile = false)
    {
        if (_main is null)
        {
            _main = new MainWindow(this);
            _main.Closed += (_, _) =>
            {
                _main = null;
                // The usage meter flag follows the window: it is set when the window is shown and
                // cleared when it closes.
                Usage.Service.MeterOpen = false;
            };
        }

        Usage.Service.MeterOpen = true;
        _main.Show();
        // Show alone does not restore a minimized window, so the state is set back to Normal
        // before Activate.
        if (_main.WindowState == WindowState.Minimized)
            _main.WindowState = WindowState.Normal;
        _main.Activate();

        if (newProfile)
            _main.StartNewProfile();
    }

    public void ShowPaywall()
    {
        // Nothing is shown once licensed, and an open paywall is reused rather than duplicated.
        if (License.IsLicensed) return;
        if (_paywall is null)
        {
            _paywall = new PaywallWindow(this);
            _paywall.Closed += (_, _) => _paywall = null;
        }

        _paywall.Show();
        _paywall.Activate();
    }

    private async Task HandleActivationLinkAsync(string link)
    {
        try
        {
            switch (ActivationLink.Parse(link))
            {
                case ActivationLink.Activate activate:
                    ShowMainWindow();
                    // The paywall appears only when activation failed and the license is still not
                    // valid; a failed key on an already licensed app shows just the main window.
                    if (await License.ActivateAsync(activate.Key) is var activated && !activated && !License.IsLicensed)
                        ShowPaywall();
                    break;
                case ActivationLink.ComputersAdded:
                    // More computers were added to the license: check it again.
                    License.RetryAfterDevicePack();
                    if (License.IsLicensed)
                        ShowMainWindow();
                    else
                        ShowPaywall();
                    break;
                default:
                    Log.Write("activation link not understood; showing the app");
                    ShowMainWindow();
                    break;
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged; the caller discarded the task and never sees them.
            Log.Write("activation link failed: " + ex.Message);
        }
    }

    public void Notify(string title, string text) => _tray?.Notify(title, text);

    public void Quit()
    {
        Log.Write("quit");
        Application.Current.Shutdown();
    }

    public void Dispose()
    {
        Usage.Dispose();
        _tray?.Dispose();
        Titler.Dispose();
    }
}
