namespace SessionsPro.Core.Usage;

/// <summary>Picks the account to open for the most 5-hour room.</summary>
public static class Headroom
{
    /// <summary>The profile whose snapshot has the most 5-hour room left; a tie goes to the oldest
    /// profile. Null when no snapshot has a session window.</summary>
    public static Guid? MostRoom(IEnumerable<UsageSnapshot> snapshots, IReadOnlyDictionary<Guid, DateTimeOffset> createdAt, DateTimeOffset now) =>
        snapshots.Where(s => s.Headroom(now) is not null)
            .OrderByDescending(s => s.Headroom(now))
            // A snapshot of a profile missing from the dates loses every tie.
            .ThenBy(s => createdAt.GetValueOrDefault(s.ProfileId, DateTimeOffset.MaxValue))
            .Select(s => (Guid?)s.ProfileId)
            .FirstOrDefault();
}
