using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace ArenaLauncher;

/// <summary>Base URL, install paths, HTTP clients, hashing, and human-readable sizes.</summary>
internal static class AppEnv
{
    /// <summary>
    /// Default base for manifest and chunk URLs. Ends with '/'.
    /// Override per session: set <c>ARENA_LAUNCHER_BASE_URL</c> before starting ArenaLauncher.
    /// </summary>
    public const string DefaultBaseUrl = "https://downloads.arena-game.example/arena/";

    /// <summary>
    /// A value without a trailing '/' gets one, so every URL below can be built by plain
    /// concatenation; an empty variable falls back to the default.
    /// </summary>
    public static string BaseUrl { get; } =
        Environment.GetEnvironmentVariable("ARENA_LAUNCHER_BASE_URL") is { Length: > 0 } url
            ? (url.EndsWith('/') ? url : url + "/")
            : DefaultBaseUrl;
    public static string GameManifestUrl => BaseUrl + "manifest-win-x64.json";
    public static string FilesBaseUrl => BaseUrl + "files/";
    public static string LauncherManifestUrl => BaseUrl + "launcher/launcher_manifest.json";
    public static string LauncherFilesBaseUrl => BaseUrl + "launcher/";
    public static string StatusUrl => BaseUrl + "status.json";

    // Launcher data folder (settings, hash cache, temp files) under %LOCALAPPDATA%.
    public static string DataRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ARENA");

    /// <summary>Launcher-specific default install dir: %LOCALAPPDATA%\ARENA\game.</summary>
    public static string DefaultInstallRoot => Path.Combine(DataRoot, "game");

    // Explicit override (--install-dir, or the persisted game folder). Null means DefaultInstallRoot.
    private static string? _installRoot;

    // The active game install folder. Launcher default: DefaultInstallRoot unless the player moved it.
    public static string InstallRoot => _installRoot ?? DefaultInstallRoot;

    /// <summary>Point the game folder at a player-chosen locally-writable path. Null/blank reverts to DefaultInstallRoot.</summary>
    public static void SetInstallRoot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) { _installRoot = null; return; }
        try
        {
            // Throws on malformed input such as illegal characters; the catch below then reverts
            // to the default root rather than leaving the old override in place.
            string full = Path.GetFullPath(path.Trim());
            // Normalise "D:" -> "D:\" and strip a trailing separator (matches the persisted form).
            string root = Path.GetPathRoot(full) ?? "";
            // The root itself keeps its separator: "D:\" stays "D:\", while "D:\Games\" becomes
            // "D:\Games".
            if (full.Length > root.Length) full = full.TrimEnd(Path.DirectorySeparatorChar);
            _installRoot = full;
        }
        catch { _installRoot = null; } // garbage in -> safe default
    }

    public static string TempRoot => Path.Combine(DataRoot, "tmp");
    public static string HashCachePath => Path.Combine(DataRoot, "hashcache.json");
    public static string SettingsPath => Path.Combine(DataRoot, "launcher-settings.json");
    /// <summary>Last-known manifest snapshot, kept for first-launch repair.</summary>
    public static string InstalledManifestPath => Path.Combine(DataRoot, "installed-manifest.json");

    public static string SelfPath { get; } = Environment.ProcessPath
        ?? Path.Combine(AppContext.BaseDirectory, "ArenaLauncher.exe");

    public static string SelfVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    // Separate lightweight clients by job: metadata paths and UI polling must stay responsive when a
    // large asset download owns several connections; downloads get no whole-message deadline.
    private static readonly Lazy<HttpClient> _short = new(() => Make(TimeSpan.FromSeconds(5)));
    private static readonly Lazy<HttpClient> _manifest = new(() => Make(TimeSpan.FromSeconds(15)));
    /// <summary>
    /// Infinite timeout: large files must not be cut off by a whole-message deadline; cancellation
    /// comes only from the caller's token.
    /// </summary>
    private static readonly Lazy<HttpClient> _download = new(() => Make(Timeout.InfiniteTimeSpan));
    public static HttpClient ShortClient => _short.Value;
    public static HttpClient ManifestClient => _manifest.Value;
    public static HttpClient DownloadClient => _download.Value;

    private static HttpClient Make(TimeSpan timeout)
    {
        var c = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(30),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AutomaticDecompression = DecompressionMethods.All
        })
        { Timeout = timeout };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("ArenaLauncher/" + SelfVersion);
        // no-cache/no-store ask intermediaries not to serve stale manifests or status.
        c.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
        return c;
    }

    /// <summary>Cache-buster for small JSON probes.</summary>
    public static string Bust(string url) => url + (url.Contains('?') ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks;

    public static void EnsureDirs()
    {
        Directory.CreateDirectory(DataRoot);
        // Creates the active install root, so SetInstallRoot must run before this call.
        Directory.CreateDirectory(InstallRoot);
        Directory.CreateDirectory(TempRoot);
    }

    /// <summary>Delete leftover temp files from any crashed previous run.</summary>
    public static void CleanTemp()
    {
        try
        {
            if (!Directory.Exists(TempRoot)) return;
            // Failures on individual files are swallowed by TryDelete, so one locked file does not
            // stop the rest being removed.
            foreach (var f in Directory.EnumerateFiles(TempRoot, "*", SearchOption.AllDirectories))
                TryDelete(f);
        }
        catch { }
    }

    public static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    public static async Task<string> Sha256FileAsync(string path, CancellationToken ct = default)
    {
        // 1 MiB buffer with async I/O; FileShare.Read lets other readers open the file while it is
        // hashed.
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(fs, ct).ConfigureAwait(false);
        // Lowercase, to match IsSha256Hex and the cached form.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>True for a 64-character lowercase hex SHA-256 string.</summary>
    public static bool IsSha256Hex(string? s)
    {
        if (s is null || s.Length != 64) return false;
        foreach (char c in s)
        {
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
        }
        return true;
    }

    public static string HumanBytes(long bytes)
    {
        string[] u = { "B", "KB", "MB", "GB" };
        double v = bytes; int i = 0;
        // Stops at GB, so 5 TB shows as "5120 GB"; 1536 bytes gives 1.5 then "1.5 KB".
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        // Plain bytes skip the decimal format: 1023 shows as "1023 B".
        return i == 0 ? $"{bytes} B" : $"{v:0.#} {u[i]}";
    }
}

internal sealed class HashCacheEntry
{
    public long Size { get; set; }
    public long MtimeUtcTicks { get; set; }
    public string Sha { get; set; } = "";
}

/// <summary>Skips re-hashing files whose size + mtime haven't changed since last time (huge speedup on re-checks).</summary>
internal sealed class HashCache
{
    private readonly Dictionary<string, HashCacheEntry> _entries;
    private bool _dirty;

    // Keys are scoped to the install root path.
    private readonly string _root;

    // Private: always built through Load().
    private HashCache(Dictionary<string, HashCacheEntry> entries)
    {
        _entries = entries;
        // Captured once at construction, so a later SetInstallRoot does not re-scope this cache;
        // load it after the install root is resolved. Kept in its own case: the dictionary already
        // ignores case, and the gone-root test below needs the real path on case-sensitive disks.
        _root = AppEnv.InstallRoot;

        // Keys must be "<root>|<rel>". The pre-root build saved raw rel keys; those can never hit
        // again, and leaving them makes Save() rewrite the dead file on every run.
        foreach (var k in _entries.Keys.Where(k => !k.Contains('|')).ToList())
        { _entries.Remove(k); _dirty = true; }

        // Drop roots the player has since moved away from. Only roots that no longer exist: a second
        // install folder elsewhere on the disk keeps its cache intact.
        var goneRoots = _entries.Keys.Select(k => k[..k.IndexOf('|')]).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(r => r.Length > 0 && !Directory.Exists(r)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (goneRoots.Count > 0)
        {
            // Every surviving key contains '|' after the first pass, so IndexOf never returns -1
            // here.
            foreach (var k in _entries.Keys.Where(k => goneRoots.Contains(k[..k.IndexOf('|')])).ToList())
            { _entries.Remove(k); _dirty = true; }
        }
    }

    private string Key(string relPath) => _root + "|" + relPath;
    private string KeyPrefix => _root + "|";

    public static HashCache Load()
    {
        try
        {
            if (File.Exists(AppEnv.HashCachePath))
            {
                var d = JsonSerializer.Deserialize<Dictionary<string, HashCacheEntry>>(File.ReadAllText(AppEnv.HashCachePath), AppEnv.Json);
                if (d != null)
                {
                    // Re-wrapped because the deserialized dictionary uses ordinal case-sensitive
                    // keys; paths on Windows must match regardless of case.
                    return new HashCache(new Dictionary<string, HashCacheEntry>(d, StringComparer.OrdinalIgnoreCase));
                }
            }
        }
        catch { }
        return new HashCache(new Dictionary<string, HashCacheEntry>(StringComparer.OrdinalIgnoreCase));
    }

    public void Save()
    {
        if (!_dirty) return;
        try
        {
            Directory.CreateDirectory(AppEnv.DataRoot);
            var tmp = AppEnv.HashCachePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_entries, AppEnv.Json));
            // Write-then-rename keeps the previous cache whole if the process dies mid-write; a
            // failed save leaves _dirty set so a later Save retries.
            File.Move(tmp, AppEnv.HashCachePath, overwrite: true);
            _dirty = false;
        }
        catch { }
    }

    public async Task<string> GetShaAsync(string relPath, string fullPath, FileInfo info, CancellationToken ct)
    {
        long mtime = info.LastWriteTimeUtc.Ticks;
        // All four must match, including a well-formed hash, so an entry with an empty or
        // corrupted Sha is re-hashed rather than returned.
        if (_entries.TryGetValue(Key(relPath), out var e)
            && e.Size == info.Length && e.MtimeUtcTicks == mtime && AppEnv.IsSha256Hex(e.Sha))
            return e.Sha;
        var sha = await AppEnv.Sha256FileAsync(fullPath, ct).ConfigureAwait(false);
        Set(relPath, info.Length, mtime, sha);
        return sha;
    }

    public void Set(string relPath, long size, long mtimeUtcTicks, string sha)
    {
        _entries[Key(relPath)] = new HashCacheEntry { Size = size, MtimeUtcTicks = mtimeUtcTicks, Sha = sha };
        _dirty = true;
    }

    /// <summary>Cache an actual on-disk hash after a successful download — MUST use the real file mtime,
    /// or the post-download re-check re-hashes every downloaded file from scratch (a double I/O on big builds).</summary>
    public void SetFromDisk(string relPath, string fullPath, string sha)
    {
        try
        {
            var info = new FileInfo(fullPath);
            Set(relPath, info.Length, info.LastWriteTimeUtc.Ticks, sha);
        }
        catch { }
    }

    public void Remove(string relPath)
    {
        if (_entries.Remove(Key(relPath))) _dirty = true;
    }

    /// <summary>
    /// Prunes entries for this root that are no longer in the pinned manifest.
    /// Keys must stay scoped to this install root so one game folder never drops another's cache.
    /// </summary>
    public void RetainOnly(IReadOnlySet<string> keep)
    {
        string prefix = KeyPrefix;
        // Only keys under this root are considered, so other install folders keep their entries;
        // keep holds relative paths, compared after the prefix is stripped.
        foreach (var k in _entries.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                    !keep.Contains(k[prefix.Length..])).ToList())
        { _entries.Remove(k); _dirty = true; }
    }
}

/// <summary>`ArenaLauncher.exe --check` — runs check+patch headless and prints one JSON result line.
/// Safe to run by hand (it patches the install but never launches the game).</summary>
internal static class HeadlessCheck
{
    public static async Task<int> RunAsync(string[] args)
    {
        // ok stays true until a step fails; every other value is set only as its step succeeds.
        bool ok = true; string? error = null; bool patched = false;
        int files = 0, downloaded = 0; long bytes = 0;
        bool serverOnline = false; int serverProtocol = 0, manifestProtocol = 0;
        bool launcherUpdateAvailable = false;

        // Hard ceiling so a stuck network step can never wedge a headless caller forever. 30 min is
        // far above any real first-time patch; the catch below reports it as a normal error line.
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        var ct = cts.Token;
        try
        {
            // --install-dir <path> wins over the persisted setting, which can still be null here on a
            // first run — fall back to the launcher default so the patch below always has somewhere to
            // write. Validate first: a bad path should say so, not fail cryptically.
            var settings = SettingsStore.Load();
            string? argDir = InstallDirArg(args);
            // A bare "--install-dir" with no following value yields null and falls through to the
            // persisted setting.
            if (!string.IsNullOrWhiteSpace(argDir))
            {
                AppEnv.SetInstallRoot(argDir);
                string? err = InstallLocation.Validate(AppEnv.InstallRoot);
                // The thrown message is caught below and becomes the "error" field of the JSON
                // line.
                if (err != null) throw new InvalidOperationException("--install-dir unusable: " + err);
            }
            else InstallLocation.ResolvePersisted(settings);

            AppEnv.EnsureDirs();
            AppEnv.CleanTemp();

            // A stale download from an interrupted updater run must not linger.
            SelfUpdater.CleanStaleDownload();
            try
            {
                // A failed launcher-update check does not fail the headless run; the flag simply
                // stays false.
                var su = await SelfUpdater.CheckAsync(ct).ConfigureAwait(false);
                launcherUpdateAvailable = su.UpdateAvailable;
            }
            catch (Exception) { }

            var mr = await Patcher.FetchGameManifestAsync(ct).ConfigureAwait(false);
            switch (mr.State)
            {
                case ManifestState.Ok:
                    manifestProtocol = mr.Manifest!.Protocol;
                    var r = await Patcher.PatchAsync(mr.Manifest, null, ct).ConfigureAwait(false);
                    files = r.Files; downloaded = r.Downloaded; bytes = r.Bytes; patched = true;
                    break;
                case ManifestState.NotPublished:
                    ok = false; error = "no release published yet"; break;
                default:
                    ok = false; error = mr.Error ?? "manifest fetch failed"; break;
            }
        }
        catch (Exception e) { ok = false; error = error ?? Patcher.Describe(e); }

        try
        {
            // Best-effort: an offline or missing server is not a headless failure.
            var sv = await StatusClient.FetchAsync(ct).ConfigureAwait(false);
            if (sv != null) { serverOnline = true; serverProtocol = sv.Protocol; }
        }
        catch { }

        var sb = new System.Text.StringBuilder();
        sb.Append("{\"ok\":").Append(ok ? "true" : "false");
        // Serialize quotes and escapes the message so the line stays valid JSON.
        if (!ok) sb.Append(",\"error\":").Append(JsonSerializer.Serialize(error ?? "unknown error"));
        sb.Append(",\"patched\":").Append(patched ? "true" : "false");
        sb.Append(",\"files\":").Append(files);
        sb.Append(",\"downloaded\":").Append(downloaded);
        sb.Append(",\"bytes\":").Append(bytes);
        sb.Append(",\"serverOnline\":").Append(serverOnline ? "true" : "false");
        sb.Append(",\"serverProtocol\":").Append(serverProtocol);
        sb.Append(",\"manifestProtocol\":").Append(manifestProtocol);
        sb.Append(",\"installDir\":").Append(JsonSerializer.Serialize(AppEnv.InstallRoot));
        sb.Append(",\"launcherUpdateAvailable\":").Append(launcherUpdateAvailable ? "true" : "false");
        sb.Append('}');
        Console.Out.WriteLine(sb.ToString());
        // One line on stdout, then exit code 0 or 1 matching "ok", for callers that parse the
        // output.
        Console.Out.Flush();
        return ok ? 0 : 1;
    }

    /// <summary>Reads a --install-dir value / --install-dir=value argument without pulling in a full parser for one switch.</summary>
    private static string? InstallDirArg(string[] args)
    {
        const string name = "--install-dir";
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase))
                return i + 1 < args.Length ? args[i + 1] : null;
            if (args[i].StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                return args[i][(name.Length + 1)..];
        }
        return null;
    }
}

// ---------------------------------------------------------------- install location ---

/// <summary>Where the game lives on this machine, and validating a player-chosen path.</summary>
internal static class InstallLocation
{
    /// <summary>Subfolder created inside a parent the player picks. Keeps installs self-contained so
    /// Uninstall is trivially safe, and makes the folder recognisable from Explorer.</summary>
    public const string FolderName = "ARENA";

    /// <summary>
    /// Resolve the actual target for a chosen parent: if the chosen folder is already named ARENA the
    /// player sees exactly the path they asked for; otherwise the game lands in &lt;chosen&gt;\ARENA —
    /// the reason double-install can't happen (choosing D:\Games twice still lands on the same
    /// D:\Games\ARENA).
    /// </summary>
    public static string ForChosenFolder(string? chosen)
    {
        if (string.IsNullOrWhiteSpace(chosen)) return AppEnv.DefaultInstallRoot;
        string p = chosen.Trim();
        string root = Path.GetPathRoot(p) ?? "";
        // The root is left whole so "D:\" stays a valid root; "D:\Games\" becomes "D:\Games"
        // before the name test.
        if (p.Length > root.Length) p = p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Name match ignores case, so "d:\games\arena" is used as-is rather than becoming
        // "...\arena\ARENA".
        return Path.GetFileName(p).Equals(FolderName, StringComparison.OrdinalIgnoreCase)
            ? p
            : Path.Combine(p, FolderName);
    }

    /// <summary>Reason this path is unusable, or null if it is. Shown verbatim to the player, so each
    /// message names the actual problem instead of "invalid path".</summary>
    public static string? Validate(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "Pick a folder to install into.";

        string full;
        try { full = Path.GetFullPath(path.Trim()); }
        catch { return "That doesn't look like a valid folder path."; }

        if (!Path.IsPathRooted(full)) return "Pick a full path, like D:\\Games.";

        string root = Path.GetPathRoot(full) ?? "";
        // Rejects "D:" and "D:\" alike after trimming, so the drive root can never be the install
        // folder.
        if (full.TrimEnd(Path.DirectorySeparatorChar).Length <= root.TrimEnd(Path.DirectorySeparatorChar).Length)
            return "Pick a folder inside the drive, not the drive itself.";

        // Only check drives Windows maps to a letter.
        if (root.Length >= 2 && root[1] == ':')
        {
            try
            {
                var drive = new DriveInfo(root);
                if (!drive.IsReady) return $"Drive {root.TrimEnd('\\')} isn't available.";
            }
            catch { return $"Drive {root.TrimEnd('\\')} doesn't exist on this PC."; }
        }

        // Checked before the write probe, so an elevated launcher still refuses system folders it
        // could write to.
        if (IsProtected(full))
            return "That folder needs administrator rights. Try Documents, or a games folder on another drive.";

        try
        {
            // Creates the folder as a side effect, even if a later step fails.
            Directory.CreateDirectory(full);
            // A unique random name avoids colliding with an existing player file, which would be
            // overwritten and deleted.
            string probe = Path.Combine(full, $".arena-write-test-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
        }
        catch (UnauthorizedAccessException)
        {
            return "Windows won't let this app write there without administrator rights.";
        }
        catch (DirectoryNotFoundException)
        {
            return "That folder path doesn't exist and can't be created.";
        }
        catch (IOException ex)
        {
            return "Can't write there — " + ex.Message;
        }
        catch (Exception ex)
        {
            return "Can't use that folder — " + ex.Message;
        }
        return null;
    }

    private static bool IsProtected(string full)
    {
        string[] keys = { "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432", "SystemRoot", "windir" };
        foreach (var key in keys)
        {
            string? val = Environment.GetEnvironmentVariable(key);
            if (string.IsNullOrWhiteSpace(val)) continue;
            if (IsUnderOrEqual(full, val)) return true;
        }
        return false;
    }

    private static bool IsUnderOrEqual(string candidate, string ancestor)
    {
        try
        {
            string a = Path.GetFullPath(ancestor).TrimEnd(Path.DirectorySeparatorChar);
            string c = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar);

            if (c.Equals(a, StringComparison.OrdinalIgnoreCase)) return true;
            // Appending the separator prevents "C:\Program Files2" counting as inside "C:\Program
            // Files".
            return c.StartsWith(a + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Applies the persisted game folder. With none persisted, an existing default install that has a
    /// saved manifest is adopted and persisted as GameDir so the choice survives; otherwise the
    /// override is cleared and the default root stays in effect. Returns true when a folder was applied.
    /// </summary>
    public static bool ResolvePersisted(LauncherSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.GameDir))
        { AppEnv.SetInstallRoot(settings.GameDir); return true; }

        // Adopts an existing default install only when both the saved manifest and the folder
        // exist; persisting it keeps it as the game folder on later runs.
        if (File.Exists(AppEnv.InstalledManifestPath)
            && Directory.Exists(AppEnv.DefaultInstallRoot))
        {
            settings.GameDir = AppEnv.DefaultInstallRoot;
            SettingsStore.Save(settings);
            AppEnv.SetInstallRoot(settings.GameDir);
            return true;
        }

        // Clears any earlier override so InstallRoot falls back to DefaultInstallRoot.
        AppEnv.SetInstallRoot(null);
        return false;
    }
}
