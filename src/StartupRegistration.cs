using System.IO;
using Microsoft.Win32;
using Windows.ApplicationModel;

namespace SessionsPro.App;

/// <summary>
/// Starting at sign-in, in the background: the package's startup task when installed as a package,
/// otherwise the current user's Run key. Either way the app starts with "--background".
/// </summary>
internal static class StartupRegistration
{
    // The startup task's id in the package manifest.
    private const string TaskId = "SessionsProStartup";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "SessionsProForCodex";
    private const string ChoiceFile = "startup-choice.txt";

    private static string Command => $"\"{Environment.ProcessPath}\" --background";

    /// <summary>True when running with package identity (the Store/MSIX build).</summary>
    public static bool IsPackaged { get; } = HasPackageIdentity();

    private static bool HasPackageIdentity()
    {
        // Package.Current throws when the process has no package identity.
        try { return Package.Current is not null; }
        catch (Exception) { return false; }
    }

    /// <summary>Whether the app starts at sign-in; null when that can't be read.</summary>
    public static async Task<bool?> IsEnabledAsync()
    {
        try
        {
            if (IsPackaged) return IsOn((await StartupTask.GetAsync(TaskId)).State);
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // A value pointing at another copy of the app doesn't start this one.
            return string.Equals(key?.GetValue(RunValue) as string, Command, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Log.Write("read startup: " + ex.Message);
            return null;
        }
    }

    /// <summary>Turns starting at sign-in on or off; the state afterwards, null when unknown.</summary>
    public static async Task<bool?> SetEnabledAsync(bool on)
    {
        try
        {
            if (IsPackaged)
            {
                var task = await StartupTask.GetAsync(TaskId);
                if (on) return IsOn(await task.RequestEnableAsync());
                task.Disable();
                // Still on when a policy enables it.
                return IsOn(task.State);
            }

            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) key.SetValue(RunValue, Command);
            else key.DeleteValue(RunValue, throwOnMissingValue: false);
            return on;
        }
        catch (Exception ex)
        {
            Log.Write("set startup: " + ex.Message);
            return null;
        }
    }

    /// <summary>Turns starting at sign-in on, unless the person turned it off in the app.</summary>
    public static void EnsureEnabled(AppServices services)
    {
        if (TurnedOff(services)) return;
        _ = EnableAsync();

        static async Task EnableAsync()
        {
            // Windows may refuse (the person disabled it in Settings, or policy); that choice stands.
            if (await SetEnabledAsync(true) is not true) Log.Write("startup at sign-in is not on");
        }
    }

    /// <summary>Keeps the person's choice, so EnsureEnabled doesn't undo turning it off.</summary>
    public static void RememberChoice(AppServices services, bool on)
    {
        try { File.WriteAllText(Path.Combine(services.StateDirectory, ChoiceFile), on ? "on" : "off"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("remember startup choice: " + ex.Message);
        }
    }

    private static bool TurnedOff(AppServices services)
    {
        var path = Path.Combine(services.StateDirectory, ChoiceFile);
        try { return File.Exists(path) && File.ReadAllText(path).Trim() == "off"; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("read startup choice: " + ex.Message);
            return false;
        }
    }

    private static bool IsOn(StartupTaskState state) =>
        state is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy;
}
