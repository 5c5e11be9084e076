using System.IO;
using System.Net.Http;
using Microsoft.Win32;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using SessionsPro.Core;

namespace SessionsPro.App;

/// <summary>
/// The shared objects every window works from. Created once, in the process that owns them.
/// </summary>
internal sealed class AppServices
{
    public string StateDirectory { get; }
    public string ProfilesRoot { get; }
    public ProfileStore Store { get; }
    public LicenseState License { get; }
    public LicenseClient LicenseClient { get; } = new();
    public string DeviceId { get; }
    public string AppVersion { get; } = typeof(AppServices).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public AppServices()
    {
        // App state lives under LocalApplicationData. Profile data folders go under the user's
        // home folder, so they are easy for the user to find.
        StateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SessionsProForCodex");
        ProfilesRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "CodexProfiles");

        // The state folder must exist before the store and license state are built on paths inside
        // it.
        Directory.CreateDirectory(StateDirectory);
        Store = new ProfileStore(Path.Combine(StateDirectory, "profiles.json"));
        License = new LicenseState(StateDirectory);
        // If the MachineGuid value cannot be read, the machine name is used, so a device id can
        // always be derived.
        DeviceId = LicenseVerifier.DeviceId(MachineGuid());
    }

    /// <summary>
    /// The install to launch, chosen from this user's installed packages, or null when none is found.
    /// Resolved on every read, because updates install side by side.
    /// </summary>
    public ChatGPTInstall? ChatGPT
    {
        get
        {
            try
            {
                // An empty user SID asks for the current user's packages.
                var packages = new PackageManager().FindPackagesForUser(string.Empty);
                var candidates = new List<(string Name, string Version, string InstallPath)>();
                foreach (var p in packages)
                {
                    try
                    {
                        if (!string.Equals(p.Id.Name, "OpenAI.Codex", StringComparison.OrdinalIgnoreCase))
                            continue;
                        var v = p.Id.Version;
                        // A missing install location is kept as an empty path, not null.
                        // ChatGPTInstall.Choose decides what to do with it.
                        candidates.Add((p.Id.Name, $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}", p.InstalledLocation?.Path ?? ""));
                    }
                    catch (Exception ex)
                    {
                        // A package that cannot be read is skipped.
                        Log.Write("skipped a package: " + ex.Message);
                    }
                }
                return ChatGPTInstall.Choose(candidates);
            }
            catch (Exception ex)
            {
                Log.Write("find ChatGPT: " + ex.Message);
                return null;
            }
        }
    }

    /// <summary>A new folder under ProfilesRoot for a profile with the given name.</summary>
    public string ProfileFolder(string name)
    {
        // When a folder is taken, a number starting at 2 is added, so "Work" then gives "Work 2",
        // "Work 3".
        var safe = Profile.SafeFolderName(name);
        var folder = Path.Combine(ProfilesRoot, safe);
        var n = 2;
        while (Directory.Exists(folder))
            folder = Path.Combine(ProfilesRoot, $"{safe} {n++}");
        return folder;
    }

    /// <summary>The per-profile ChatGPT data folder, under the profile folder.</summary>
    public static string ChatGPTDataFolder(string profileFolder) => Path.Combine(profileFolder, "ChatGPT");

    private static string MachineGuid()
    {
        // The 64-bit registry view is opened on purpose, so a 32-bit process reads the same
        // MachineGuid.
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
    }
}
