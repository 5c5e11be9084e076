using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SessionsPro.Core;
using SessionsPro.Core.Usage;

namespace SessionsPro.App;

/// <summary>The usage meter for the profiles' Codex quota. It feeds the usage
/// service with the stored profiles and keeps its settings in `usage.json`. Once
/// the preview is over, only one profile is metered. After a resume from sleep
/// it catches up right away.</summary>
internal sealed class UsageController : IDisposable
{
    public UsageService Service { get; }
    public event Action? Changed;

    private readonly AppController _app;
    private readonly string _file;
    private readonly Settings _settings;
    private readonly Dictionary<Guid, string> _loggedStatus = new();

    public UsageController(AppController app)
    {
        _app = app;
        _file = Path.Combine(app.Services.StateDirectory, "usage.json");
        _settings = Load(_file);
        // Alerts already fired are handed back to the service so a restart does not raise them
        // again, and each new batch is written back through AlertsSaved.
        Service = new UsageService(firedAlerts: _settings.FiredAlerts)
            { AlertsEnabled = _settings.AlertsEnabled };
        Service.Alerts.Thresholds = Thresholds(_settings.AlertLevels);
        Service.AlertDue += alert => _app.Notify(alert.Title, alert.Body);
        Service.Changed += () => { LogStatusChanges(); Changed?.Invoke(); };
        Service.AlertsSaved += keys =>
        {
            // The keys are sorted ordinally so the saved file stays the same for the same set of
            // alerts, whatever order the service reports them in.
            _settings.FiredAlerts = keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
            Save();
        };
    }

    /// <summary>Logs one line per profile whenever its usage status changes. The line
    /// names the profile by its display name, or by a short id if the profile is
    /// gone.</summary>
    private void LogStatusChanges()
    {
        var names = _app.Services.Store.Load().ToDictionary(p => p.Id, p => p.DisplayName);
        foreach (var (id, snapshot) in Service.Snapshots)
        {
            var line = snapshot.Status.Kind == UsageStatusKind.Ok
                ? "ok (" + snapshot.Source?.DisplayName() + ")"
                : snapshot.Status.Message;
            // A line is written only when the text for a profile differs from the last one logged,
            // so repeated Changed events with the same status add nothing to the log.
            if (_loggedStatus.TryGetValue(id, out var last) && last == line) continue;
            _loggedStatus[id] = line;
            // A profile missing from the store is named by the first 8 hex digits of its id, for
            // example "3f2a9c01".
            Log.Write("usage " + (names.TryGetValue(id, out var n) ? n : id.ToString("N")[..8]) + ": " + line);
        }
    }

    public bool Enabled
    {
        get => _settings.Enabled;
        set { _settings.Enabled = value; Save(); Apply(); Changed?.Invoke(); }
    }

    public bool ShowInTray
    {
        get => _settings.ShowInTray;
        set { _settings.ShowInTray = value; Save(); Changed?.Invoke(); }
    }

    public bool AlertsEnabled
    {
        get => _settings.AlertsEnabled;
        set { _settings.AlertsEnabled = value; Service.AlertsEnabled = value; Save(); }
    }

    public string AlertLevels
    {
        get => _settings.AlertLevels;
        set { _settings.AlertLevels = value; Service.Alerts.Thresholds = Thresholds(value); Save(); }
    }

    /// <summary>Set by <see cref="ApplyLicense"/> while the preview is over. In that
    /// case only the meter profile is metered.</summary>
    public bool MeterOnly { get; private set; }

    public Guid? MeterProfileId => _settings.MeterProfileId;

    /// <summary>Follows profile, license and power changes. It then hands the
    /// profiles to the service, applies the license state and starts or stops the
    /// service.</summary>
    public void Start()
    {
        _app.ProfilesChanged += UpdateTargets;
        _app.License.Changed += ApplyLicense;
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
        // Targets are handed over before the license is applied, because RestrictToMeterProfile
        // needs the stored profiles and the service needs its targets first.
        UpdateTargets();
        ApplyLicense();
        Apply();
    }

    public void Dispose()
    {
        Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        Service.Dispose();
    }

    private void Apply()
    {
        if (Enabled && !Service.IsRunning) Service.Start();
        else if (!Enabled && Service.IsRunning) Service.Stop();
    }

    // On resume, let the service catch up right away instead of waiting for its next tick.
    private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        // Only Resume is acted on; the service is poked on the UI dispatcher because SystemEvents
        // raises this event on its own thread.
        if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(Service.OnWake));
    }

    /// <summary>Hands the stored profiles and their `codex` homes to the service. In
    /// the restricted preview it limits the service to the meter profile again.</summary>
    private void UpdateTargets()
    {
        var profiles = _app.Services.Store.Load();
        Service.UpdateTargets(profiles.Select(p => new UsageService.Target(p.Id, p.DisplayName, p.CreatedAt, p.CodexHome)));
        // Handing over a new target list must not lift the restriction, so in the restricted
        // preview it is applied again after every profile change.
        if (MeterOnly) RestrictToMeterProfile(profiles);
    }

    /// <summary>Handles a change in license state. When the preview is over, the
    /// service is limited to the meter profile. Otherwise all profiles are metered
    /// again.</summary>
    private void ApplyLicense()
    {
        var preview = _app.License.PreviewOver;
        // Nothing happens when the state is unchanged, so repeated license events neither rewrite
        // the settings nor raise Changed.
        if (preview == MeterOnly) return;
        MeterOnly = preview;
        if (preview) RestrictToMeterProfile(_app.Services.Store.Load());
        else Service.Restrict(null);
        Changed?.Invoke();
    }

    /// <summary>Picks the meter profile from the stored choice, the foreground profile
    /// and the profiles' creation dates. A changed choice is saved at once. The
    /// service is then limited to that profile, or to none.</summary>
    private void RestrictToMeterProfile(List<Profile> profiles)
    {
        var id = MeterProfile.MeterOnly(
            _settings.MeterProfileId,
            _app.ForegroundProfile?.Id,
            profiles.Select(p => (p.Id, p.CreatedAt)).ToList());
        // The file is saved only when the pick differs, so a stable choice causes no disk writes
        // on each profile change.
        if (id != _settings.MeterProfileId) { _settings.MeterProfileId = id; Save(); }
        // With no pick the service is given an empty list, which meters nothing; a null list, as
        // in ApplyLicense, lifts the restriction.
        Service.Restrict(id is { } meter ? [meter] : Array.Empty<Guid>());
    }

    /// <summary>Stores the profile chosen as the meter profile. In the restricted
    /// preview, only that profile is metered.</summary>
    public void ChooseMeterProfile(Guid id)
    {
        _settings.MeterProfileId = id;
        Save();
        // The new choice takes effect at once in the restricted preview; otherwise it is only
        // stored for later.
        if (MeterOnly) Service.Restrict([id]);
        Changed?.Invoke();
    }

    /// <summary>True when, in the restricted preview, the profile is not the meter
    /// profile or no meter profile is set.</summary>
    public bool IsLocked(Profile profile) =>
        MeterOnly && (_settings.MeterProfileId is not { } id || profile.Id != id);

    /// <summary>The profile's current snapshot. It is `null` while the meter is off,
    /// while the profile is locked, or while no snapshot exists.</summary>
    public UsageSnapshot? Snapshot(Profile profile) =>
        Enabled && !IsLocked(profile) && Service.Snapshots.TryGetValue(profile.Id, out var s) ? s : null;

    /// <summary>The profile with the most headroom, together with that headroom. It is
    /// `null` while the meter is off, in the restricted preview, or when fewer than
    /// two profiles have a known headroom.</summary>
    public (Profile Profile, double Room)? MostRoom(List<Profile> profiles)
    {
        if (!Enabled || MeterOnly) return null;
        var now = DateTimeOffset.UtcNow;
        // A single known headroom gives nothing to compare, so two or more are required before any
        // pick is made.
        if (profiles.Count(p => Service.Snapshots.GetValueOrDefault(p.Id)?.Headroom(now) is not null) < 2) return null;
        var id = Headroom.MostRoom(Service.Snapshots.Values,
            profiles.ToDictionary(p => p.Id, p => p.CreatedAt),
            now);
        var profile = profiles.FirstOrDefault(p => p.Id == id);
        // The pick may name a profile outside the given list or one whose headroom is unknown, and
        // either case gives null.
        var room = profile is null ? null : Service.Snapshots[profile.Id].Headroom(now);
        return profile is null || room is null ? null : (profile, room.Value);
    }

    /// <summary>The profile whose remaining quota the tray icon shows. In the
    /// restricted preview this is always the meter profile. Otherwise the choice is
    /// made from the foreground profile and the running ones.</summary>
    public Profile? TrayProfile(List<Profile> profiles) => MeterOnly
        ? profiles.FirstOrDefault(p => p.Id == _settings.MeterProfileId)
        : MeterProfile.Tray(
            _app.ForegroundProfile?.Id,
            profiles.Where(ChatGPTWindows.IsRunning).Select(p => p.Id).ToList(),
            profiles.Select(p => p.Id).ToList()) is { } id
            ? profiles.FirstOrDefault(p => p.Id == id)
            : null;

    /// <summary>The profile's usage line. It is `null` while the meter is off.</summary>
    public string? Line(Profile profile) =>
        Enabled ? UsageFormat.Line(Snapshot(profile), IsLocked(profile), DateTimeOffset.UtcNow) : null;

    private static List<int> Thresholds(string levels) =>
        levels.Split(',').Select(t => int.TryParse(t, out var v) ? v : 0).Where(v => v > 0).OrderBy(v => v).ToList();

    // Persisted to usage.json; written to a .tmp file first and then moved into place.
    private sealed class Settings
    {
        public Guid? MeterProfileId { get; set; }
        public bool Enabled { get; set; } = true;
        public bool ShowInTray { get; set; } = true;
        public bool AlertsEnabled { get; set; } = true;
        public string AlertLevels { get; set; } = "80,95";
        public List<string> FiredAlerts { get; set; } = new();
    }

    private static Settings Load(string file)
    {
        // A missing file or a JSON "null" both fall back to the defaults.
        try { return !File.Exists(file) ? new Settings() : JsonSerializer.Deserialize<Settings>(File.ReadAllText(file)) ?? new Settings(); }
        // A corrupt settings file must not break startup.
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return new Settings(); }
    }

    private void Save()
    {
        try
        {
            var tmp = _file + ".tmp";
            // The whole file is written to the .tmp first, so a crash mid-write leaves the old
            // usage.json intact.
            File.WriteAllText(tmp, JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true }));
            // Overwrite is true, so the move replaces the existing settings file in one step.
            File.Move(tmp, _file, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed save is only logged; the in-memory settings stay as set and are written
            // again on the next change.
            Log.Write("usage settings: " + e.Message);
        }
    }
}
