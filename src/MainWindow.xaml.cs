using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using SessionsPro.Core;
using SessionsPro.Core.Usage;
using WpfColor = System.Windows.Media.Color;
using WpfMedia = System.Windows.Media;

namespace SessionsPro.App;

/// <summary>
/// Sessions Pro for Codex — one window for the whole product. The left list shows every profile with
/// a "running or not" light; the right panel switches between the selected profile's details, the
/// new-profile form, and settings. Each profile has its own Open button, and you can run as many as
/// you like.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Auto shows the welcome panel when there are no profiles and the selected profile's details
    /// otherwise; New and Settings each show one panel of their own.
    /// </summary>
    private enum Mode { Auto, New, Settings }

    /// <summary>The smallest set of things the list needs to show, so refreshing it is cheap.</summary>
    private sealed record Row(
        Profile Profile, WpfMedia.ImageSource? Badge, string Name, string Subtitle,
        Visibility RunningVisibility, Visibility UsageVisibility,
        double SessionUsed, double WeekUsed, WpfMedia.Brush SessionBrush, WpfMedia.Brush WeekBrush,
        double UsageOpacity, string UsageTip);

    private readonly AppController _app;
    /// <summary>
    /// Every tick runs a full Refresh, which is why the list and the usage panel both skip
    /// rebuilding when their signatures haven't changed.
    /// </summary>
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(2) };
    private Mode _mode;
    private Guid? _selectedId;
    private ProfileColor _newColor = ProfileColor.Blue;
    private Action? _bannerAction;
    private bool _refreshing;
    private string? _listSignature;
    private string? _swatchesFor;
    private string? _usageSignature;
    private CancellationTokenSource? _signIn;
    private Guid? _signInProfile;

    /// <summary>Blue, then amber, then red, as a profile gets closer to its limit. Usage doesn't warn;
    /// it just shows how full things are, so blue is the normal case.</summary>
    private static WpfMedia.Brush UsageBrush(double used) => new WpfMedia.SolidColorBrush(used >= 90
        ? WpfColor.FromRgb(0xDB, 0x3D, 0x3D)
        : used >= 70 ? WpfColor.FromRgb(0xE0, 0x8A, 0x1A) : WpfColor.FromRgb(0x2E, 0x7A, 0xEB));

    internal MainWindow(AppController app)
    {
        _app = app;
        InitializeComponent();
        LicenseHelp.Text =
            "One license works on up to 2 computers, Mac or PC. When it’s on all " +
            "its computers, deactivate one or add 3 more for " +
            "$9.99. Deactivate this PC to move the license to another one.";

        _app.ProfilesChanged += Refresh;
        _app.License.Changed += RefreshLicense;
        _app.Usage.Changed += Refresh;
        _refresh.Tick += (_, _) => Refresh();
        // Refresh runs before the timer starts, so the first paint doesn't wait two seconds.
        Loaded += (_, _) => { Refresh(); RefreshLicense(); _refresh.Start(); };
        // Each handler attached in the constructor is detached here, so a closed window isn't kept
        // alive by the controller's events and never refreshes controls that are gone.
        Closed += (_, _) => { _refresh.Stop(); _app.ProfilesChanged -= Refresh; _app.License.Changed -= RefreshLicense; _app.Usage.Changed -= Refresh; };
    }

    /// <summary>
    /// Every read loads the list from the store again, so callers that change a profile must keep
    /// using the one list they loaded and save that same list.
    /// </summary>
    private List<Profile> Profiles => _app.Services.Store.Load();

    private Profile? Selected => Profiles.FirstOrDefault(p => p.Id == _selectedId);

    /// <summary>The menu's "New Profile…" item opens this window straight to the create form.</summary>
    public void StartNewProfile()
    {
        _mode = Mode.New;
        NewName.Text = SuggestName();
        _newColor = NextColor();
        BuildSwatches(NewSwatches, _newColor, c => { _newColor = c; StartNewProfileColors(); });

        // Only offer this when we haven't already copied it once — so a second profile doesn't
        // quietly copy the same ChatGPT a second time.
        var alreadyImported = ImportRecord.ImportedInto(Profiles);
        // A profile already holding an import hides the choice here, and alreadyImported then
        // names that profile in the note below.
        NewStartChoice.Visibility = ImportRecord.ShouldOffer(NormalChatGPTHasData(), Profiles)
            ? Visibility.Visible : Visibility.Collapsed;
        NewStartEmpty.IsChecked = true;
        NewImportedNote.Text = alreadyImported is null
            ? ""
            : $"Your current ChatGPT is already in “{alreadyImported.DisplayName}”.";
        NewImportedNote.Visibility = alreadyImported is null ? Visibility.Collapsed : Visibility.Visible;
        NewStatus.Text = "";
        Refresh();
        NewName.Focus();
        NewName.SelectAll();
    }

    private bool NormalChatGPTHasData()
    {
        var chatgpt = _app.Services.ChatGPT;
        return chatgpt is not null && ChatGPTImporter.HasImportableData(chatgpt.DefaultCodexHome, chatgpt.DefaultDataDirectory);
    }

    private void StartNewProfileColors()
    {
        // Called again when clicking a swatch redraws that swatches panel, so the closure's capture
        // of _newColor updates and stays current.
        BuildSwatches(NewSwatches, _newColor, c => { _newColor = c; StartNewProfileColors(); });
    }

    // MARK: Refresh

    private void Refresh()
    {
        // Re-entrancy guard: changing the selection assigns ListBox.SelectedItem, which raises
        // SelectionChanged, which calls Refresh again. The guard breaks that loop.
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            var profiles = Profiles;

            // Rebuilding the list resets the selection, so the two-second timer only rebuilds it
            // when something *about what's shown* has actually changed.
            var rows = profiles.Select(p =>
            {
                // Running state and status text are read again for every row on every refresh, so
                // the light follows the app even when nothing was saved.
                var running = ChatGPTWindows.IsRunning(p);
                var subtitle = ChatGPTWindows.StatusText(p) + (p.IsPrimary ? " · Primary" : "");
                // What usage says about this profile, drawn on its list row. The bars are read from the
                // snapshot directly rather than from UsageController's formatted strings: the bars carry
                // the real level, the text rounds it for display.
                var usage = _app.Usage.Snapshot(p);
                // A profile with no snapshot, or a snapshot missing a window, gets 0, which draws
                // an empty blue bar.
                var session = usage?.Session?.UsedPercent ?? 0;
                var week = usage?.Weekly?.UsedPercent ?? 0;
                return new Row(p, ProfileIcons.BadgeImage(p, 60), p.DisplayName, subtitle,
                    running ? Visibility.Visible : Visibility.Collapsed,
                    usage is { Windows.Count: > 0 } ? Visibility.Visible : Visibility.Collapsed,
                    session, week, UsageBrush(session), UsageBrush(week),
                    usage is not null && usage.Status.Kind == UsageStatusKind.Ok ? 1.0 : 0.4,
                    _app.Usage.Line(p));
            }).ToList();

            // The signature covers only what the list draws as text or fades. Session and week bar
            // levels are not in it, so a bar only moves when one of these fields changes too, such
            // as the usage tip or the opacity.
            var signature = string.Join("|", rows.Select(r =>
                $"{r.Profile.Id}:{r.Name}:{r.Profile.Color}:{r.Profile.Letter}:{r.Subtitle}:{r.UsageTip}:{r.UsageOpacity}"));
            if (signature != _listSignature)
            {
                _listSignature = signature;
                ProfilesList.ItemsSource = rows;
            }

            // A saved selection whose profile was deleted or never existed falls back to the first
            // profile; with no profiles it becomes null and the detail panel stays hidden.
            if (_selectedId is null || profiles.All(p => p.Id != _selectedId))
                _selectedId = profiles.FirstOrDefault()?.Id;
            // The selection is looked up in the rows currently bound, not in the fresh rows,
            // because when the signature matched the list still holds the older Row objects and a
            // fresh Row would never be one of them.
            var selected = ProfilesList.ItemsSource?.Cast<Row>().FirstOrDefault(r => r.Profile.Id == _selectedId);
            if (!Equals(ProfilesList.SelectedItem, selected))
                ProfilesList.SelectedItem = selected; // fires SelectionChanged → re-entry guarded above

            WelcomePanel.Visibility = _mode == Mode.Auto && profiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // MoveButton is disabled while a move is copying; the card is left as it is then, so
            // it isn't hidden halfway through the copy.
            if (WelcomePanel.Visibility == Visibility.Visible && MoveButton.IsEnabled)
                MoveCard.Visibility = NormalChatGPTHasData() ? Visibility.Visible : Visibility.Collapsed;
            DetailPanel.Visibility = _mode == Mode.Auto && profiles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            NewPanel.Visibility = _mode == Mode.New ? Visibility.Visible : Visibility.Collapsed;
            SettingsPanel.Visibility = _mode == Mode.Settings ? Visibility.Visible : Visibility.Collapsed;
            if (_mode == Mode.Settings)
                RefreshUsageSettings();

            if (DetailPanel.Visibility == Visibility.Visible)
                ShowDetail();

            RefreshBanner();
        }
        finally { _refreshing = false; }
    }

    private void ShowDetail()
    {
        var p = Selected;
        if (p is null) return;

        var running = ChatGPTWindows.IsRunning(p);
        DetailBadge.Source = ProfileIcons.BadgeImage(p, 112);
        DetailName.Text = p.DisplayName;
        DetailStatus.Text = ChatGPTWindows.StatusText(p);

        // "Switch to" only earns its place once there are two things to switch between.
        OpenButton.Content = running && ChatGPTWindows.HasWindow(p) && Profiles.Count(ChatGPTWindows.IsRunning) > 1
            ? "Switch to"
            : "Open";
        QuitProfileButton.Visibility = running ? Visibility.Visible : Visibility.Collapsed;

        // The sign-in button is hidden once this profile is signed in or while a sign-in is
        // happening for it; the "signing in / cancel / result" strip replaces it then.
        var signing = _signIn is not null && _signInProfile == p.Id;
        SignInButton.Visibility = !ProfileSignIn.IsSignedIn(p.CodexHome) && !signing
            ? Visibility.Visible
            : Visibility.Collapsed;
        // After a sign-in ends, its result message stays visible for that profile until another
        // sign-in replaces it.
        SignInPanel.Visibility = signing || (_signInProfile == p.Id && SignInStatus.Text.Length > 0)
            ? Visibility.Visible
            : Visibility.Collapsed;
        CancelSignInButton.Visibility = signing ? Visibility.Visible : Visibility.Collapsed;

        // The box isn't overwritten while the user is typing in it, which the two-second refresh
        // would otherwise do.
        if (!NameBox.IsKeyboardFocusWithin) NameBox.Text = p.DisplayName;

        // Swatches are rebuilt only when the profile or its color changes; rebuilding them on
        // every tick would throw away the button under the mouse.
        if (_swatchesFor != $"{p.Id}:{p.Color}")
        {
            _swatchesFor = $"{p.Id}:{p.Color}";
            BuildSwatches(ColorSwatches, p.Color, c =>
            {
                // Update the freshest copy of this profile, not the one captured while drawing the
                // swatches.
                Update(p.Id, x => x.Color = c);
            });
        }

        PrimaryCheck.IsChecked = p.IsPrimary;
        // Primary can only be moved by checking another profile, so there is always exactly one.
        PrimaryCheck.IsEnabled = !p.IsPrimary; // unchecking without choosing the other one would leave none
        DataPath.Text = p.DataDirectory;

        ShowUsage(p);
    }

    /// <summary>
    /// The selected profile's usage, with the request behind it. Skipped when nothing that's shown
    /// has changed, so a refresh every two seconds isn't rebuilding these bars.
    /// </summary>
    private void ShowUsage(Profile p)
    {
        var controller = _app.Usage;
        UsagePanel.Visibility = controller.Enabled ? Visibility.Visible : Visibility.Collapsed;
        if (!controller.Enabled) return;

        var now = DateTimeOffset.UtcNow;
        var locked = controller.IsLocked(p);
        var snapshot = controller.Snapshot(p);
        // The minute stamp makes the panel rebuild at least once a minute, so the "Resets in"
        // countdown and the reading's age keep moving even when no new snapshot arrives.
        var signature = $"{p.Id}:{locked}:{snapshot?.FetchedAt}:{snapshot?.Status}:{now:yyyyMMddHHmm}";
        if (signature == _usageSignature) return;
        _usageSignature = signature;

        UsageWindows.Children.Clear();
        UsageLocked.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        UnlockButton.Content = "Unlock all accounts: $15";
        UsageFooter.Text = "";

        if (locked)
        {
            UsageStatus.Text = "Usage for this account is part of the full version.";
            return;
        }
        if (snapshot is null)
        {
            UsageStatus.Text = "Checking usage…";
            return;
        }

        // A snapshot that says it couldn't refresh keeps its last windows on purpose — they get
        // faded rather than removed, so a temporary failure doesn't blank the panel.
        var stale = snapshot.Status.Kind != UsageStatusKind.Ok;

        foreach (var window in snapshot.Windows)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };

            var header = new DockPanel();
            var percent = new TextBlock
            {
                Text = UsageFormat.Percent(window.UsedPercent) + " used",
                Opacity = stale ? 0.6 : 1,
            };
            DockPanel.SetDock(percent, Dock.Right);
            header.Children.Add(percent);
            header.Children.Add(new TextBlock
            {
                Text = window.Title,
            });
            row.Children.Add(header);

            // The bar itself, filled to how much of the window is used and tinted by how close that
            // is — the same three bands as on the list rows, so this reads the same way everywhere.
            var bar = new ProgressBar
            {
                Maximum = 100,
                Value = window.UsedPercent,
                Height = 6,
                Margin = new Thickness(0, 6, 0, 0),
                BorderThickness = new Thickness(0),
                Foreground = UsageBrush(window.UsedPercent),
                Background = new WpfMedia.SolidColorBrush(WpfColor.FromRgb(0xE6, 0xE6, 0xE6)),
                Opacity = stale ? 0.4 : 1,
            };
            row.Children.Add(bar);

            // A known reset time shows a countdown. An unused session with no reset time gets a
            // hint instead, and any other window shows no detail line.
            var detail = window.ResetsAt is { } at
                ? "Resets in " + UsageFormat.Countdown(at, now)
                : window.Kind == UsageWindowKind.Session && window.UsedPercent == 0
                    ? "Starts when you next use Codex" // an idle session has nothing upstream to reset
                    : null;
            if (detail is not null)
                row.Children.Add(new TextBlock
                {
                    Text = detail,
                    Foreground = (WpfMedia.Brush)FindResource("Muted"),
                    FontSize = 12,
                    Margin = new Thickness(0, 4, 0, 0),
                });

            UsageWindows.Children.Add(row);
        }

        // The status message is shown when the reading is stale or has no windows at all; a fresh
        // reading with windows needs no message.
        UsageStatus.Text = stale || snapshot.Windows.Count == 0 ? snapshot.Status.Message : "";

        // Where a reading came from and how old it is, so it can be checked rather than trusted.
        if (snapshot.Windows.Count > 0)
        {
            var parts = new List<string>();
            if (snapshot.Source is { } source)
                parts.Add("From this profile’s " + UsageSourceNames.DisplayName(source));
            if (snapshot.AccountEmail is { } email)
                parts.Add(email);
            if (snapshot.Plan is { } plan)
                parts.Add(plan);
            parts.Add(UsageFormat.Age(snapshot.FetchedAt, now));
            UsageFooter.Text = string.Join(" · ", parts);
        }
    }

    private void RefreshUsage_Click(object sender, RoutedEventArgs e)
        => _app.Usage.Service.RefreshNow();

    /// <summary>Makes the selected profile the one the usage readings are taken from (locked profiles
    /// only), and checks again straight away.</summary>
    private void ShowHereInstead_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } profile)
            _app.Usage.ChooseMeterProfile(profile.Id);
    }

    private void Unlock_Click(object sender, RoutedEventArgs e)
        => _app.ShowPaywall();

    /// <summary>Fills the usage section of Settings from what's saved, without re-entering itself.</summary>
    private void RefreshUsageSettings()
    {
        var u = _app.Usage;
        UsageEnabledCheck.IsChecked = u.Enabled;
        UsageTrayCheck.IsChecked = u.ShowInTray;
        UsageAlertsCheck.IsChecked = u.AlertsEnabled;
        // Any saved level other than "90" counts as the 80 and 95 option, so an unknown value
        // still leaves one box checked.
        Alerts8095.IsChecked = u.AlertLevels != "90";
        Alerts90.IsChecked = u.AlertLevels == "90";

        // The tray and alert options depend on usage being on, and the level choice also needs
        // alerts on.
        UsageTrayCheck.IsEnabled = UsageAlertsCheck.IsEnabled = u.Enabled;
        Alerts8095.IsEnabled = Alerts90.IsEnabled = u.Enabled && u.AlertsEnabled;
    }

    private void UsageSettings_Click(object sender, RoutedEventArgs e)
    {
        var u = _app.Usage;
        if (ReferenceEquals(sender, UsageEnabledCheck)) u.Enabled = UsageEnabledCheck.IsChecked == true;
        else if (ReferenceEquals(sender, UsageTrayCheck)) u.ShowInTray = UsageTrayCheck.IsChecked == true;
        else if (ReferenceEquals(sender, UsageAlertsCheck)) u.AlertsEnabled = UsageAlertsCheck.IsChecked == true;
        else if (ReferenceEquals(sender, Alerts90)) u.AlertLevels = "90";
        else if (ReferenceEquals(sender, Alerts8095)) u.AlertLevels = "80,95";

        // Clearing the signature forces ShowUsage to rebuild on the next pass even when the
        // snapshot and the minute are unchanged.
        _usageSignature = null; // the panel has to reflect what was just chosen
        RefreshUsageSettings();
        Refresh();
    }

    private void RefreshBanner()
    {
        if (_app.Services.ChatGPT is null)
        {
            SetBanner("The ChatGPT app isn’t installed", "Install ChatGPT from the Microsoft Store, then come back here.",
                "Get ChatGPT", () => Process.Start(new ProcessStartInfo(
                    "ms-windows-store://pdp/?ProductId=9PLM9XGG6VKS") { UseShellExecute = true }));
            return;
        }
        if (_app.Services.Store.Notice is { } notice)
        {
            // The title is chosen by whether the notice mentions "restored"; any other notice
            // reads as a list that couldn't be read.
            SetBanner(notice.Contains("restored") ? "Your profile list was restored" : "Your profile list couldn’t be read",
                notice, "OK", () => { _app.Services.Store.DismissNotice(); RefreshBanner(); });
            return;
        }
        Banner.Visibility = Visibility.Collapsed;
    }

    private void SetBanner(string title, string text, string button, Action action)
    {
        BannerTitle.Text = title;
        BannerText.Text = text;
        BannerButton.Content = button;
        _bannerAction = action;
        Banner.Visibility = Visibility.Visible;
    }

    // MARK: License

    private void RefreshLicense()
    {
        var license = _app.License;
        switch (license.Access)
        {
            case Access.Licensed licensed:
                LicenseTitle.Text = "Licensed";
                // The stored key hint is preferred; otherwise the payload's hint is shown after an
                // ellipsis.
                LicenseDetail.Text = "Key " + (license.LicenseKeyHint ?? "…" + licensed.Payload.Hint);
                SettingsLicenseStatus.Text = "Licensed (key " + (license.LicenseKeyHint ?? "…" + licensed.Payload.Hint) + "). Thank you!";
                break;
            case Access.Evaluating evaluating:
                LicenseTitle.Text = "Preview";
                // Minutes are whole total minutes and seconds are padded to two digits, so 1 hour
                // 5 minutes 7 seconds left reads "65:07".
                LicenseDetail.Text = $"{(int)evaluating.Remaining.TotalMinutes}:{evaluating.Remaining.Seconds:00} left · $15 one-time";
                SettingsLicenseStatus.Text = "Preview in progress.";
                break;
            case Access.Expired:
                LicenseTitle.Text = "Preview ended";
                LicenseDetail.Text = "Buy a license to keep using it";
                SettingsLicenseStatus.Text = "Your preview has ended.";
                break;
            default: // the preview hasn't started yet
                LicenseTitle.Text = "Free preview";
                LicenseDetail.Text = "1 hour, starts once you sign in";
                SettingsLicenseStatus.Text = "Not licensed yet. Your 1-hour preview starts once a profile is signed in to ChatGPT.";
                break;
        }

        bool isLicensed = license.IsLicensed;
        KeyEntry.Visibility = isLicensed ? Visibility.Collapsed : Visibility.Visible;
        BuyButton.Visibility = isLicensed ? Visibility.Collapsed : Visibility.Visible;
        DeactivateButton.Visibility = isLicensed ? Visibility.Visible : Visibility.Collapsed;
        ActivateButton.IsEnabled = !license.Busy;
        BuyButton.Content = license.WaitingForPayment ? "Reopen checkout" : "Buy for $15";
        LicenseMessage.Text = license.WaitingForPayment
            ? "Waiting for your payment… finish checkout in your browser."
            : (license.DevicePackPending
                ? "Finish paying for the extra computers in your browser. This PC activates on its own when you come back."
                : license.Message ?? "");
    }

    // MARK: Profile actions

    private void Update(Guid id, Action<Profile> change)
    {
        var all = Profiles;
        var profile = all.FirstOrDefault(x => x.Id == id);
        // A profile removed since the caller's read is ignored, and nothing is saved.
        if (profile is null) return;
        change(profile);
        if (!SaveProfiles(all)) return;
        _app.NotifyProfilesChanged();
    }

    /// <summary>
    /// Saves the list, or says so when it can't. This is the single place a disk failure is
    /// handled, so every caller doesn't have to repeat it. On failure the menu is not refreshed,
    /// so it can't go on offering a profile that was never really saved.
    /// </summary>
    /// <returns>True when the profiles are on disk.</returns>
    private bool SaveProfiles(List<Profile> all)
    {
        try
        {
            _app.Services.Store.Save(all);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Write($"save profiles: {e.Message}");
            MessageBox.Show(this, "Couldn’t save your profiles. " + e.Message, "Sessions Pro for Codex",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private void BuildSwatches(WrapPanel panel, ProfileColor selected, Action<ProfileColor> pick)
    {
        panel.Children.Clear();
        foreach (var color in Enum.GetValues<ProfileColor>())
        {
            // Every ProfileColor must have a hex string the WPF converter can parse, or building
            // the swatches throws.
            var wpf = (WpfColor)WpfMedia.ColorConverter.ConvertFromString(ProfileColors.Hex(color))!;

            // The button gets a bare ContentPresenter template instead of its stock one: the stock
            // template draws a pressed state and a focus ring that read as a halo around the
            // swatch. The ring on the ellipse stays the sole way to say "this one".
            var swatch = new Ellipse
            {
                Width = 26, Height = 26,
                Fill = new WpfMedia.SolidColorBrush(wpf),
                Stroke = color == selected ? WpfMedia.Brushes.Black : null,
                StrokeThickness = 2,
            };
            var button = new Button
            {
                Content = swatch,
                Margin = new Thickness(0, 0, 8, 6),
                Padding = new Thickness(0),
                Background = WpfMedia.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = color.ToString(),
            };
            button.Template = MinimalButtonTemplate();
            button.Click += (_, _) => pick(color);
            panel.Children.Add(button);
        }
    }

    private static ControlTemplate MinimalButtonTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        template.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));
        return template;
    }

    private string SuggestName()
    {
        var existing = Profiles.Select(p => p.DisplayName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var n in new[] { "Work", "Personal", "Client", "Side Project" })
            if (!existing.Contains(n)) return n;
        // Once all four names are taken the count is used, so four profiles give "Profile 5". That
        // name isn't checked against existing ones.
        return "Profile " + (Profiles.Count + 1);
    }

    private ProfileColor NextColor()
    {
        var used = Profiles.Select(p => p.Color).ToHashSet();
        var preferred = new[] { ProfileColor.Blue, ProfileColor.Green, ProfileColor.Purple, ProfileColor.Teal,
                                ProfileColor.Amber, ProfileColor.Pink, ProfileColor.Indigo, ProfileColor.Orange,
                                ProfileColor.Slate, ProfileColor.Red };
        // When all ten colors are in use, Blue is used again.
        return preferred.FirstOrDefault(c => !used.Contains(c), ProfileColor.Blue);
    }

    // MARK: Events

    private void ProfilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes raised while Refresh assigns the selection are ignored, so only the user's
        // clicks change the selection or leave the form or settings.
        if (_refreshing || ProfilesList.SelectedItem is not Row row) return;
        _selectedId = row.Profile.Id;
        _mode = Mode.Auto;
        Refresh();
    }

    private void AddButton_Click(object sender, RoutedEventArgs e) => StartNewProfile();

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        _mode = Mode.Settings;
        Refresh();
        _ = RefreshStartupAsync();
    }

    private void CancelNewButton_Click(object sender, RoutedEventArgs e) { _mode = Mode.Auto; Refresh(); }

    private void BannerButton_Click(object sender, RoutedEventArgs e) => _bannerAction?.Invoke();

    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        var name = NewName.Text.Trim();
        if (name.Length == 0) { NewName.Focus(); return; }

        if (NewStartChoice.Visibility == Visibility.Visible && NewStartImport.IsChecked == true)
        {
            // "Move current ChatGPT into it" is only offered while that ChatGPT hasn't been copied
            // into a profile yet, so a second profile doesn't quietly duplicate the same sign-in.
            if (await MoveAsync(name, _newColor, CreateButton, NewProgress, NewStatus))
                _mode = Mode.Auto;
            Refresh();
            return;
        }

        var profiles = Profiles;
        // Names are unique without regard to case, matching the checks made on rename and on move.
        if (profiles.Any(p => string.Equals(p.DisplayName, name, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "There's already a profile with that name.", "New profile",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Profile profile;
        try
        {
            var profileFolder = _app.Services.ProfileFolder(name);
            profile = new Profile
            {
                Name = name,
                Color = _newColor,
                IsPrimary = profiles.Count == 0, // the first profile becomes primary, like a first account
                DataDirectory = AppServices.ChatGPTDataFolder(profileFolder),
            };
            Directory.CreateDirectory(profile.DataDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Log.Write($"create profile folder: {ex.Message}");
            MessageBox.Show(this, "Couldn’t create a folder for this profile. Try a different name.\n\n" + ex.Message,
                "New profile", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        profiles.Add(profile);
        // When the save fails, the new folder is left on disk and the form stays open.
        if (!SaveProfiles(profiles)) return; // don't select or start a profile that isn't on disk
        _selectedId = profile.Id;
        _mode = Mode.Auto;
        _app.NotifyProfilesChanged();

        // A new profile has never signed in, so offer that right away — opening it now would just
        // drop the user on ChatGPT's sign-in with nothing telling them what that window is.
        _ = SignInAsync(profile);
    }

    /// <summary>Empty-state button: name it, then copy the current ChatGPT profile's data into it.</summary>
    private async void MoveButton_Click(object sender, RoutedEventArgs e)
        => await MoveAsync(MoveName.Text.Trim().Length > 0 ? MoveName.Text.Trim() : "Main",
            ProfileColor.Red, MoveButton, MoveProgress, MoveStatus);

    /// <summary>
    /// Copies the current ChatGPT install's profile data — never the live app folder — into a new
    /// profile named <paramref name="name"/>. Shared by the empty-state door (no profiles yet) and
    /// the new-profile form's "move my current ChatGPT in" choice.
    /// </summary>
    /// <returns>True when the profile was created. False covers every "nothing happened" exit — ChatGPT
    /// still running and not quit, missing data, a duplicate name, a folder that couldn't be
    /// created, or a copy that failed (which cleans up the half-copied folder).</returns>
    private async Task<bool> MoveAsync(string name, ProfileColor color, Button button, ProgressBar bar,
        TextBlock status)
    {
        var chatgpt = _app.Services.ChatGPT;
        if (chatgpt is null) { RefreshBanner(); return false; }

        var normal = new Profile { DataDirectory = chatgpt.DefaultDataDirectory };
        if (ChatGPTWindows.IsRunning(normal))
        {
            if (MessageBox.Show(this, "ChatGPT is open. Quit it now so its data can be copied safely?",
                    "Move my ChatGPT", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return false;
            button.IsEnabled = false;
            status.Text = "Quitting ChatGPT…";
            // The pause after quitting gives the process time to exit before it is checked again.
            try { await ChatGPTWindows.QuitAsync(normal); await Task.Delay(1500); }
            finally { button.IsEnabled = true; status.Text = ""; }
            if (ChatGPTWindows.IsRunning(normal))
            {
                status.Text = "ChatGPT is still open. Quit it from its tray icon, then try again.";
                return false;
            }
        }
        if (!ChatGPTImporter.HasImportableData(chatgpt.DefaultCodexHome, chatgpt.DefaultDataDirectory))
        {
            status.Text = "ChatGPT hasn’t been used on this PC yet. Create a new profile instead.";
            return false;
        }
        if (Profiles.Any(p => string.Equals(p.DisplayName, name, StringComparison.OrdinalIgnoreCase)))
        {
            status.Text = "There's already a profile with that name. Choose another name.";
            return false;
        }

        string folder;
        try
        {
            folder = _app.Services.ProfileFolder(name);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            status.Text = "Couldn’t create the profile’s folder: " + e.Message;
            return false;
        }
        var profile = new Profile
        {
            Name = name,
            Color = color,
            IsPrimary = Profiles.Count == 0,
            DataDirectory = AppServices.ChatGPTDataFolder(folder),
        };

        button.IsEnabled = false;
        bar.Visibility = Visibility.Visible;
        status.Text = "Copying your ChatGPT data…";
        var progress = new Progress<double>(v => bar.Value = v);
        try
        {
            // Copying can take a while, so it runs off the UI thread to keep the window from freezing.
            var copied = await Task.Run(() => ChatGPTImporter.Import(
                chatgpt.DefaultCodexHome, chatgpt.DefaultDataDirectory,
                profile.CodexHome, profile.DataDirectory, progress));
            // The import is recorded before the list is saved, so a save failure still lands in
            // the catch below and the copied folder is removed.
            ImportRecord.Write(profile, chatgpt.DefaultCodexHome);
            var all = Profiles;
            all.Add(profile);
            if (!SaveProfiles(all))
                throw new IOException("The profile list couldn’t be saved.");
            Log.Write($"moved current ChatGPT into \"{name}\" ({copied.Files} files, {copied.Bytes / 1048576} MB, {copied.Warnings.Count} warnings)");
            foreach (var w in copied.Warnings) Log.Write($"  move warning: {w}");
            status.Text = "";
            _selectedId = profile.Id;
            _app.NotifyProfilesChanged();
            _app.OpenProfile(profile);
            return true;
        }
        catch (Exception e)
        {
            status.Text = "Couldn’t copy ChatGPT’s data: " + e.Message + " Your normal ChatGPT is unchanged.";
            // Cleanup can't fail the move a second time; a folder that won't delete is left
            // behind.
            try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
            return false;
        }
        finally
        {
            button.IsEnabled = true;
            bar.Visibility = Visibility.Collapsed;
        }
    }

    private void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } profile) return;

        // An unsigned profile that isn't running goes through sign-in instead of being opened. A
        // running one is opened even when it isn't signed in.
        if (!ProfileSignIn.IsSignedIn(profile.CodexHome) && !ChatGPTWindows.IsRunning(profile))
        {
            _ = SignInAsync(profile);
            return;
        }
        _app.OpenProfile(profile);
    }

    private void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } profile) _ = SignInAsync(profile);
    }

    private void CancelSignInButton_Click(object sender, RoutedEventArgs e)
        => _signIn?.Cancel();

    private async Task SignInAsync(Profile profile)
    {
        // Only one sign-in runs at a time. The refused profile's id is still taken, so the message
        // appears on that profile's panel.
        if (_signIn is not null)
        {
            SignInStatus.Text = "Another profile is signing in. Finish that first (sign in to one profile at a time).";
            _signInProfile = profile.Id;
            Refresh();
            return;
        }

        _signIn = new CancellationTokenSource();
        _signInProfile = profile.Id;
        SignInStatus.Text = "Sign in in the private browser window that opened. Choose the account for this profile.";
        Refresh();

        try
        {
            // A profile's ChatGPT is closed before signing in to it.
            if (ChatGPTWindows.IsRunning(profile))
            {
                SignInStatus.Text = "Closing this profile’s ChatGPT for the sign-in…";
                await ChatGPTWindows.QuitAsync(profile);
                SignInStatus.Text = "Sign in in the private browser window that opened. Choose the account for this profile.";
            }

            var failure = await _app.Launcher.SignInAsync(profile, _signIn.Token);

            // A failure reported while the profile turns out to be signed in anyway shouldn't flash
            // up — the profile is signed in, which is what matters.
            if (failure is not null && ProfileSignIn.IsSignedIn(profile.CodexHome)) failure = null;

            SignInStatus.Text = failure ?? "Signed in. You can close the private browser window.";
            if (failure is null) _app.OpenProfile(profile);
        }
        catch (Exception e)
        {
            Log.Write($"sign-in: {e.Message}");
            SignInStatus.Text = "The sign-in didn’t finish. Try again.";
        }
        finally
        {
            // Refresh runs after the source is cleared, so the panel stops showing the sign-in as
            // in progress.
            _signIn.Dispose();
            _signIn = null;
            Refresh();
        }
    }

    private void CodexCliButton_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } profile) return;
        try
        {
            _app.Launcher.OpenCodexCli(profile);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(this, ex.Message, "Codex CLI", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void QuitProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } profile) return;
        QuitProfileButton.IsEnabled = false;
        try { await ChatGPTWindows.QuitAsync(profile); }
        finally { QuitProfileButton.IsEnabled = true; Refresh(); }
    }

    private void RenameButton_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (Selected is not { } p || name.Length == 0 || name == p.DisplayName) return;
        if (Profiles.Any(x => x.Id != p.Id && string.Equals(x.DisplayName, name, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "There's already a profile with that name.", "Rename",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Update(p.Id, x => x.Name = name);
    }

    private void PrimaryCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_refreshing || Selected is not { IsPrimary: false } p) return;
        var all = Profiles;
        // Every profile but this one is cleared, so exactly one stays primary.
        foreach (var each in all) each.IsPrimary = each.Id == p.Id;
        if (!SaveProfiles(all))
        {
            // The checkbox was already clicked onto this profile; don't leave it claiming a
            // change that never reached the store.
            Refresh();
            return;
        }
        _app.NotifyProfilesChanged();
    }

    private void ShowFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } p && Directory.Exists(p.DataDirectory))
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{p.DataDirectory}\"") { UseShellExecute = true });
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } p) return;
        if (MessageBox.Show(this,
                $"Delete the profile “{p.DisplayName}”?\n\nIts ChatGPT data on this PC (sign-in, local Codex threads, settings) is deleted. Chats saved in the ChatGPT account stay in the account.",
                "Delete profile", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;

        // Stop this profile's ChatGPT first so its data isn't in use while it's deleted.
        ChatGPTWindows.ForceQuit(p);

        var all = Profiles.Where(x => x.Id != p.Id).ToList();
        // The primary mark passes to the first remaining profile, so exactly one stays primary.
        if (p.IsPrimary && all.Count > 0) all[0].IsPrimary = true;
        // The folder is deleted only after the list without this profile is saved, so a failed
        // save keeps both.
        if (!SaveProfiles(all)) return;
        try
        {
            // The parent of the data folder is deleted, which is the profile's whole folder.
            Directory.Delete(System.IO.Path.GetDirectoryName(p.DataDirectory)!, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The profile is already gone from the list, so the leftover folder is the honest
            // remainder rather than a contradiction to undo.
            Log.Write($"delete folder: {ex.Message}");
        }
        _selectedId = null;
        _app.NotifyProfilesChanged();
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        if (await _app.License.ActivateAsync(KeyBox.Text))
            KeyBox.Text = "";
        else if (_app.License.DeviceLimitDevices.Count > 0)
            _app.ShowPaywall(); // this key is held by PCs already — say so somewhere that can help, not in a corner
        RefreshLicense();
    }

    private void BuyButton_Click(object sender, RoutedEventArgs e) => _app.License.Buy();

    private async void DeactivateButton_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Deactivate this PC? Your profiles here stop opening until you activate a license again.",
                "Deactivate", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        await _app.License.DeactivateThisPcAsync();
        RefreshLicense();
    }

    // MARK: Startup at sign-in

    private async Task RefreshStartupAsync()
    {
        var enabled = await StartupRegistration.IsEnabledAsync();
        // A null result means the state can't be read, so the box is disabled rather than shown as
        // a guess.
        StartupCheck.IsEnabled = enabled.HasValue;
        StartupCheck.IsChecked = enabled.GetValueOrDefault();
    }

    private async void StartupCheck_Click(object sender, RoutedEventArgs e)
    {
        // Remember the choice even if Windows refuses it right now, so the next startup sees what
        // the user asked for rather than what a refused request left behind.
        StartupRegistration.RememberChoice(_app.Services, StartupCheck.IsChecked == true);
        var after = await StartupRegistration.SetEnabledAsync(StartupCheck.IsChecked == true);

        // A refusal only matters when turning the option on; turning it off needs no message.
        if (StartupCheck.IsChecked == true && after is false)
            MessageBox.Show(this, "Windows didn't allow it. Turn Sessions Pro on in Settings → Apps → Startup.",
                "Start at sign-in", MessageBoxButton.OK, MessageBoxImage.Information);

        await RefreshStartupAsync();
    }
}
