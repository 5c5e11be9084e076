namespace SessionsPro.Core.Usage;

/// <summary>What the meter knows about one profile's Codex quota: its windows, how the last read
/// went, when the reading was taken and whose account it is.</summary>
public sealed record UsageSnapshot(
    Guid ProfileId, IReadOnlyList<UsageWindow> Windows, UsageStatus Status, DateTimeOffset FetchedAt,
    UsageSource? Source, string? AccountEmail, string? Plan)
{
    public UsageWindow? Session => Windows.FirstOrDefault(w => w.Kind == UsageWindowKind.Session);
    public UsageWindow? Weekly => Windows.FirstOrDefault(w => w.Kind == UsageWindowKind.Weekly);

    /// <summary>The 5-hour room left in percent, or null without a session window.</summary>
    public double? Headroom(DateTimeOffset now) => 100 - Session?.AsOf(now).UsedPercent;
}

/// <summary>One rate-limit window: how much of it is used and when it starts over.</summary>
public sealed record UsageWindow(UsageWindowKind Kind, double UsedPercent, DateTimeOffset? ResetsAt)
{
    public string Title => Kind == UsageWindowKind.Session ? "5-hour session" : "Week";

    /// <summary>The window as it stands at <paramref name="now"/>: once its reset has passed it is
    /// empty again, whatever the last reading said.</summary>
    internal UsageWindow AsOf(DateTimeOffset now) => ResetsAt <= now ? this with { UsedPercent = 0, ResetsAt = null } : this;
}

public enum UsageWindowKind { Session, Weekly }

/// <summary>How the last read of a profile went. A record, so its text says both parts.</summary>
public sealed record UsageStatus(UsageStatusKind Kind, string Message);

public enum UsageStatusKind { Ok, NotSignedIn, NoReading, ReadFailed }

/// <summary>Where a reading came from.</summary>
public enum UsageSource { SessionLogs }

public static class UsageSourceNames
{
    /// <summary>The source in words, as in "From this profile’s Codex session logs".</summary>
    public static string DisplayName(this UsageSource source) => source switch
    {
        UsageSource.SessionLogs => "Codex session logs",
        _ => throw new ArgumentOutOfRangeException(nameof(source)),
    };
}
