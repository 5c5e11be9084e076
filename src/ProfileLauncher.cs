using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using SessionsPro.Core;

namespace SessionsPro.App;

/// <summary>
/// Starts what belongs to one profile: its ChatGPT app, the Codex CLI's sign-in, and a terminal
/// running the Codex CLI, each with the profile's own CODEX_HOME so accounts never mix.
/// </summary>
internal sealed class ProfileLauncher
{
    private readonly AppServices _services;

    public ProfileLauncher(AppServices services) => _services = services;

    /// <summary>Brings the profile's window to the front, or starts ChatGPT on the profile's folders.</summary>
    public void Open(Profile profile)
    {
        if (ChatGPTWindows.BringToFront(profile)) return;

        var chatgpt = _services.ChatGPT
            ?? throw new InvalidOperationException("The ChatGPT app isn’t installed. Install it from the Microsoft Store, then try again.");
        var exe = chatgpt.ExecutablePath
            ?? throw new InvalidOperationException("ChatGPT’s program couldn’t be found in its install. Reinstall ChatGPT from the Microsoft Store, then try again.");

        // A profile running in the background without a window also lands here; ChatGPT passes
        // the second start on to its running copy for that data folder.
        Directory.CreateDirectory(profile.DataDirectory);
        using var _ = Process.Start(CodexStart(exe, $"--user-data-dir=\"{profile.DataDirectory}\"", profile));
    }

    /// <summary>
    /// Runs the Codex CLI's sign-in for the profile, its page in a private browser window so the
    /// browser's own sign-in can't pick the account. Null once signed in, else what went wrong.
    /// </summary>
    public async Task<string?> SignInAsync(Profile profile, CancellationToken token)
    {
        if (FindCli() is not { } cli)
            return "Signing in needs the Codex CLI, which isn’t installed. Install it (npm install -g @openai/codex), then try again.";

        var start = CodexStart(cli, "login", profile);
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.CreateNoWindow = true;

        using var process = new Process { StartInfo = start };
        var opened = 0;
        string? lastLine = null;
        void OnLine(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            lastLine = e.Data.Trim();
            // The CLI prints its sign-in page's address; the first https address is opened, once.
            if (Regex.Match(e.Data, @"https://[^\s\x1b]+") is { Success: true } url && Interlocked.Exchange(ref opened, 1) == 0)
                OpenPrivate(url.Value);
        }
        process.OutputDataReceived += OnLine;
        process.ErrorDataReceived += OnLine;

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using (token.Register(() => KillTree(process)))
            await process.WaitForExitAsync(CancellationToken.None);

        if (token.IsCancellationRequested) return "Sign-in cancelled.";
        if (ProfileSignIn.IsSignedIn(profile.CodexHome)) return null;
        return process.ExitCode != 0 && lastLine is not null
            ? "The sign-in didn’t finish: " + lastLine
            : "The sign-in didn’t finish. Try again.";
    }

    /// <summary>Opens a terminal running the Codex CLI on the profile's account.</summary>
    public void OpenCodexCli(Profile profile)
    {
        var cli = FindCli() ?? throw new InvalidOperationException(
            "The Codex CLI isn’t installed. Install it (npm install -g @openai/codex), then try again.");
        // cmd strips the outer pair of quotes after /k, leaving the quoted path.
        var start = CodexStart("cmd.exe", $"/k \"\"{cli}\"\"", profile);
        // The CLI works in its current folder; the home folder beats wherever the tray app was started.
        start.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        using var _ = Process.Start(start);
    }

    /// <summary>A start of <paramref name="file"/> with the profile's CODEX_HOME, which the CLI requires to exist.</summary>
    private static ProcessStartInfo CodexStart(string file, string arguments, Profile profile)
    {
        Directory.CreateDirectory(profile.CodexHome);
        var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
        start.Environment["CODEX_HOME"] = profile.CodexHome;
        return start;
    }

    /// <summary>The Codex CLI on PATH, in the order Windows itself looks (each folder, each PATHEXT extension).</summary>
    private static string? FindCli()
    {
        var extensions = (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD")
            .Split(';', StringSplitOptions.RemoveEmptyEntries);
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var folder in folders)
            foreach (var extension in extensions)
            {
                var candidate = Path.Combine(folder.Trim('"'), "codex" + extension);
                if (File.Exists(candidate)) return candidate;
            }
        return null;
    }

    /// <summary>Opens the address in an InPrivate Edge window, or the default browser without Edge.</summary>
    private static void OpenPrivate(string url)
    {
        try
        {
            // "msedge" is found through App Paths, which only the shell consults.
            using var _ = Process.Start(new ProcessStartInfo("msedge", $"--inprivate \"{url}\"") { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            try { using var _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception ex) { Log.Write("open sign-in page: " + ex.Message); }
        }
    }

    private static void KillTree(Process process)
    {
        // The CLI started from codex.cmd runs node and the native CLI under it; all of them go.
        try { process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { } // already exited
        catch (System.ComponentModel.Win32Exception ex) { Log.Write("cancel sign-in: " + ex.Message); }
    }
}
