using System.Text.Json;

namespace SessionsPro.Core;

/// <summary>
/// The profile list on disk. Every save also keeps a copy as the last good one, so a list that is
/// damaged later can be restored from it. A damaged file is moved aside rather than overwritten, which
/// also means its notice is raised once, not on every load.
/// </summary>
public sealed class ProfileStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _path;
    private string Backup => _path + ".bak";
    private string Damaged => _path + ".damaged";

    public ProfileStore(string path) => _path = path;

    /// <summary>What happened to a damaged list, until the person dismisses it.</summary>
    public string? Notice { get; private set; }

    public void DismissNotice() => Notice = null;

    /// <summary>A fresh list read from disk on every call; no file yet gives an empty list.</summary>
    public List<Profile> Load()
    {
        if (!File.Exists(_path)) return new List<Profile>();
        if (TryRead(_path) is { } profiles) return profiles;

        // The damaged file is kept beside the list for the person to inspect; the next load no longer
        // sees it.
        File.Move(_path, Damaged, overwrite: true);
        if (File.Exists(Backup) && TryRead(Backup) is { } restored)
        {
            File.Copy(Backup, _path, overwrite: true);
            Notice = $"Your profile list was damaged, so the last good copy was restored. The damaged file was kept as {Damaged}.";
            return restored;
        }

        Notice = $"Your profile list couldn’t be read and there was no good copy to restore, so it starts empty. The damaged file was kept as {Damaged}.";
        return new List<Profile>();
    }

    /// <summary>Writes the list in one step: a crash mid-write leaves the previous file whole.</summary>
    public void Save(List<Profile> profiles)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(profiles, Json));
        File.Move(tmp, _path, overwrite: true);
        File.Copy(_path, Backup, overwrite: true);
    }

    private static List<Profile>? TryRead(string file)
    {
        try { return JsonSerializer.Deserialize<List<Profile>>(File.ReadAllText(file)); }
        catch (JsonException) { return null; }
    }
}
