namespace SessionsPro.Core.Usage;

/// <summary>Which profile the meter follows when only one can be shown.</summary>
public static class MeterProfile
{
    /// <summary>The profile metered once the preview is over: the stored choice while that profile
    /// exists, else the foreground profile, else the oldest one; null without profiles.</summary>
    public static Guid? MeterOnly(Guid? stored, Guid? foreground, IReadOnlyList<(Guid Id, DateTimeOffset CreatedAt)> profiles)
    {
        bool Exists(Guid? id) => profiles.Any(p => p.Id == id);
        return Exists(stored) ? stored
            : Exists(foreground) ? foreground
            : profiles.OrderBy(p => p.CreatedAt).Select(p => (Guid?)p.Id).FirstOrDefault();
    }

    /// <summary>The profile the tray shows: the foreground one, else the first running one, else the
    /// first profile; null without profiles.</summary>
    public static Guid? Tray(Guid? foreground, IReadOnlyList<Guid> running, IReadOnlyList<Guid> all) =>
        foreground ?? running.Cast<Guid?>().FirstOrDefault() ?? all.Cast<Guid?>().FirstOrDefault();
}
