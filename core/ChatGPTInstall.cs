using System.Xml;
using System.Xml.Linq;

namespace SessionsPro.Core;

/// <summary>
/// One installed copy of the ChatGPT app: where it is, which version, what to start, and where it
/// keeps its data when started without a profile.
/// </summary>
public sealed class ChatGPTInstall
{
    private ChatGPTInstall(string installPath, string version)
    {
        InstallPath = installPath;
        Version = version;
        ExecutablePath = ReadExecutable(installPath);
    }

    public string InstallPath { get; }
    public string Version { get; }

    /// <summary>The app's program, from the package manifest; null when the manifest can't be read.</summary>
    public string? ExecutablePath { get; }

    /// <summary>The Codex home used without a profile: CODEX_HOME when set, as Codex itself does.</summary>
    public string DefaultCodexHome =>
        Environment.GetEnvironmentVariable("CODEX_HOME") is { Length: > 0 } home
            ? home
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");

    /// <summary>Where the app keeps its data when started without --user-data-dir.</summary>
    public string DefaultDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ChatGPT");

    /// <summary>
    /// The newest install that has a path. Updates install side by side, so older versions may
    /// still be listed; a package without an install location can't be started.
    /// </summary>
    public static ChatGPTInstall? Choose(IEnumerable<(string Name, string Version, string InstallPath)> candidates)
    {
        var newest = candidates
            .Where(c => c.InstallPath.Length > 0)
            .OrderByDescending(c => System.Version.TryParse(c.Version, out var v) ? v : null)
            .FirstOrDefault();
        return newest.InstallPath is null ? null : new ChatGPTInstall(newest.InstallPath, newest.Version);
    }

    private static string? ReadExecutable(string installPath)
    {
        try
        {
            // The first Application entry is the app itself; its Executable is relative to the package.
            var exe = XDocument.Load(Path.Combine(installPath, "AppxManifest.xml")).Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "Application" && e.Attribute("Executable") is not null)
                ?.Attribute("Executable")!.Value;
            return exe is null ? null : Path.Combine(installPath, exe);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException)
        {
            return null;
        }
    }
}
