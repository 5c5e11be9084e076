using System.Globalization;

namespace SessionsPro.Core.Usage;

/// <summary>The words and numbers the menu, tooltip and window show for usage.</summary>
public static class UsageFormat
{
    /// <summary>A whole percentage, such as "42%".</summary>
    public static string Percent(double value) => value.ToString("0", CultureInfo.InvariantCulture) + "%";

    /// <summary>A short line for a profile's menu entry and row tip: the room left in each window,
    /// or why there is none.</summary>
    public static string Line(UsageSnapshot? snapshot, bool locked, DateTimeOffset now)
    {
        if (locked) return "Usage locked";
        if (snapshot is null) return "Checking usage…";
        if (snapshot.Windows.Count == 0)
            return snapshot.Status.Kind switch
            {
                UsageStatusKind.NotSignedIn => "Not signed in",
                UsageStatusKind.ReadFailed => "Usage unreadable",
                _ => "No usage yet",
            };
        return string.Join(" · ", snapshot.Windows.Select(w => w.AsOf(now)).Select(w =>
            (w.Kind == UsageWindowKind.Weekly ? "week " : "") + Percent(100 - w.UsedPercent) + " left"));
    }

    /// <summary>The time until <paramref name="at"/>, such as "2 h 5 min" or "4 d 3 h"; a started
    /// minute counts as a whole one.</summary>
    public static string Countdown(DateTimeOffset at, DateTimeOffset now)
    {
        var minutes = Math.Max(0, (int)Math.Ceiling((at - now).TotalMinutes));
        var (days, hours, rest) = (minutes / 1440, minutes / 60 % 24, minutes % 60);
        return days > 0 ? $"{days} d {hours} h" : hours > 0 ? $"{hours} h {rest} min" : $"{rest} min";
    }

    /// <summary>How long ago <paramref name="at"/> was, such as "just now" or "5 min ago".</summary>
    public static string Age(DateTimeOffset at, DateTimeOffset now)
    {
        var age = now - at;
        return age.TotalMinutes < 1 ? "just now"
            : age.TotalHours < 1 ? $"{(int)age.TotalMinutes} min ago"
            : age.TotalDays < 1 ? $"{(int)age.TotalHours} h ago"
            : $"{(int)age.TotalDays} d ago";
    }
}
