/*
 * Keeps a tray icon and its right-click menu in step with the stored profiles and their usage. The
 * menu is rebuilt from the profile store each time it opens. Opening it switches the usage meter
 * on, and closing it sets the meter back to whether the main window is open. ShowActive swaps the
 * icon between the app icon and a per-profile badge, then refreshes the hover tooltip with the
 * same usage figures the menu shows.
 */
using System.Windows;
using System.Windows.Forms;
using SessionsPro.Core;
using SessionsPro.Core.Usage;

namespace SessionsPro.App;

/// <summary>
/// The tray icon and its right-click menu. The menu is the app's main interface:
/// one entry per profile that opens it.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly AppController _app;
    private readonly NotifyIcon _icon;
    private readonly System.Drawing.Icon _appIcon;
    private System.Drawing.Icon? _badge;
    /// <summary>
    /// Starts as null, not the empty-string key, so the first ShowActive(null) still sets the app
    /// icon.
    /// </summary>
    private string? _shown;                       // "id:letter:color:name" last rendered

    public TrayIcon(AppController app)
    {
        _app = app;
        using var resource = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/AppIcon.ico"))!.Stream;
        _appIcon = new System.Drawing.Icon(resource, 32, 32);
        _icon = new NotifyIcon
        {
            Icon = _appIcon,
            Text = "Sessions Pro for Codex",
            Visible = true,
            ContextMenuStrip = new ContextMenuStrip(),
        };

        // Rebuilding on every open picks up new profiles, running state and usage lines since the
        // last open.
        _icon.ContextMenuStrip.Opening += (_, _) => BuildMenu();
        // Keep 5-hour usage live while the menu is open.
        _icon.ContextMenuStrip.Closed += (_, _) => _app.Usage.Service.MeterOpen = _app.MainWindowOpen;
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) _app.ShowMainWindow(false);
        };
        BuildMenu();
    }

    public void ShowActive(Profile? profile)
    {
        // The key holds every value the badge draws, so renaming or recolouring a profile redraws
        // it while a repeat call is a no-op.
        string key = profile is null ? "" : $"{profile.Id}:{profile.Letter}:{profile.Color}:{profile.DisplayName}";
        if (key == _shown) return;
        _shown = key;

        var previous = _badge;
        if (profile is null)
        {
            _badge = null;
            _icon.Icon = _appIcon;
        }
        else
        {
            _badge = ProfileIcons.TrayIcon(profile);
            _icon.Icon = _badge;
        }
        // The old badge is disposed only after the new icon is assigned, so the tray never points
        // at a disposed icon.
        previous?.Dispose();
        RefreshUsage();
    }

    /// <summary>The tray tooltip (hover) carries the same usage as the menu.</summary>
    public void RefreshUsage()
    {
        var usage = _app.Usage;
        var profiles = _app.Services.Store.Load();

        string text = "Sessions Pro for Codex";
        if (usage.Enabled && usage.ShowInTray)
        {
            var now = DateTimeOffset.UtcNow;
            // Profiles with no snapshot or no headroom are dropped, so three profiles with one
            // unmetered give a two-entry tooltip.
            var lines = profiles
                .Select(p => new { p, head = usage.Snapshot(p)?.Headroom(now) })
                .Where(x => x.head is not null)
                .Select(x => $"{x.p.DisplayName} {UsageFormat.Percent(x.head!.Value)} left")
                .ToList();
            if (lines.Count > 0) text = string.Join(" · ", lines);
        }
        else
        {
            var active = _app.ForegroundProfile;
            if (active is not null) text = $"Sessions Pro: {active.DisplayName}";
        }
        // Longer text is cut to 62 characters plus an ellipsis, so an 80-character tooltip becomes
        // 63 characters.
        _icon.Text = text.Length > 63 ? text[..62] + "…" : text;
    }

    private void BuildMenu()
    {
        var menu = _icon.ContextMenuStrip!;
        menu.Items.Clear();
        var profiles = _app.Services.Store.Load();
        var foreground = _app.ForegroundProfile;
        var usage = _app.Usage;
        // Turned on for as long as the menu is open; the Closed handler sets it back.
        usage.Service.MeterOpen = true;

        // Quick switch to the account with the most 5-hour room.
        if (usage.MostRoom(profiles) is (var best, var headroom))
        {
            menu.Items.Add($"Open account with most room ({best.DisplayName}, {UsageFormat.Percent(headroom)} left)",
                null, (_, _) => _app.OpenProfile(best));
            menu.Items.Add(new ToolStripSeparator());
        }
        if (foreground is not null)
        {
            menu.Items.Add(new ToolStripLabel("Active: " + foreground.DisplayName)
            {
                ForeColor = System.Drawing.Color.Gray,
            });
        }

        foreach (var profile in profiles)
        {
            // Checked per row on each open, so the Running suffix reflects the moment the menu
            // appears.
            bool running = ChatGPTWindows.IsRunning(profile);
            string title = profile.DisplayName + (running ? " — Running" : "");
            string? usageLine = usage.Line(profile);
            if (usageLine is not null) title += "    " + usageLine;
            var row = new ToolStripMenuItem(title, ProfileIcons.Badge(profile, 16),
                (_, _) => _app.OpenProfile(profile));
            menu.Items.Add(row);
        }

        if (usage.Enabled && profiles.Count > 0)
        {
            if (usage.MeterOnly)
            {
                menu.Items.Add("Unlock usage for all accounts: $15", null,
                    (_, _) => _app.ShowPaywall());
            }
            menu.Items.Add("Refresh usage", null, (_, _) => usage.Service.RefreshNow());
        }

        // The separator is added only when profile rows exist, and Open All only when there are at
        // least two profiles.
        if (profiles.Count > 0) menu.Items.Add(new ToolStripSeparator());
        if (profiles.Count > 1)
            menu.Items.Add("Open All Profiles", null, (_, _) => _app.OpenAll());
        menu.Items.Add("New Profile…", null, (_, _) => _app.ShowMainWindow(true));
        menu.Items.Add("Manage Profiles…", null, (_, _) => _app.ShowMainWindow(false));
        if (_app.Updates.IsAvailable)
            menu.Items.Add("Check for Updates…", null, (_, _) => _app.Updates.CheckAsync(userInitiated: true));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit Sessions Pro", null, (_, _) => _app.Quit());
    }

    public void Notify(string title, string text)
    {
        _icon.BalloonTipTitle = title;
        _icon.BalloonTipText = text;
        // The balloon asks for a 5000 ms display time.
        _icon.ShowBalloonTip(5000);
    }

    public void Dispose()
    {
        // Hidden before disposal so the icon is removed from the tray.
        _icon.Visible = false;
        _icon.Dispose();
        // _icon.Icon holds either the badge or the app icon, so both are disposed only after the
        // NotifyIcon is gone.
        _badge?.Dispose();
        _appIcon.Dispose();
    }
}
