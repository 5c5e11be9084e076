/*
 * Wraps Win32 calls in managed signatures, plus three helpers that turn out-parameters and string
 * buffers into plain return values. Handles stay raw pointers, and callbacks cross into Windows as
 * delegates, so the caller must keep the hook delegate alive.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace SessionsPro.App;

/// <summary>
/// The Win32 calls the app makes on windows and pipes it doesn't own: finding ChatGPT's windows,
/// bringing them forward, closing them, retitling them and following the foreground.
/// </summary>
internal static class Native
{
    /// <summary>
    /// Standard Win32 values; SW_RESTORE makes ShowWindow bring a minimized window back to its
    /// normal size.
    /// </summary>
    public const int SW_RESTORE = 9;
    public const uint WM_CLOSE = 0x0010;
    public const uint GA_ROOT = 2;
    public const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    /// <summary>
    /// These hook flags combine by OR; out-of-context callbacks arrive through the hooking thread's
    /// message loop, so that thread must pump messages.
    /// </summary>
    public const uint WINEVENT_SKIPOWNPROCESS = 0x0002;
    public const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    public const int OBJID_WINDOW = 0;

    /// <summary>The parent of message-only windows, where Chromium keeps its per-profile message window.</summary>
    public static readonly IntPtr HWND_MESSAGE = new(-3);

    /// <summary>
    /// Returning false from the callback stops the enumeration early.
    /// </summary>
    public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    /// <summary>
    /// The delegate passed to SetWinEventHook must stay referenced until UnhookWinEvent, or the
    /// garbage collector can free it while Windows still calls it.
    /// </summary>
    public delegate void WinEventProc(nint hook, uint type, nint hwnd, int idObject, int idChild, uint thread, uint time);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

    /// <summary>
    /// Windows only lets a process take the foreground in limited cases, so this grants the named
    /// process that right.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(IntPtr hwnd);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr hwnd, int command);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hwnd);

    /// <summary>
    /// PostMessage queues the message and returns without waiting, so a hung target window cannot
    /// block the caller.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool PostMessage(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    public static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, WinEventProc callback,
        uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    public static extern bool UnhookWinEvent(nint hook);

    /// <summary>
    /// With GA_ROOT this maps a child window handle to its top-level window.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint GetAncestor(nint hwnd, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetWindowText(nint hwnd, string text);

    /// <summary>The id of the process that owns the window; 0 when the window is gone.</summary>
    public static uint ProcessId(IntPtr hwnd)
    {
        GetWindowThreadProcessId(hwnd, out var pid);
        return pid;
    }

    public static string ClassName(IntPtr hwnd)
    {
        // Window class names are at most 256 characters.
        var name = new StringBuilder(257);
        // GetClassName returns the number of characters copied, so 0 means failure and yields "".
        return GetClassName(hwnd, name, name.Capacity) > 0 ? name.ToString() : "";
    }

    public static string WindowText(IntPtr hwnd)
    {
        // The length excludes the terminating null, hence the extra character in the buffer below.
        var length = GetWindowTextLength(hwnd);
        if (length <= 0) return "";
        var text = new StringBuilder(length + 1);
        GetWindowText(hwnd, text, text.Capacity);
        return text.ToString();
    }

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int capacity);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int capacity);
}
