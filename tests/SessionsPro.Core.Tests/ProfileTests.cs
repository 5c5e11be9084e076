/*
 * Checks the profile list store and several small helpers used by the app's windows and startup.
 * The ProfileStore tests save, edit and reload profiles.json in a per-test temporary directory,
 * and corrupt the file on disk to see whether a good copy comes back and what Notice reports. The
 * remaining tests cover pure functions: folder-name sanitizing, activation-link parsing, relaunch
 * arguments for pinned taskbar items and single-instance pipe names.
 */
using SessionsPro.Core;

namespace SessionsPro.Core.Tests;

public sealed class ProfileTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("profiles").FullName;
    /// <summary>
    /// The list sits directly in the temporary directory, so side files such as
    /// profiles.json.damaged land beside it and are deleted with it.
    /// </summary>
    private string ListPath => Path.Combine(_dir, "profiles.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void SavedListLoadsBackAsTheWindowsUseIt()
    {
        var store = new ProfileStore(ListPath);
        var work = new Profile { Name = "Work", Color = ProfileColor.Teal, IsPrimary = true, DataDirectory = Path.Combine(_dir, "Work", "ChatGPT") };
        store.Save([work, new Profile { Name = "Personal" }]);

        // The windows change a loaded copy and save that same list.
        var all = store.Load();
        all[1].Name = "Home";
        store.Save(all);

        var loaded = new ProfileStore(ListPath).Load();
        // DisplayName reflects the rename made through the loaded copy.
        Assert.Equal(["Work", "Home"], loaded.Select(p => p.DisplayName));
        Assert.Equal((work.Id, ProfileColor.Teal, true), (loaded[0].Id, loaded[0].Color, loaded[0].IsPrimary));
        // CodexHome is a "codex" folder beside DataDirectory: <dir>/Work/ChatGPT gives
        // <dir>/Work/codex.
        Assert.Equal(Path.Combine(_dir, "Work", "codex"), loaded[0].CodexHome);
        Assert.Equal("ChatGPT — Work", loaded[0].WindowTitle);
        Assert.Null(store.Notice);
    }

    [Fact]
    public void DamagedListIsRestoredOnceWithANotice()
    {
        var store = new ProfileStore(ListPath);
        store.Save([new Profile { Name = "Work" }]);
        // The good save comes first, so a valid copy exists before the file is corrupted.
        File.WriteAllText(ListPath, "{ not json");

        Assert.Equal("Work", Assert.Single(store.Load()).Name);
        Assert.Contains("restored", store.Notice);
        // The corrupt file is kept aside with a .damaged suffix.
        Assert.True(File.Exists(ListPath + ".damaged"));

        // After DismissNotice, the reload reads the restored list and raises no new notice.
        store.DismissNotice();
        Assert.Single(store.Load());
        Assert.Null(store.Notice);
    }

    [Fact]
    public void DamagedListWithoutAGoodCopyIsReportedUnreadable()
    {
        File.WriteAllText(ListPath, "[ {");
        var store = new ProfileStore(ListPath);

        // With no good copy to fall back on, Load returns an empty list.
        Assert.Empty(store.Load());
        Assert.DoesNotContain("restored", store.Notice);
        Assert.Contains("couldn’t be read", store.Notice);
    }

    /// <summary>
    /// Reserved characters become underscores, trailing dots and spaces are trimmed, a reserved
    /// device name like con gets an underscore prefix, and a name that trims to nothing becomes
    /// Profile.
    /// </summary>
    [Theory]
    [InlineData("Work", "Work")]
    [InlineData("Client: A/B?", "Client_ A_B_")]
    [InlineData("a<b>c|d*e\"f\\g", "a_b_c_d_e_f_g")]
    [InlineData("Side project. ", "Side project")]
    [InlineData("con", "_con")]
    [InlineData("...", "Profile")]
    public void SafeFolderNameFollowsWindowsRules(string name, string expected) =>
        Assert.Equal(expected, Profile.SafeFolderName(name));

    /// <summary>
    /// Scheme matching ignores case, the // is optional, and the key is percent-decoded, so %2D
    /// becomes a hyphen.
    /// </summary>
    [Theory]
    [InlineData("sessionsproforcodex://activate?key=ABCD-1234", "ABCD-1234")]
    [InlineData("SessionsProForCodex:activate?key=ab%2Dcd", "ab-cd")]
    public void ActivationLinkCarriesItsKey(string link, string key) =>
        Assert.Equal(new ActivationLink.Activate(key), ActivationLink.Parse(link));

    [Fact]
    public void ComputersAddedLinkIsRead() =>
        Assert.IsType<ActivationLink.ComputersAdded>(ActivationLink.Parse("sessionsproforcodex://computers-added"));

    /// <summary>
    /// A missing or empty key, an unknown action, another scheme and plain text each parse to null.
    /// </summary>
    [Theory]
    [InlineData("sessionsproforcodex://activate")]
    [InlineData("sessionsproforcodex://activate?key=")]
    [InlineData("sessionsproforcodex://open?key=X")]
    [InlineData("https://activate?key=X")]
    [InlineData("not a link")]
    public void LinksNotUnderstoodGiveNothing(string link) => Assert.Null(ActivationLink.Parse(link));

    [Fact]
    public void PinnedProfilesRelaunchArgumentsReadBackToItsId()
    {
        var id = Guid.NewGuid();
        // The arguments are split on spaces next to an unrelated flag, so ProfileToOpen has to
        // find its option anywhere in the list.
        var args = ("--background " + TaskbarIdentity.RelaunchArguments(id)).Split(' ');

        Assert.Equal(id, TaskbarIdentity.ProfileToOpen(args));
        // A --profile flag with no value or with a non-GUID value yields null.
        Assert.Null(TaskbarIdentity.ProfileToOpen(["--profile"]));
        Assert.Null(TaskbarIdentity.ProfileToOpen(["--profile", "nope"]));
    }

    [Fact]
    public void PipeNamesDifferPerUserAndSession()
    {
        // Three pairings of user SID and session number must give three distinct names.
        var names = new[] { SingleInstance.PipeName("S-1-5-21-1", 1), SingleInstance.PipeName("S-1-5-21-2", 1), SingleInstance.PipeName("S-1-5-21-1", 2) };

        Assert.Equal(3, names.Distinct().Count());
        // A null SID still gives a usable name.
        Assert.False(string.IsNullOrEmpty(SingleInstance.PipeName(null, 1)));
    }
}
