namespace SessionsPro.Core.Usage;

/// <summary>Meters the Codex quota of each profile from its Codex home. It reads on a timer off the
/// UI thread and raises its events on the synchronization context it was created on.</summary>
public sealed class UsageService : IDisposable
{
    /// <summary>A profile to meter: its name for alerts and the Codex home its readings come from.</summary>
    public sealed record Target(Guid Id, string DisplayName, DateTimeOffset CreatedAt, string CodexHome);

    // Reading is cheap, but every 5 minutes is enough while nobody looks at the numbers.
    private static readonly TimeSpan IdlePeriod = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan OpenPeriod = TimeSpan.FromSeconds(30);

    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly SessionLogs _logs = new();
    private readonly Timer _timer;
    // One read at a time: a read owns the log cache and the fired alerts.
    private readonly Lock _reading = new();
    private List<Target> _targets = [];
    private HashSet<Guid>? _only;
    private bool _meterOpen;
    private IReadOnlyDictionary<Guid, UsageSnapshot> _snapshots = new Dictionary<Guid, UsageSnapshot>();

    /// <param name="firedAlerts">Alerts fired before a restart, so they aren't raised again.</param>
    public UsageService(IEnumerable<string>? firedAlerts = null)
    {
        Alerts = new UsageAlerts(firedAlerts ?? []);
        _timer = new Timer(_ => Read());
    }

    public bool AlertsEnabled { get; set; }
    public UsageAlerts Alerts { get; }
    public bool IsRunning { get; private set; }

    /// <summary>Raised after every read.</summary>
    public event Action? Changed;
    public event Action<UsageAlert>? AlertDue;
    /// <summary>Raised with the whole fired set whenever alerts fire, for the caller to save.</summary>
    public event Action<IReadOnlyCollection<string>>? AlertsSaved;

    /// <summary>The latest snapshot of each metered profile.</summary>
    public IReadOnlyDictionary<Guid, UsageSnapshot> Snapshots => _snapshots;

    private TimeSpan Period => _meterOpen ? OpenPeriod : IdlePeriod;

    /// <summary>True while the menu or the window shows usage: it is then read more often, starting
    /// at once.</summary>
    public bool MeterOpen
    {
        get => _meterOpen;
        set
        {
            if (value == _meterOpen) return;
            _meterOpen = value;
            if (IsRunning) _timer.Change(value ? TimeSpan.Zero : Period, Period);
        }
    }

    public void Start()
    {
        IsRunning = true;
        _timer.Change(TimeSpan.Zero, Period);
    }

    public void Stop()
    {
        IsRunning = false;
        _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public void Dispose()
    {
        IsRunning = false;
        _timer.Dispose();
    }

    /// <summary>Catches up after sleep instead of waiting for the next tick.</summary>
    public void OnWake() => ReadSoon();

    /// <summary>Reads every metered profile now, off the calling thread.</summary>
    public void RefreshNow() => Task.Run(Read);

    public void UpdateTargets(IEnumerable<Target> targets)
    {
        _targets = targets.ToList();
        ReadSoon();
    }

    /// <summary>Meters only the given profiles; null meters all again.</summary>
    public void Restrict(IReadOnlyCollection<Guid>? ids)
    {
        _only = ids?.ToHashSet();
        ReadSoon();
    }

    // A changed set of profiles is read at once, so a new or newly chosen profile isn't left waiting.
    private void ReadSoon()
    {
        if (IsRunning) RefreshNow();
    }

    private void Read()
    {
        lock (_reading)
        {
            var now = DateTimeOffset.UtcNow;
            var only = _only;
            var last = _snapshots;
            var snapshots = new Dictionary<Guid, UsageSnapshot>();
            var alerts = new List<UsageAlert>();
            foreach (var target in _targets.Where(t => only is null || only.Contains(t.Id)))
            {
                var snapshot = snapshots[target.Id] = _logs.Read(target.Id, target.CodexHome, last.GetValueOrDefault(target.Id), now);
                // Only a fresh reading alerts; a failed read's kept windows were seen before.
                if (AlertsEnabled && snapshot.Status.Kind == UsageStatusKind.Ok)
                    alerts.AddRange(Alerts.Due(target.DisplayName, snapshot, now));
            }
            _snapshots = snapshots;
            var fired = alerts.Count > 0 ? Alerts.Saved(now) : null;
            Raise(() =>
            {
                foreach (var alert in alerts) AlertDue?.Invoke(alert);
                if (fired is not null) AlertsSaved?.Invoke(fired);
                Changed?.Invoke();
            });
        }
    }

    private void Raise(Action raise)
    {
        if (_context is null) raise();
        else _context.Post(_ => raise(), null);
    }
}
