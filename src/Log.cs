/*
 * Appends local-time-stamped lines to an app.log under the user's local app data, one writer at a
 * time under a lock; I/O and permission errors are swallowed.
 */
using System.IO;

namespace SessionsPro.App;

static class Log
{
    static readonly object Gate = new();
    static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SessionsProForCodex", "logs", "app.log");

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                var file = new FileInfo(LogPath);
                // Past about 1,000,000 bytes the log is moved to app.log.1, replacing any earlier
                // one, so at most two files remain.
                if (file.Exists && file.Length > 1_000_000) File.Move(LogPath, LogPath + ".1", overwrite: true);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch (IOException) { }          // never let logging break the app (disk full / file locked)
        catch (UnauthorizedAccessException) { }
    }
}
