namespace SessionsPro.Core;

/// <summary>
/// A profile's own taskbar button: its app id, and the arguments a pinned button starts the app
/// with. The arguments are written here and read back here, so the two always agree.
/// </summary>
public static class TaskbarIdentity
{
    private const string ProfileSwitch = "--profile";

    /// <summary>The AppUserModelID that groups a profile's windows into their own button.</summary>
    public static string AppUserModelId(Guid profileId) => "SessionsProForCodex.Profile." + profileId.ToString("N");

    /// <summary>The arguments of the relaunch command a pinned button runs.</summary>
    public static string RelaunchArguments(Guid profileId) => $"{ProfileSwitch} {profileId:D}";

    /// <summary>The profile a pinned button asks for, or null when the arguments name none.</summary>
    public static Guid? ProfileToOpen(IReadOnlyList<string> args)
    {
        for (var i = 0; i + 1 < args.Count; i++)
            if (args[i] == ProfileSwitch && Guid.TryParse(args[i + 1], out var id))
                return id;
        return null;
    }
}
