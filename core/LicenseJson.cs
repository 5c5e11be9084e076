using System.Text.Json;

namespace SessionsPro.Core;

/// <summary>
/// The JSON the license classes share: the server's requests and answers, token payloads and the
/// small state files, each written whole or not at all.
/// </summary>
static class LicenseJson
{
    // A missing or null field the types don't allow is a damaged document, not a half-filled record.
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    /// <summary>The file's value, or null when it is missing or unreadable.</summary>
    public static T? Read<T>(string path) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>Writes beside the file and moves over it, so a crash leaves the old file or the new one.</summary>
    public static void Write<T>(string path, T value)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Options));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Writes the value, or with null deletes the file; false when the disk refused.</summary>
    public static bool TrySave<T>(string path, T? value) where T : class
    {
        try
        {
            if (value is null) File.Delete(path);
            else Write(path, value);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
