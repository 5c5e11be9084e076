namespace SessionsPro.Core.Usage;

/// <summary>An alert that a profile's usage crossed one of the chosen levels.</summary>
public sealed record UsageAlert(string Title, string Body);

/// <summary>The levels that raise alerts, and the alerts already fired. A fired alert's key names
/// the profile, the window, the level and the window's reset, so each level alerts once per
/// window period.</summary>
public sealed class UsageAlerts
{
    /// <summary>Used percentages that raise an alert.</summary>
    public List<int> Thresholds { get; set; } = [];

    private readonly HashSet<string> _fired;

    internal UsageAlerts(IEnumerable<string> fired) => _fired = fired.ToHashSet();

    /// <summary>The alerts a fresh snapshot calls for, marking them fired.</summary>
    internal List<UsageAlert> Due(string profileName, UsageSnapshot snapshot, DateTimeOffset now)
    {
        var thresholds = Thresholds;
        var alerts = new List<UsageAlert>();
        foreach (var window in snapshot.Windows)
        {
            // The reset is keyed to the minute: older logs give it counted from each line's time,
            // which moves by a second from line to line within the same period.
            var resets = (window.ResetsAt?.ToUnixTimeSeconds() + 30) / 60 * 60;
            var crossed = thresholds.Where(t => window.UsedPercent >= t).Select(t =>
                $"{snapshot.ProfileId}:{window.Kind.ToString().ToLowerInvariant()}:{t}:{resets}");
            // Every level crossed is marked, but a jump past two levels at once alerts only once.
            if (crossed.Count(_fired.Add) == 0) continue;
            alerts.Add(new UsageAlert(
                $"{profileName} has used {UsageFormat.Percent(window.UsedPercent)}",
                $"{window.Title}: {UsageFormat.Percent(window.UsedPercent)} used" +
                (window.ResetsAt is { } at ? ", resets in " + UsageFormat.Countdown(at, now) + "." : ".")));
        }
        return alerts;
    }

    /// <summary>The whole fired set to save. Keys of periods that have reset can never match again,
    /// so they are dropped first and the saved set stays small.</summary>
    internal IReadOnlyCollection<string> Saved(DateTimeOffset now)
    {
        _fired.RemoveWhere(k => long.TryParse(k[(k.LastIndexOf(':') + 1)..], out var resets) && resets <= now.ToUnixTimeSeconds());
        return _fired.ToList();
    }
}
