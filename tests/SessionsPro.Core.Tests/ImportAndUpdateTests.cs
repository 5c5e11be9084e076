using System.Text.Json;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using SessionsPro.Core;

namespace SessionsPro.Core.Tests;

public sealed class ImportAndUpdateTests : IDisposable
{
    private const string Origin = "https://updates.example";
    private readonly string _dir = Directory.CreateTempSubdirectory("sessionspro-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Write(string relative, string text)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private Dictionary<string, string> Snapshot(string root) =>
        Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .ToDictionary(f => Path.GetRelativePath(root, f), File.ReadAllText);

    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }

    [Fact]
    public void MovesTheNormalChatGPTIntoANewProfileOnce()
    {
        const string auth = """{"tokens":{"id_token":"x"}}""";
        Write("normal/codex/auth.json", auth);
        Write("normal/codex/sessions/2025/01/02/rollout-a.jsonl", "{}");
        Write("normal/data/Local State", "state");
        Write("normal/data/Default/Preferences", "prefs");
        Write("normal/data/Default/Code Cache/js/index", "cache");
        Write("normal/data/GPUCache/data_0", "cache");
        Write("normal/data/SingletonLock", "lock");
        Write("normal/data/Default/Local Storage/leveldb/LOCK", "");
        Write("normal/data/Default/session.lock", "");
        string codex = Path.Combine(_dir, "normal/codex"), data = Path.Combine(_dir, "normal/data");
        var before = Snapshot(Path.Combine(_dir, "normal"));
        var profile = new Profile { Name = "Main", DataDirectory = Path.Combine(_dir, "profiles/Main/ChatGPT") };
        var other = new Profile { Name = "Other", DataDirectory = Path.Combine(_dir, "profiles/Other/ChatGPT") };
        Assert.True(ImportRecord.ShouldOffer(ChatGPTImporter.HasImportableData(codex, data), [other, profile]));

        var progress = new Recorder();
        var result = ChatGPTImporter.Import(codex, data, profile.CodexHome, profile.DataDirectory, progress);
        ImportRecord.Write(profile, codex);

        Assert.Equal(
            ["Default/Preferences", "Local State"],
            Snapshot(profile.DataDirectory).Keys.Select(k => k.Replace('\\', '/')).Order());
        Assert.Equal("prefs", File.ReadAllText(Path.Combine(profile.DataDirectory, "Default/Preferences")));
        Assert.True(File.Exists(Path.Combine(profile.CodexHome, "sessions/2025/01/02/rollout-a.jsonl")));
        Assert.True(ProfileSignIn.IsSignedIn(profile.CodexHome));
        Assert.Equal((4, (long)auth.Length + 2 + 5 + 5), (result.Files, result.Bytes));
        Assert.Empty(result.Warnings);
        Assert.Equal(before, Snapshot(Path.Combine(_dir, "normal")));
        Assert.Equal(progress.Values.Order(), progress.Values);
        Assert.Equal(1.0, progress.Values[^1]);
        Assert.Same(profile, ImportRecord.ImportedInto([other, profile]));
        Assert.False(ImportRecord.ShouldOffer(true, [other, profile]));
    }

    /// <summary>A signed installer in the temp folder and the feed that names it.</summary>
    private (string Path, string Feed, string PublicKey) SignedInstaller()
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var keys = generator.GenerateKeyPair();
        var bytes = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        var path = Path.Combine(_dir, "setup.exe");
        File.WriteAllBytes(path, bytes);
        var signer = new Ed25519Signer();
        signer.Init(true, keys.Private);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        var feed = JsonSerializer.Serialize(new
        {
            version = "1.2.0",
            url = Origin + "/download/setup.exe",
            length = bytes.Length,
            signature = Convert.ToBase64String(signer.GenerateSignature()),
            notes = "Faster start.",
        });
        return (path, feed, Convert.ToBase64String(((Ed25519PublicKeyParameters)keys.Public).GetEncoded()));
    }

    [Fact]
    public void FindsAndVerifiesAnUpdate()
    {
        var (path, feed, key) = SignedInstaller();

        var manifest = Updates.Parse(feed, Origin);

        Assert.NotNull(manifest);
        Assert.Equal(("1.2.0", 5000L, "Faster start."), (manifest.Version, manifest.Length, manifest.Notes));
        Assert.True(Updates.IsNewer(manifest.Version, "1.1.9"));
        Assert.False(Updates.IsNewer(manifest.Version, "1.2.0"));
        Assert.True(Updates.VerifyFile(path, manifest, key));
    }

    [Theory]
    [InlineData("append")]
    [InlineData("change")]
    public void RejectsAnInstallerOfWrongSizeOrContent(string damage)
    {
        var (path, feed, key) = SignedInstaller();
        var bytes = File.ReadAllBytes(path);
        if (damage == "append") bytes = [.. bytes, 0];
        else bytes[1234] ^= 1;
        File.WriteAllBytes(path, bytes);

        Assert.False(Updates.VerifyFile(path, Updates.Parse(feed, Origin)!, key));
    }

    [Theory]
    [InlineData("""{"version":"1.2.0","url":"https://evil.example/setup.exe","length":5,"signature":"AA=="}""")]
    [InlineData("""{"version":"1.2.0","url":"https://updates.example:8443/setup.exe","length":5,"signature":"AA=="}""")]
    [InlineData("""{"version":"1.2.0","url":"https://updates.example/setup.exe","length":5}""")]
    [InlineData("""{"version":"1.2.0","url":"https://updates.ex""")]
    [InlineData("not json")]
    public void RefusesAFeedOffTheOriginOrBroken(string feed) => Assert.Null(Updates.Parse(feed, Origin));

    [Theory]
    [InlineData("1.2.0", "1.10.0", false)]
    [InlineData("1.10.0", "1.9.0", true)]
    [InlineData("latest", "1.0.0", false)]
    public void ComparesVersionsNumerically(string available, string current, bool newer) =>
        Assert.Equal(newer, Updates.IsNewer(available, current));

    [Fact]
    public void ChoosesTheNewestInstallWithAPath()
    {
        var chosen = ChatGPTInstall.Choose([
            ("OpenAI.Codex", "1.9.0.0", "/apps/old"),
            ("OpenAI.Codex", "9.0.0.0", ""),
            ("OpenAI.Codex", "1.10.0.0", "/apps/new"),
        ]);

        Assert.Equal(("/apps/new", "1.10.0.0"), (chosen?.InstallPath, chosen?.Version));
        Assert.Null(ChatGPTInstall.Choose([("OpenAI.Codex", "1.0.0.0", "")]));
    }

    [Theory]
    [InlineData("""<Package xmlns="http://schemas.microsoft.com/appx/manifest/foundation/windows10"><Applications><Application Id="App" Executable="app/ChatGPT.exe"/></Applications></Package>""", "app/ChatGPT.exe")]
    [InlineData("<Package><Applications>", null)]
    [InlineData(null, null)]
    public void ReadsTheExecutableFromThePackageManifest(string? manifest, string? executable)
    {
        if (manifest is not null) Write("pkg/AppxManifest.xml", manifest);
        var install = ChatGPTInstall.Choose([("OpenAI.Codex", "1.0.0.0", Path.Combine(_dir, "pkg"))]);

        Assert.Equal(executable is null ? null : Path.Combine(_dir, "pkg", executable), install!.ExecutablePath);
    }

    [Theory]
    [InlineData("""{"tokens":{"id_token":"x","access_token":"y"}}""", true)]
    [InlineData("""{"OPENAI_API_KEY":"sk-x","tokens":{}}""", false)]
    [InlineData("""{"tokens":""", false)]
    [InlineData(null, false)]
    public void TellsWhetherACodexHomeIsSignedIn(string? auth, bool signedIn)
    {
        if (auth is not null) Write("home/auth.json", auth);
        Assert.Equal(signedIn, ProfileSignIn.IsSignedIn(Path.Combine(_dir, "home")));
    }
}
