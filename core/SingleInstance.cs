namespace SessionsPro.Core;

/// <summary>How a second copy of the app finds the first one.</summary>
public static class SingleInstance
{
    /// <summary>
    /// The activation pipe's name, one per user and session. Without a SID the user name stands in,
    /// so a name can always be built.
    /// </summary>
    public static string PipeName(string? sid, int sessionId) =>
        $"SessionsProForCodex.{sid ?? Environment.UserName}.{sessionId}";
}
