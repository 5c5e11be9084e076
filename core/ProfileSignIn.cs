using System.Text.Json;

namespace SessionsPro.Core;

/// <summary>Whether a Codex home holds a ChatGPT sign-in.</summary>
public static class ProfileSignIn
{
    /// <summary>
    /// True when CODEX_HOME/auth.json holds sign-in tokens. An API-key-only or half-written file
    /// counts as not signed in.
    /// </summary>
    public static bool IsSignedIn(string codexHome)
    {
        try
        {
            using var auth = JsonDocument.Parse(File.ReadAllText(Path.Combine(codexHome, "auth.json")));
            return auth.RootElement.ValueKind == JsonValueKind.Object
                && auth.RootElement.TryGetProperty("tokens", out var tokens)
                && tokens.ValueKind == JsonValueKind.Object
                && tokens.EnumerateObject().Any();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }
}
