/*
 * Runs the built launcher's --check mode end to end against a local release server and a throwaway
 * data folder, then checks the exit code, the JSON it prints, and the files left on disk. xUnit
 * creates a class instance per test, so each test gets its own Launcher, and Dispose removes it
 * afterwards. The tests cover how the install folder is chosen, incremental patching by size and
 * hash, rejection of a served file with the wrong hash, manifest and network failures, server
 * status reporting, and the launcher version comparison.
 */
using System.Text.Json;
using Xunit;

namespace ArenaLauncher.Tests;

public sealed class CheckTests : IDisposable
{
    /// <summary>
    /// One Launcher per test gives each test its own port, release folder and data folder.
    /// </summary>
    private readonly Launcher _l = new();

    public void Dispose() => _l.Dispose();

    private string Installed(string dir, string rel) => File.ReadAllText(Path.Combine(dir, rel));

    [Fact]
    public void PersistedGameDirIsPatched()
    {
        string game = Path.Combine(_l.Root, "game");
        // No --install-dir is passed, so the folder saved in the settings file must be used; it
        // does not exist yet, so the run must create it.
        File.WriteAllText(Path.Combine(_l.Data, "launcher-settings.json"), JsonSerializer.Serialize(new { gameDir = game }));
        _l.Publish(("a.txt", "alpha"));

        var (json, code) = _l.Check();

        Assert.Equal(0, code);
        Assert.Equal(game, json.GetProperty("installDir").GetString());
        Assert.Equal("alpha", Installed(game, "a.txt"));
    }

    [Fact]
    public void DefaultInstallIsAdoptedAndPersisted()
    {
        string game = Path.Combine(_l.Data, "game");
        Directory.CreateDirectory(game);
        // An existing game folder under the data folder, together with an installed-manifest.json,
        // is the state the test expects the launcher to take over as the install.
        File.WriteAllText(Path.Combine(_l.Data, "installed-manifest.json"), "{}");
        _l.Publish(("a.txt", "alpha"));

        Assert.Equal(0, _l.Check().Code);

        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(_l.Data, "launcher-settings.json")));
        Assert.Equal(game, saved.RootElement.GetProperty("gameDir").GetString());
    }

    [Fact]
    public void UnusableInstallDirFailsAndOtherArgumentsPrintUsage()
    {
        string file = Path.Combine(_l.Root, "file");
        // A regular file stands where a parent folder would have to be, so the install folder
        // below it cannot be created.
        File.WriteAllText(file, "x");
        _l.Publish(("a.txt", "alpha"));

        var (json, code) = _l.Check("--install-dir=" + Path.Combine(file, "game"));

        Assert.Equal(1, code);
        Assert.False(json.GetProperty("ok").GetBoolean());
        Assert.StartsWith("--install-dir unusable:", json.GetProperty("error").GetString());

        // "--instal-dir" is misspelled, so the three-argument form of IsCheck fails; the program
        // prints usage to stderr, nothing to stdout, and exits 2. Start is used here because
        // stdout is not JSON.
        var (stdout, stderr, usageCode) = _l.Start(_l.Url, ["--check", "--instal-dir", "x"]);
        Assert.Equal(2, usageCode);
        Assert.Equal("", stdout);
        Assert.StartsWith("usage:", stderr);
    }

    [Fact]
    public void FreshInstallDownloadsAllThenOnlyWhatChanged()
    {
        string game = Path.Combine(_l.Root, "game");
        // The contents are 5 and 6 bytes long, which gives the 11 bytes expected below.
        _l.Publish(("a.txt", "alpha"), ("sub/b.bin", "bravo!"));

        var (json, code) = _l.Check("--install-dir", game);

        Assert.Equal(0, code);
        Assert.True(json.GetProperty("patched").GetBoolean());
        Assert.Equal(2, json.GetProperty("files").GetInt32());
        Assert.Equal(2, json.GetProperty("downloaded").GetInt32());
        Assert.Equal(11, json.GetProperty("bytes").GetInt64());
        // Publish always writes protocol 3 into the manifest.
        Assert.Equal(3, json.GetProperty("manifestProtocol").GetInt32());
        Assert.Equal("alpha", Installed(game, "a.txt"));
        Assert.Equal("bravo!", Installed(game, "sub/b.bin"));
        Assert.True(File.Exists(Path.Combine(_l.Data, "installed-manifest.json")));

        // On a second run every size and hash matches, so nothing is fetched.
        Assert.Equal(0, _l.Check("--install-dir", game).Json.GetProperty("downloaded").GetInt32());

        // Same size, other bytes: only the hash tells it apart.
        File.WriteAllText(Path.Combine(game, "sub/b.bin"), "broken");
        // "broken" and "bravo!" are both 6 bytes, so only b.bin is fetched again: one download of
        // 6 bytes.
        json = _l.Check("--install-dir", game).Json;
        Assert.Equal(1, json.GetProperty("downloaded").GetInt32());
        Assert.Equal(6, json.GetProperty("bytes").GetInt64());
        Assert.Equal("bravo!", Installed(game, "sub/b.bin"));
    }

    [Fact]
    public void HashCacheHoldsForAnInstallPathWithCapitals()
    {
        // The default install lies under .../ARENA/game.
        _l.Publish(("a.txt", "alpha"));
        // The default install folder is Data/game, that is, Root/data/ARENA/game.
        Assert.Equal(0, _l.Check().Code);

        // Same size and mtime, other bytes: only a cache hit keeps the run from fetching it again.
        string file = Path.Combine(_l.Data, "game", "a.txt");
        var mtime = File.GetLastWriteTimeUtc(file);
        // "omega" has the same 5 bytes as "alpha", so the size check passes and only the cached
        // hash decides.
        File.WriteAllText(file, "omega");
        File.SetLastWriteTimeUtc(file, mtime);
        Assert.Equal(0, _l.Check().Json.GetProperty("downloaded").GetInt32());
    }

    [Fact]
    public void ServedFileWithWrongHashIsRejected()
    {
        string game = Path.Combine(_l.Root, "game");
        _l.Publish(("a.txt", "alpha"), ("sub/b.bin", "bravo!"));
        // The served b.bin is swapped after publishing, while the manifest keeps the hash of
        // "bravo!".
        _l.Write("files/sub/b.bin", "forged");

        var (json, code) = _l.Check("--install-dir", game);

        Assert.Equal(1, code);
        Assert.Contains("sub/b.bin", json.GetProperty("error").GetString());
        // a.txt comes first in the manifest, so it is installed before b.bin fails; b.bin never
        // appears, and the part file is deleted from Data/tmp.
        Assert.Equal("alpha", Installed(game, "a.txt"));
        Assert.False(File.Exists(Path.Combine(game, "sub/b.bin")));
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(_l.Data, "tmp")));
    }

    [Fact]
    public void MissingOrBrokenManifestAndNoServerFail()
    {
        string game = Path.Combine(_l.Root, "game");
        // Nothing is published, so the manifest request gets a 404 from the test server.
        var (json, code) = _l.Check("--install-dir", game);
        Assert.Equal(1, code);
        Assert.Equal("no release published yet", json.GetProperty("error").GetString());

        // The HTML body makes the JSON read throw, which is reported as an invalid manifest.
        _l.Write("manifest-win-x64.json", "<html>not json</html>");
        Assert.Contains("not a valid manifest", _l.Check("--install-dir", game).Json.GetProperty("error").GetString());

        // Nothing listens on a port that FreePort has just released, so the connection fails with
        // no status code and falls into Describe's unreachable-server arm.
        json = _l.CheckAt($"http://127.0.0.1:{Launcher.FreePort()}/", "--install-dir", game).Json;
        Assert.False(json.GetProperty("ok").GetBoolean());
        Assert.StartsWith("can't reach the download server:", json.GetProperty("error").GetString());
    }

    [Fact]
    public void ServerStatusIsReportedAndItsAbsenceIsNotAFailure()
    {
        _l.Publish(("a.txt", "alpha"));
        // With no status.json the server is reported offline, but the check still succeeds.
        var json = _l.Check().Json;
        Assert.True(json.GetProperty("ok").GetBoolean());
        Assert.False(json.GetProperty("serverOnline").GetBoolean());

        _l.Write("status.json", "{ \"protocol\": 7 }");
        json = _l.Check().Json;
        Assert.True(json.GetProperty("serverOnline").GetBoolean());
        Assert.Equal(7, json.GetProperty("serverProtocol").GetInt32());
    }

    [Fact]
    public void LauncherUpdateIsComparedAsVersionsAndStaleDownloadIsRemoved()
    {
        _l.Publish(("a.txt", "alpha"));
        string stale = Path.Combine(_l.Data, "ArenaLauncher.update");
        File.WriteAllText(stale, "partial");

        // The program is 1.2.0: 1.10.0 is newer, though not as a string.
        _l.Write("launcher/launcher_manifest.json", "{ \"version\": \"1.10.0\" }");
        // Version compares component by component, so minor 10 beats minor 2; as strings, "1.10.0"
        // sorts before "1.2.0".
        Assert.True(_l.Check().Json.GetProperty("launcherUpdateAvailable").GetBoolean());
        Assert.False(File.Exists(stale));

        _l.Write("launcher/launcher_manifest.json", "{ \"version\": \"1.2.0\" }");
        // An equal version is not newer, so no update is reported.
        Assert.False(_l.Check().Json.GetProperty("launcherUpdateAvailable").GetBoolean());
    }
}
