/*
 * Drives UsageService against temporary home folders with the files it reads: an auth.json holding
 * an unsigned ID token with account and plan claims, and sessions/<day>/rollout-*.jsonl logs whose
 * token_count events carry rate-limit windows. Each test writes those files, runs one refresh
 * through Read, which waits for the Changed event that ends the cycle, and inspects the resulting
 * UsageSnapshot. Alert tests pass the saved alert keys into a second service to act as a restart.
 * The last tests cover pure helpers: headroom, choosing which profile to meter or show in the
 * tray, and formatting of countdowns, ages and the status line.
 */
using System.Buffers.Text;
using System.Text.Json;
using SessionsPro.Core.Usage;

namespace SessionsPro.Core.Tests;

public sealed class UsageTests : IDisposable
{
    /// <summary>
    /// Truncated to whole seconds because reset times are written as Unix seconds; otherwise values
    /// parsed back would differ from Now by the lost fraction.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    /// <summary>
    /// A unique folder per instance; Dispose removes it only if a test created it.
    /// </summary>
    private readonly string _home = Path.Combine(Path.GetTempPath(), "usage-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_home)) Directory.Delete(_home, true);
    }

    private string Home(string name) => Directory.CreateDirectory(Path.Combine(_home, name)).FullName;

    private static void SignIn(string home, string email = "ada@example.com", string plan = "plus")
    {
        // Base64url of the serialized object, forming one token segment.
        static string Part(object o) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(o));
        var claims = new Dictionary<string, object> { ["email"] = email, ["https://api.openai.com/auth"] = new { chatgpt_plan_type = plan } };
        // Header, claims and a placeholder signature; the header names alg none, so the reader is
        // expected to use the claims without checking a signature.
        File.WriteAllText(Path.Combine(home, "auth.json"),
            JsonSerializer.Serialize(new { tokens = new { id_token = Part(new { alg = "none" }) + "." + Part(claims) + ".sig" } }));
    }

    /// <summary>Writes a rollout log, dated by its day folder and written at the given time.</summary>
    private static void Log(string home, string day, DateTimeOffset written, params string[] lines)
    {
        // The day argument becomes nested folders under sessions.
        var dir = Directory.CreateDirectory(Path.Combine(home, "sessions", day)).FullName;
        var file = Path.Combine(dir, $"rollout-{written.ToUnixTimeSeconds()}.jsonl");
        File.WriteAllLines(file, lines);
        // Sets the modification time apart from the line timestamps, so tests can make the two
        // disagree.
        File.SetLastWriteTimeUtc(file, written.UtcDateTime);
    }

    /// <summary>
    /// Builds one token_count event: primary is the 300-minute session window and secondary the
    /// 10080-minute weekly one, each with a used percent and a reset field whose name the caller
    /// chooses.
    /// </summary>
    private static string Limits(DateTimeOffset at, double session, double week, (string, long) sessionReset, (string, long)? weekReset = null)
    {
        static Dictionary<string, object> Window(double used, int minutes, (string Name, long Value) reset) =>
            new() { ["used_percent"] = used, ["window_minutes"] = minutes, [reset.Name] = reset.Value };
        // With no weekly reset given, it resets at Unix second 1, long past.
        return JsonSerializer.Serialize(new
        {
            timestamp = at, type = "event_msg",
            payload = new { type = "token_count", rate_limits = new { primary = Window(session, 300, sessionReset), secondary = Window(week, 10080, weekReset ?? ("resets_at", 1)) } },
        });
    }

    private static (string, long) ResetsAt(DateTimeOffset at) => ("resets_at", at.ToUnixTimeSeconds());

    private static UsageService Service(IEnumerable<string>? fired, params (Guid Id, string Home)[] targets)
    {
        // firedAlerts seeds the alert keys already fired, as after a restart.
        var service = new UsageService(firedAlerts: fired);
        service.UpdateTargets(targets.Select(t => new UsageService.Target(t.Id, "Work", Now, t.Home)));
        return service;
    }

    /// <summary>One read cycle, awaited through the Changed event it ends with.</summary>
    private static async Task Read(UsageService service)
    {
        // Continuations run asynchronously, so the test doesn't resume on the thread that raises
        // Changed.
        var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Action done = () => changed.TrySetResult();
        // Subscribed before RefreshNow so this cycle's Changed can't be missed; TrySetResult
        // tolerates repeated events.
        service.Changed += done;
        service.RefreshNow();
        // Fails after ten seconds instead of hanging if no Changed arrives.
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        service.Changed -= done;
    }

    private static async Task<UsageSnapshot> Meter(string home)
    {
        var id = Guid.NewGuid();
        using var service = Service(null, (id, home));
        await Read(service);
        return service.Snapshots[id];
    }

    [Fact]
    public async Task ReadsNewestRateLimitLineAndAccountFromCodexHome()
    {
        var home = Home("a");
        SignIn(home);
        // An older day with higher usage must lose to the newer log.
        Log(home, "2025/01/01", Now.AddHours(-30), Limits(Now.AddHours(-30), 90, 90, ResetsAt(Now.AddHours(1))));
        // Within one log the later token_count line, at -6 minutes, beats the one at -9, and the
        // message line between them is skipped.
        Log(home, "2025/01/02", Now.AddMinutes(-5),
            Limits(Now.AddMinutes(-9), 30, 5, ResetsAt(Now.AddHours(1))),
            """{"type":"response_item","payload":{"type":"message"}}""",
            Limits(Now.AddMinutes(-6), 42.5, 7, ResetsAt(Now.AddHours(2)), ResetsAt(Now.AddDays(3))));

        var s = await Meter(home);

        Assert.Equal(UsageStatusKind.Ok, s.Status.Kind);
        Assert.Equal((42.5, Now.AddHours(2)), (s.Session!.UsedPercent, s.Session.ResetsAt));
        Assert.Equal((7.0, Now.AddDays(3)), (s.Weekly!.UsedPercent, s.Weekly.ResetsAt));
        // FetchedAt is the time on the winning line, not the time the file was read.
        Assert.Equal(Now.AddMinutes(-6), s.FetchedAt);
        Assert.Equal(("ada@example.com", "plus", UsageSource.SessionLogs), (s.AccountEmail, s.Plan, s.Source));
    }

    [Fact]
    public async Task NewestLineWinsAcrossParallelSessions()
    {
        var home = Home("a");
        SignIn(home);
        // This file was modified later, but its line (-10 min) is older than the other file's (-4
        // min); the line with 60% wins.
        Log(home, "2025/01/02", Now.AddMinutes(-2), Limits(Now.AddMinutes(-10), 30, 5, ResetsAt(Now.AddHours(1))));
        Log(home, "2025/01/02", Now.AddMinutes(-3), Limits(Now.AddMinutes(-4), 60, 5, ResetsAt(Now.AddHours(1))));

        var s = await Meter(home);

        Assert.Equal((60.0, Now.AddMinutes(-4)), (s.Session!.UsedPercent, s.FetchedAt));
    }

    [Fact]
    public async Task OlderLogsCountResetsInSecondsFromTheLineTime()
    {
        var home = Home("a");
        SignIn(home);
        // resets_in_seconds counts from the line's timestamp: -10 minutes plus 3600 seconds is +50
        // minutes, and plus 86400 seconds is one day after -10 minutes.
        Log(home, "2025/01/02", Now, Limits(Now.AddMinutes(-10), 20, 3, ("resets_in_seconds", 3600), ("resets_in_seconds", 86400)));

        var s = await Meter(home);

        Assert.Equal(Now.AddMinutes(50), s.Session!.ResetsAt);
        Assert.Equal(Now.AddMinutes(-10).AddDays(1), s.Weekly!.ResetsAt);
    }

    /// <summary>
    /// No auth.json gives NotSignedIn, sign-in without logs gives NoReading, a truncated JSON line
    /// gives ReadFailed, and none of them has windows.
    /// </summary>
    [Theory]
    [InlineData(false, null, UsageStatusKind.NotSignedIn)]
    [InlineData(true, null, UsageStatusKind.NoReading)]
    [InlineData(true, """{"type":"event_msg","payload":{"type":"token_count","rate_limits":""", UsageStatusKind.ReadFailed)]
    public async Task StatusSaysWhyThereIsNoReading(bool signedIn, string? line, UsageStatusKind expected)
    {
        var home = Home("a");
        if (signedIn) SignIn(home);
        if (line is not null) Log(home, "2025/01/02", Now, line);

        var s = await Meter(home);

        Assert.Equal(expected, s.Status.Kind);
        Assert.Empty(s.Windows);
    }

    [Fact]
    public async Task FailedReadKeepsTheLastWindows()
    {
        var home = Home("a");
        SignIn(home);
        Log(home, "2025/01/01", Now.AddHours(-1), Limits(Now.AddHours(-1), 30, 5, ResetsAt(Now.AddHours(1))));
        var id = Guid.NewGuid();
        using var service = Service(null, (id, home));
        await Read(service);
        var good = service.Snapshots[id];

        // A newer token_count line with an unreadable timestamp and no rate_limits makes this read
        // fail.
        Log(home, "2025/01/02", Now, """{"timestamp":"x","type":"event_msg","payload":{"type":"token_count"}}""");
        await Read(service);

        Assert.Equal(UsageStatusKind.ReadFailed, service.Snapshots[id].Status.Kind);
        // The windows from the earlier good read are kept.
        Assert.Equal(good.Windows, service.Snapshots[id].Windows);
    }

    [Fact]
    public async Task RestrictMetersOnlyTheGivenProfiles()
    {
        var (a, b) = (Guid.NewGuid(), Guid.NewGuid());
        using var service = Service(null, (a, Home("a")), (b, Home("b")));

        // Only b is metered; an empty list then meters none, and null lifts the restriction.
        service.Restrict([b]);
        await Read(service);
        Assert.Equal([b], service.Snapshots.Keys);

        service.Restrict([]);
        await Read(service);
        Assert.Empty(service.Snapshots);

        service.Restrict(null);
        await Read(service);
        // Both sides are ordered, since the checked key order isn't guaranteed.
        Assert.Equal(new[] { a, b }.Order(), service.Snapshots.Keys.Order());
    }

    [Fact]
    public async Task EachLevelAlertsOncePerWindowPeriodAcrossRestarts()
    {
        var home = Home("a");
        SignIn(home);
        var reset = Now.AddHours(1);
        Log(home, "2025/01/01", Now.AddHours(-1), Limits(Now.AddHours(-1), 85, 10, ResetsAt(reset)));
        var id = Guid.NewGuid();
        var alerts = new List<UsageAlert>();
        IReadOnlyCollection<string> saved = [];
        UsageService Start(IEnumerable<string>? fired)
        {
            var service = Service(fired, (id, home));
            // Levels at 80 and 95, so a session at 85 crosses only 80.
            service.Alerts.Thresholds = [80, 95];
            service.AlertDue += alerts.Add;
            service.AlertsSaved += keys => saved = keys;
            return service;
        }

        using var first = Start(null);
        await Read(first);
        Assert.Empty(alerts); // alerts are off until enabled
        first.AlertsEnabled = true;
        await Read(first);
        // With alerts on, two reads raise the 80 alert just once.
        await Read(first);
        Assert.Single(alerts);
        // Key is id:window:level:reset, with the reset rounded to the nearest minute in Unix
        // seconds by adding 30, integer-dividing by 60 and multiplying by 60.
        Assert.Equal([$"{id}:session:80:{(reset.ToUnixTimeSeconds() + 30) / 60 * 60}"], saved);

        // The restarted service gets the saved keys, so it doesn't raise the same alert again.
        using var restarted = Start(saved);
        restarted.AlertsEnabled = true;
        await Read(restarted);
        Assert.Single(alerts);

        // A new period alerts again, once, though it passed both levels.
        Log(home, "2025/01/02", Now, Limits(Now, 97, 10, ResetsAt(reset.AddHours(5))));
        await Read(restarted);
        Assert.Equal(2, alerts.Count);
        // Three keys: the first period's 80, plus both 80 and 95 for the new period.
        Assert.Equal(3, saved.Count);
    }

    [Theory]
    [InlineData(30.0, 60, 70.0)]
    [InlineData(30.0, -1, 100.0)] // the window has reset: empty again
    [InlineData(null, 0, null)]
    public void HeadroomIsTheSessionRoomLeft(double? used, int resetInMinutes, double? expected)
    {
        // Headroom is 100 minus session usage, so 30 used gives 70; past its reset the window
        // counts as empty, and with no session window there is no value.
        var windows = used is { } u ? new[] { new UsageWindow(UsageWindowKind.Session, u, Now.AddMinutes(resetInMinutes)) } : [];
        var snapshot = new UsageSnapshot(Guid.NewGuid(), windows, new(UsageStatusKind.Ok, ""), Now, UsageSource.SessionLogs, null, null);

        Assert.Equal(expected, snapshot.Headroom(Now));
    }

    [Fact]
    public void MostRoomGoesToTheOldestProfileOnATie()
    {
        var (older, newer, fuller, none) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        UsageSnapshot Snapshot(Guid id, params UsageWindow[] windows) => new(id, windows, new(UsageStatusKind.Ok, ""), Now, null, null, null);
        var snapshots = new[]
        {
            Snapshot(fuller, new UsageWindow(UsageWindowKind.Session, 70, null)),
            Snapshot(newer, new UsageWindow(UsageWindowKind.Session, 20, null)),
            Snapshot(older, new UsageWindow(UsageWindowKind.Session, 20, null)),
            Snapshot(none, new UsageWindow(UsageWindowKind.Weekly, 0, null)),
        };
        // fuller has the least room; older and newer tie at 20 used, and older's earlier creation
        // breaks the tie; none has only a weekly window and isn't picked.
        var created = new Dictionary<Guid, DateTimeOffset> { [fuller] = Now.AddDays(-9), [newer] = Now, [older] = Now.AddDays(-1), [none] = Now.AddDays(-9) };

        Assert.Equal(older, Headroom.MostRoom(snapshots, created, Now));
    }

    // Profiles by index: 0 is the oldest, 1 the newer; 9 is a profile that no longer exists; -1 is none.
    private static readonly Guid[] Ids = [Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid()];
    /// <summary>
    /// Index 9 maps to Ids[2], which no profile list passed to MeterOnly contains.
    /// </summary>
    private static Guid? Pick(int i) => i < 0 ? null : i == 9 ? Ids[2] : Ids[i];

    [Theory]
    [InlineData(1, 0, 2, 1)]  // the stored choice
    [InlineData(9, 1, 2, 1)]  // stored one gone: the foreground one
    [InlineData(9, -1, 2, 0)] // else the oldest
    [InlineData(0, 1, 0, -1)] // no profiles
    public void MeterOnlyPicksTheStoredForegroundOrOldestProfile(int stored, int foreground, int profiles, int expected)
    {
        // Ids[1] is listed first, but Ids[0] was created a day earlier, so the oldest is not
        // simply the first in the list; Take keeps 0 or 2 entries.
        var list = new[] { (Ids[1], Now), (Ids[0], Now.AddDays(-1)) }.Take(profiles).ToList();
        Assert.Equal(Pick(expected), MeterProfile.MeterOnly(Pick(stored), Pick(foreground), list));
    }

    /// <summary>
    /// The running list puts Ids[2] first, so with no foreground profile Ids[2] wins even though it
    /// is last among all profiles; Ids[..profiles] gives the first 0 or 3 ids.
    /// </summary>
    [Theory]
    [InlineData(1, true, 3, 1)]
    [InlineData(-1, true, 3, 2)]   // the first running one
    [InlineData(-1, false, 3, 0)]  // the first of all
    [InlineData(-1, false, 0, -1)] // no profiles
    public void TrayPicksTheForegroundRunningOrFirstProfile(int foreground, bool running, int profiles, int expected) =>
        Assert.Equal(Pick(expected), MeterProfile.Tray(Pick(foreground), running ? [Ids[2], Ids[1]] : [], Ids[..profiles]));

    /// <summary>
    /// Rounds up to the minute: 0.4 shows 1 min, 125 is 2 h 5 min, 5940 is exactly 4 d 3 h and
    /// shows no minutes, and a past time clamps to 0 min.
    /// </summary>
    [Theory]
    [InlineData(0.4, "1 min")]
    [InlineData(125, "2 h 5 min")]
    [InlineData(5940, "4 d 3 h")]
    [InlineData(-3, "0 min")]
    public void CountdownRoundsUpToTheMinute(double minutes, string expected) =>
        Assert.Equal(expected, UsageFormat.Countdown(Now.AddMinutes(minutes), Now));

    /// <summary>
    /// Under a minute reads just now; 150 minutes shows 2 h and 3000 minutes shows 2 d, with
    /// remainders dropped.
    /// </summary>
    [Theory]
    [InlineData(0.5, "just now")]
    [InlineData(5, "5 min ago")]
    [InlineData(150, "2 h ago")]
    [InlineData(3000, "2 d ago")]
    public void AgeSaysHowLongAgo(double minutes, string expected) =>
        Assert.Equal(expected, UsageFormat.Age(Now.AddMinutes(-minutes), Now));

    /// <summary>
    /// Locked wins over everything, a null snapshot means not yet read, no windows shows the
    /// status, and otherwise 42.4 used shows 58% left while the weekly window past its reset shows
    /// 100% left.
    /// </summary>
    [Theory]
    [InlineData(true, 0, "Usage locked")]
    [InlineData(false, -1, "Checking usage…")]
    [InlineData(false, 0, "Not signed in")]
    [InlineData(false, 2, "58% left · week 100% left")] // the week has reset
    public void LineSaysTheRoomLeftOrWhyNot(bool locked, int windows, string expected)
    {
        UsageWindow[] all = [new(UsageWindowKind.Session, 42.4, Now.AddHours(1)), new(UsageWindowKind.Weekly, 80, Now.AddHours(-1))];
        var snapshot = windows < 0 ? null
            : new UsageSnapshot(Guid.NewGuid(), all[..windows], new(UsageStatusKind.NotSignedIn, ""), Now, null, null, null);

        Assert.Equal(expected, UsageFormat.Line(snapshot, locked, Now));
    }
}
