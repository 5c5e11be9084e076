using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ComponentModel;
using SessionsPro.Core;

namespace SessionsPro.App;

/// <summary>
/// Finds and controls one profile's ChatGPT windows by process, so the right tasks can be quit whatever
/// the windows say, and so each profile can be brought to the front on its own.
/// </summary>
internal static class ChatGPTWindows
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);

    /// <summary>
    /// The main process a ChatGPT install opens with the given --user-data-dir: the one whose message
    /// window carries that directory as its title.
    /// </summary>
    public static uint MainProcessId(Profile profile)
    {
        // A profile's process is identified by the title of its message window, not by its command
        // line or window titles.
        var hwnd = FindMessageWindow(profile.DataDirectory);
        return hwnd == IntPtr.Zero ? 0 : Native.ProcessId(hwnd);
    }

    public static bool IsRunning(Profile profile) => MainProcessId(profile) != 0;

    public static bool HasWindow(Profile profile)
    {
        var pid = MainProcessId(profile);
        return pid != 0 && TopLevelWindows(pid).Count > 0;
    }

    /// <summary>The status a profile shows on its row.</summary>
    public static string StatusText(Profile profile)
    {
        if (!IsRunning(profile)) return "Not running";
        return HasWindow(profile) ? "Running" : "Running in the background";
    }

    /// <summary>Map from a running ChatGPT process's main process id to the profile that owns it.</summary>
    public static Dictionary<uint, Profile> RunningByProcess(IEnumerable<Profile> profiles)
    {
        var map = new Dictionary<uint, Profile>();
        foreach (var profile in profiles)
        {
            var pid = MainProcessId(profile);
            // If two profiles resolve to the same pid, the later one replaces the earlier in the
            // map.
            if (pid != 0) map[pid] = profile;
        }

        return map;
    }

    /// <summary>The process's visible, titled top-level windows.</summary>
    public static List<IntPtr> TopLevelWindows(uint pid)
    {
        var result = new List<IntPtr>();
        Native.EnumWindows((h, _) =>
        {
            // Only visible, titled Chrome_WidgetWin_1 windows count. Hidden helper windows and
            // untitled ones are left out.
            if (Native.ProcessId(h) == pid && Native.IsWindowVisible(h)
                && Native.ClassName(h) == "Chrome_WidgetWin_1" && Native.WindowText(h).Length > 0)
                result.Add(h);
            return true;
        }, IntPtr.Zero);
        return result;
    }

    /// <summary>Brings the profile's ChatGPT window to the front. False if it has none.</summary>
    public static bool BringToFront(Profile profile)
    {
        var pid = MainProcessId(profile);
        if (pid == 0) return false;
        var hwnd = TopLevelWindows(pid).FirstOrDefault();
        if (hwnd == IntPtr.Zero) return false;
        // A minimized window is restored first, because bringing it to the front alone would leave
        // it minimized.
        if (Native.IsIconic(hwnd)) Native.ShowWindow(hwnd, Native.SW_RESTORE);
        Native.SetForegroundWindow(hwnd);
        return true;
    }

    /// <summary>
    /// Quits the profile's ChatGPT: closes its windows, waits for the process to finish on its own, then
    /// ends it.
    /// </summary>
    public static Task QuitAsync(Profile profile) => QuitGracefullyAsync(profile, TimeSpan.FromSeconds(10));

    /// <summary>
    /// Ends ChatGPT immediately, tearing down its child processes with it.
    /// </summary>
    public static void ForceQuit(Profile profile)
    {
        var pid = MainProcessId(profile);
        if (pid == 0) return;
        try
        {
            using var process = Process.GetProcessById((int)pid);
            process.Kill(entireProcessTree: true);
        }
        catch (ArgumentException) { }      // the PID exits between the probe and the lookup
        catch (InvalidOperationException) { } // the same exit between GetProcessById and Kill
    }

    public static async Task QuitGracefullyAsync(Profile profile, TimeSpan timeout)
    {
        var pid = MainProcessId(profile);
        if (pid == 0) return;

        Process process;
        // The process may exit between the pid lookup and this call, and in that case there is
        // nothing left to quit.
        try { process = Process.GetProcessById((int)pid); }
        catch (ArgumentException) { return; }

        using (process)
        {
            var windows = TopLevelWindows(pid);
            foreach (var w in windows)
                Native.PostMessage(w, Native.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            var started = DateTime.UtcNow;

            // A window asking for confirmation can keep the process alive: once no top-level windows
            // have been left for WindowsGoneGrace, the process is ended.
            DateTime? windowsGoneAt = windows.Count == 0 ? started - WindowsGoneGrace : null;
            // Checks run every 250 ms, so the wait lasts at most the timeout (10 seconds from
            // QuitAsync), or 3 seconds after the last window has gone.
            while (!HasExited(process) && DateTime.UtcNow - started < timeout)
            {
                if (windowsGoneAt is null && TopLevelWindows(pid).Count == 0)
                    windowsGoneAt = DateTime.UtcNow;
                if (windowsGoneAt is { } since && DateTime.UtcNow - since >= WindowsGoneGrace)
                    break;
                await Task.Delay(250);
            }

            if (HasExited(process))
            {
                Log.Write($"{profile.DisplayName}: ChatGPT quit on its own");
                return;
            }

            Log.Write($"{profile.DisplayName}: windows closed, ending ChatGPT");
            try
            {
                // The whole process tree is ended, so child processes do not outlive the main one.
                // The wait for exit is capped at 5 seconds.
                process.Kill(entireProcessTree: true);
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await process.WaitForExitAsync(wait.Token);
            }
            catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException
                                       or Win32Exception or AggregateException)
            {
                Log.Write("quit ChatGPT: " + ex.Message);
            }
        }
    }

    private static bool HasExited(Process p)
    {
        // An InvalidOperationException means no process is attached any more, so it is treated as
        // exited.
        try { return p.HasExited; }
        catch (InvalidOperationException) { return true; }
        catch (Win32Exception) { return false; } // could not ask; the timeout decides
    }

    private static IntPtr FindMessageWindow(string dataDirectory)
    {
        // A trailing backslash on one argument and none on the window title is seen in practice.
        var hwnd = FindWindowEx(Native.HWND_MESSAGE, IntPtr.Zero, "Chrome_MessageWindow", dataDirectory);
        if (hwnd == IntPtr.Zero)
            hwnd = FindWindowEx(Native.HWND_MESSAGE, IntPtr.Zero, "Chrome_MessageWindow", dataDirectory.TrimEnd('\\'));
        return hwnd;
    }

    // How long ChatGPT may stay alive without windows before it is ended.
    private static readonly TimeSpan WindowsGoneGrace = TimeSpan.FromSeconds(3);
}
