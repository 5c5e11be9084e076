/*
 * Adds the profile name to the titles of profile-owned windows and badges their taskbar buttons,
 * driven by three out-of-context WinEvent hooks for show, name-change and foreground events. Each
 * event goes from window to process id to profile through a pid map built from the stored
 * profiles. Outside RetitleAll, that map is rebuilt at most once every two seconds. A one-minute
 * timer logs the counters, clears the per-window rewrite limits and prunes badges. Dispose removes
 * the hooks that Start installed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using SessionsPro.Core;

namespace SessionsPro.App;

/// <summary>Appends "— &lt;profile name&gt;" to the titles of windows that belong to
/// profiles. This tells apart Taskbar entries, Alt-Tab and the window list. It
/// also tracks which profile owns the foreground window.</summary>
internal sealed class WindowTitler : IDisposable
{
    private const uint EVENT_OBJECT_SHOW = 0x8002;
    private const uint EVENT_OBJECT_NAMECHANGE = 0x800C;

    private readonly AppServices _services;
    /// <summary>
    /// Kept in a field so the delegate handed to the native hooks stays referenced while they are
    /// installed.
    /// </summary>
    private readonly Native.WinEventProc _proc;
    private readonly List<nint> _hooks = new();
    private Dictionary<uint, Profile> _byPid = new();
    private DateTime _mapAt = DateTime.MinValue;
    /// <summary>
    /// Title writes per window since the last minute tick. Apply stops at ten, so a window that
    /// keeps resetting its title is rewritten at most ten times a minute.
    /// </summary>
    private readonly Dictionary<nint, int> _setsThisMinute = new();
    private readonly DispatcherTimer _minute = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// Report resets these each minute. _errors also gates logging, so only the first failure in a
    /// minute is logged when it happens.
    /// </summary>
    private int _events, _retitles, _errors;

    public event Action<Profile?>? ForegroundProfileChanged;

    public Profile? Foreground { get; private set; }

    public WindowTitler(AppServices services)
    {
        _services = services;
        _proc = OnEvent;
        _minute.Tick += (_, _) => Report();
    }

    public void Start()
    {
        // WINEVENT_OUTOFCONTEXT: OnEvent runs on this thread's message loop.
        _hooks.Add(Native.SetWinEventHook(EVENT_OBJECT_SHOW, EVENT_OBJECT_SHOW,
            nint.Zero, _proc, 0, 0, Native.WINEVENT_OUTOFCONTEXT | Native.WINEVENT_SKIPOWNPROCESS));
        _hooks.Add(Native.SetWinEventHook(EVENT_OBJECT_NAMECHANGE, EVENT_OBJECT_NAMECHANGE,
            nint.Zero, _proc, 0, 0, Native.WINEVENT_OUTOFCONTEXT | Native.WINEVENT_SKIPOWNPROCESS));
        _hooks.Add(Native.SetWinEventHook(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND,
            nint.Zero, _proc, 0, 0, Native.WINEVENT_OUTOFCONTEXT | Native.WINEVENT_SKIPOWNPROCESS));
        RetitleAll();
        _minute.Start();
    }

    public void RetitleAll()
    {
        // Forced so the map reflects the current processes even if it was rebuilt less than two
        // seconds ago.
        Refresh(force: true);
        foreach (var (pid, profile) in _byPid)
            foreach (var hwnd in ChatGPTWindows.TopLevelWindows(pid))
            {
                Apply(hwnd, profile);
                Badge(hwnd, profile);
            }
    }

    private void OnEvent(nint hook, uint type, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        try { Handle(type, hwnd, idObject); }
        catch (Exception e)
        {
            if (_errors++ == 0) Log.Write("titles: window event failed: " + e.Message);
        }
    }

    private void Handle(uint type, nint hwnd, int idObject)
    {
        if (hwnd == nint.Zero || idObject != Native.OBJID_WINDOW) return;   // child controls are rejected here
        _events++;
        var pid = Native.ProcessId(hwnd);
        // Only show and foreground events from an unknown process trigger a rebuild, and that
        // rebuild is throttled.
        if (!_byPid.ContainsKey(pid) && type != EVENT_OBJECT_NAMECHANGE)
            Refresh(force: false);
        _byPid.TryGetValue(pid, out var profile);
        // Foreground becomes null when the new foreground window belongs to no profile. Listeners
        // fire only when the stored reference changes.
        if (type == Native.EVENT_SYSTEM_FOREGROUND && !ReferenceEquals(profile, Foreground))
        {
            Foreground = profile;
            ForegroundProfileChanged?.Invoke(profile);
        }
        if (profile is null) return;
        if (Native.GetAncestor(hwnd, Native.GA_ROOT) != hwnd ||
            Native.ClassName(hwnd) != "Chrome_WidgetWin_1") return;      // dropdowns, tooltips, menus
        Apply(hwnd, profile);
        Badge(hwnd, profile);
    }

    private void Apply(nint hwnd, Profile profile)
    {
        var title = Native.WindowText(hwnd);
        // For profile "Work", "New chat" becomes "New chat — Work" and a bare "ChatGPT" becomes
        // the profile's WindowTitle. A title already ending in " — Work" is left alone, so the
        // suffix is never stacked.
        if (title.Length == 0 || title == profile.WindowTitle) return;      // already titled
        var next = title == "ChatGPT" ? profile.WindowTitle : title + " — " + profile.DisplayName;
        if (title.EndsWith(" — " + profile.DisplayName, StringComparison.Ordinal)) return;  // our own title
        var n = _setsThisMinute.GetValueOrDefault(hwnd);
        if (n >= 10) return;
        _setsThisMinute[hwnd] = n + 1;
        _retitles++;
        Native.SetWindowText(hwnd, next);
    }

    /// <summary>Decorates the window's taskbar button for its profile. A failure is
    /// logged only once per minute.</summary>
    private void Badge(nint hwnd, Profile profile)
    {
        try
        {
            TaskbarBadge.Apply(hwnd, profile);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or COMException or ExternalException)
        {
            if (_errors++ == 0) Log.Write("taskbar badge failed: " + e.Message);
        }
    }

    private void Report()
    {
        if (_retitles > 0) Log.Write($"titles: {_retitles} rewrites, {_events} window events in the last minute");
        // Checked against one because the first failure was already logged when it happened.
        if (_errors > 1) Log.Write($"titles: {_errors} window events failed in the last minute");
        _retitles = 0; _errors = 0; _events = 0;
        _setsThisMinute.Clear();
        TaskbarBadge.Prune();
    }

    private void Refresh(bool force)
    {
        // A rebuild that is not forced happens only if the last one is at least two seconds old.
        if (!force && DateTime.UtcNow - _mapAt < TimeSpan.FromSeconds(2)) return;
        _byPid = ChatGPTWindows.RunningByProcess(_services.Store.Load());
        _mapAt = DateTime.UtcNow;
    }

    public void Dispose()
    {
        _minute.Stop();
        foreach (var h in _hooks) if (h != nint.Zero) Native.UnhookWinEvent(h);
        _hooks.Clear();
    }
}
