using System.IO.Enumeration;

namespace SessionsPro.Core;

/// <summary>
/// Copies the normal ChatGPT's data (its Codex home and its app data folder) into a profile's
/// folders. It only reads the source, so the normal ChatGPT stays as it was.
/// </summary>
public static class ChatGPTImporter
{
    /// <summary>What a copy did: files and bytes copied, and the files it had to leave behind.</summary>
    public sealed record Result(int Files, long Bytes, IReadOnlyList<string> Warnings);

    // Caches are rebuilt by the app on its own and can be large; copying them only costs time.
    private static readonly HashSet<string> CacheFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Cache", "Code Cache", "GPUCache", "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache",
        "ShaderCache", "GrShaderCache", "Crashpad",
    };

    // Lock files belong to the process that wrote them; a copied one would make the profile's app
    // think another copy is running.
    private static readonly HashSet<string> LockFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "SingletonLock", "SingletonCookie", "SingletonSocket", "lockfile", "LOCK",
    };

    /// <summary>True when either folder has a file worth copying.</summary>
    public static bool HasImportableData(string codexHome, string dataDirectory) =>
        Files(codexHome).Concat(Files(dataDirectory)).Any();

    /// <summary>
    /// Copies both folders. A file that can't be read becomes a warning; a destination that can't
    /// be written throws, and the caller removes what was copied. Progress runs by bytes and ends at 1.
    /// </summary>
    public static Result Import(string fromCodexHome, string fromDataDirectory, string toCodexHome,
        string toDataDirectory, IProgress<double>? progress)
    {
        var files = Files(fromCodexHome).Select(f => (f.Path, f.Length, From: fromCodexHome, To: toCodexHome))
            .Concat(Files(fromDataDirectory).Select(f => (f.Path, f.Length, From: fromDataDirectory, To: toDataDirectory)))
            .ToList();
        long total = files.Sum(f => f.Length), done = 0, bytes = 0;
        var warnings = new List<string>();
        foreach (var file in files)
        {
            done += file.Length;
            FileStream source;
            try
            {
                // Shared read: a file another process still holds open can often be copied anyway.
                source = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                warnings.Add($"{file.Path}: {e.Message}");
                continue;
            }
            using (source)
            {
                var target = Path.Combine(file.To, Path.GetRelativePath(file.From, file.Path));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var copy = File.Create(target);
                source.CopyTo(copy);
                bytes += copy.Length;
            }
            progress?.Report(total == 0 ? 1 : (double)done / total);
        }
        progress?.Report(1);
        return new Result(files.Count - warnings.Count, bytes, warnings);
    }

    /// <summary>The files under a folder worth copying, with their sizes; none when it doesn't exist.</summary>
    private static IEnumerable<(string Path, long Length)> Files(string root)
    {
        if (!Directory.Exists(root)) return [];
        return new FileSystemEnumerable<(string, long)>(root, (ref FileSystemEntry e) => (e.ToFullPath(), e.Length),
            new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
        {
            ShouldIncludePredicate = (ref FileSystemEntry e) => !e.IsDirectory && !IsLock(e.FileName.ToString()),
            ShouldRecursePredicate = (ref FileSystemEntry e) => !CacheFolders.Contains(e.FileName.ToString()),
        };
    }

    private static bool IsLock(string name) =>
        LockFiles.Contains(name) || name.EndsWith(".lock", StringComparison.OrdinalIgnoreCase);
}
