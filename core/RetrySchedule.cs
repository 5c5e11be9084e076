namespace SessionsPro.Core;

/// <summary>When to try a failing request again: the wait doubles from the first delay up to the cap.</summary>
public sealed class RetrySchedule(TimeSpan first, TimeSpan max)
{
    DateTimeOffset _next = DateTimeOffset.MinValue;
    TimeSpan _delay;

    /// <summary>Failures in a row since the last success or reset.</summary>
    public int Failures { get; private set; }

    public bool IsDue(DateTimeOffset now) => now >= _next;

    /// <summary>Records a failure and schedules the next try; returns the wait until it.</summary>
    public TimeSpan Failed(DateTimeOffset now)
    {
        _delay = Failures++ == 0 ? first : _delay * 2;
        if (_delay > max) _delay = max;
        _next = now + _delay;
        return _delay;
    }

    /// <summary>Due now, with the doubling started over.</summary>
    public void Reset()
    {
        Failures = 0;
        _next = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// The next try waits until <paramref name="time"/>. Callers set it once a try has settled, so the
    /// run of failures ends and a later failure waits the first delay again.
    /// </summary>
    public void NotBefore(DateTimeOffset time)
    {
        Failures = 0;
        _next = time;
    }
}
