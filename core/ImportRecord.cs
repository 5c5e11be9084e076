using System.Text.Json;

namespace SessionsPro.Core;

/// <summary>
/// Marks the profile the normal ChatGPT was copied into, so the copy is offered once and a second
/// profile doesn't quietly duplicate the same sign-in.
/// </summary>
public static class ImportRecord
{
    // Kept inside the profile's Codex home, so deleting the profile removes the record with it.
    private const string FileName = "sessionspro-import.json";

    public static void Write(Profile profile, string sourceCodexHome)
    {
        Directory.CreateDirectory(profile.CodexHome);
        File.WriteAllText(Path.Combine(profile.CodexHome, FileName),
            JsonSerializer.Serialize(new { source = sourceCodexHome }));
    }

    /// <summary>The profile that holds the import, or null.</summary>
    public static Profile? ImportedInto(IEnumerable<Profile> profiles) =>
        profiles.FirstOrDefault(p => File.Exists(Path.Combine(p.CodexHome, FileName)));

    /// <summary>Offer the copy only while the normal ChatGPT has data and no profile holds it yet.</summary>
    public static bool ShouldOffer(bool normalHasData, IEnumerable<Profile> profiles) =>
        normalHasData && ImportedInto(profiles) is null;
}
