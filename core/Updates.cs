using System.Text.Json;

namespace SessionsPro.Core;

/// <summary>
/// One release as the update feed describes it. <see cref="Signature"/> is the base64 Ed25519
/// signature over the installer's bytes.
/// </summary>
public sealed record UpdateManifest(string Version, Uri Url, long Length, string? Notes, string Signature);

/// <summary>Reads the update feed and checks a downloaded installer before it may run.</summary>
public static class Updates
{
    /// <summary>
    /// The release the feed names, or null when it is unreadable, lacks a field, or points the
    /// download off <paramref name="allowedOrigin"/> (a tampered feed must not send us elsewhere).
    /// The feed: {"version":"1.2.0","url":"…","length":123,"signature":"…","notes":"…"}.
    /// </summary>
    public static UpdateManifest? Parse(string json, string allowedOrigin)
    {
        try
        {
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, JsonSerializerOptions.Web);
            return manifest is { Version.Length: > 0, Url.IsAbsoluteUri: true, Length: > 0, Signature.Length: > 0 }
                && string.Equals(manifest.Url.GetLeftPart(UriPartial.Authority), allowedOrigin, StringComparison.OrdinalIgnoreCase)
                ? manifest : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>True when <paramref name="available"/> is a later version; unparsable versions never are.</summary>
    public static bool IsNewer(string available, string current) =>
        Version.TryParse(available, out var a) && Version.TryParse(current, out var c) && a > c;

    /// <summary>
    /// True when the file has the manifest's length and its signature verifies with the given
    /// Ed25519 public key (base64). Anything unreadable or malformed is a failure.
    /// </summary>
    public static bool VerifyFile(string path, UpdateManifest manifest, string publicKeyBase64)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length != manifest.Length) return false;
            return LicenseVerifier.SignedBy(new(Convert.FromBase64String(publicKeyBase64)), bytes, Convert.FromBase64String(manifest.Signature));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException or ArgumentException)
        {
            return false;
        }
    }
}
