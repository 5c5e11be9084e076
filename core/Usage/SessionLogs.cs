using System.Buffers.Text;
using System.Text.Json;

namespace SessionsPro.Core.Usage;

/// <summary>Reads a profile's usage from its Codex home: the newest rate-limit line in its session
/// logs (`sessions/YYYY/MM/DD/rollout-*.jsonl`) and the account named in its `auth.json`.</summary>
internal sealed class SessionLogs
{
    private sealed record Reading(DateTimeOffset At, List<UsageWindow> Windows);

    // What each log held when last read, so a file that hasn't changed isn't read again.
    private readonly Dictionary<string, (DateTime Written, long Length, Reading? Reading)> _seen = new();

    public UsageSnapshot Read(Guid profileId, string codexHome, UsageSnapshot? last, DateTimeOffset now)
    {
        var auth = Path.Combine(codexHome, "auth.json");
        if (!File.Exists(auth))
            return Empty(profileId, now, new(UsageStatusKind.NotSignedIn, "Not signed in to Codex in this profile."));
        try
        {
            var (email, plan) = Account(auth);
            if (Newest(Path.Combine(codexHome, "sessions")) is not { } reading)
                return Empty(profileId, now, new(UsageStatusKind.NoReading, "No usage reading yet. It appears once Codex has been used in this profile."))
                    with { AccountEmail = email, Plan = plan };
            return new UsageSnapshot(profileId, reading.Windows.Select(w => w.AsOf(now)).ToList(),
                new(UsageStatusKind.Ok, ""), reading.At, UsageSource.SessionLogs, email, plan);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or FormatException or InvalidOperationException)
        {
            var failed = new UsageStatus(UsageStatusKind.ReadFailed, "Couldn’t read usage: " + e.Message);
            // The last windows stay, so a passing failure fades the bars instead of blanking them.
            return last is null ? Empty(profileId, now, failed) : last with { Status = failed };
        }
    }

    private static UsageSnapshot Empty(Guid profileId, DateTimeOffset now, UsageStatus status) =>
        new(profileId, [], status, now, null, null, null);

    /// <summary>The email and plan in the sign-in's id token. The token is only shown, never trusted,
    /// so its signature isn't checked. An API-key sign-in has no id token.</summary>
    private static (string? Email, string? Plan) Account(string auth)
    {
        using var file = JsonDocument.Parse(File.ReadAllText(auth));
        if (Text(Get(Get(file.RootElement, "tokens"), "id_token")) is not { } jwt) return (null, null);
        using var claims = JsonDocument.Parse(Base64Url.DecodeFromChars(jwt.Split('.').ElementAtOrDefault(1)));
        var root = claims.RootElement;
        return (Text(Get(root, "email")), Text(Get(Get(root, "https://api.openai.com/auth"), "chatgpt_plan_type")));
    }

    /// <summary>The newest reading by its own time, looked for in the most recently written logs first:
    /// a resumed session writes to the file it started in, so the folder dates don't order the readings,
    /// and parallel sessions write other lines after their last reading, so neither do the write times.
    /// A log last written before the best reading's time can't hold a newer one.</summary>
    private Reading? Newest(string sessions)
    {
        if (!Directory.Exists(sessions)) return null;
        var logs = new DirectoryInfo(sessions).EnumerateFiles("rollout-*.jsonl", SearchOption.AllDirectories)
            .OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name);
        Reading? best = null;
        foreach (var log in logs)
        {
            if (best is not null && log.LastWriteTimeUtc < best.At.UtcDateTime) break;
            if (!_seen.TryGetValue(log.FullName, out var seen) || seen.Written != log.LastWriteTimeUtc || seen.Length != log.Length)
                _seen[log.FullName] = seen = (log.LastWriteTimeUtc, log.Length, Last(log.FullName));
            if (seen.Reading is not null && (best is null || seen.Reading.At > best.At)) best = seen.Reading;
        }
        return best;
    }

    /// <summary>The file's last token-count line with rate limits.</summary>
    private static Reading? Last(string path)
    {
        // Codex may be writing the log, so it is opened without locking it.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        Reading? last = null;
        while (reader.ReadLine() is { } line)
        {
            // Most lines are conversation; only those mentioning a token count are parsed.
            if (!line.Contains("token_count")) continue;
            using var json = JsonDocument.Parse(line);
            var root = json.RootElement;
            var payload = Get(root, "payload");
            if (Text(Get(root, "type")) != "event_msg" || Text(Get(payload, "type")) != "token_count") continue;
            var at = Get(root, "timestamp").GetDateTimeOffset();
            var limits = Get(payload, "rate_limits");
            var windows = new[] { Window(UsageWindowKind.Session, Get(limits, "primary"), at), Window(UsageWindowKind.Weekly, Get(limits, "secondary"), at) }
                .OfType<UsageWindow>().ToList();
            if (windows.Count > 0) last = new(at, windows);
        }
        return last;
    }

    private static UsageWindow? Window(UsageWindowKind kind, JsonElement window, DateTimeOffset at)
    {
        if (Number(Get(window, "used_percent")) is not { } used) return null;
        // Older logs give the seconds left from the line's time instead of the reset time.
        var resetsAt = Number(Get(window, "resets_at")) is { } unix ? DateTimeOffset.FromUnixTimeSeconds((long)unix)
            : Number(Get(window, "resets_in_seconds")) is { } seconds ? at.AddSeconds(seconds)
            : (DateTimeOffset?)null;
        return new UsageWindow(kind, used, resetsAt);
    }

    // Lookups that give nothing for a missing or wrongly typed value, so optional fields need no checks.
    private static JsonElement Get(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var value) ? value : default;

    private static string? Text(JsonElement e) => e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    private static double? Number(JsonElement e) => e.ValueKind == JsonValueKind.Number ? e.GetDouble() : null;
}
