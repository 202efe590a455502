/*
 * Fetches and checks the published release manifest, then makes the install folder match it file
 * by file. FetchGameManifestAsync turns the HTTP reply into a ManifestResult. A 404 means nothing
 * is published yet. Any other failure, unreadable JSON, or an entry with no path or a malformed
 * hash means Failed. PatchAsync takes a manifest that passed that check; for each entry it keeps a
 * file only if both size and hash match, and otherwise hands it to DownloadAsync. When every entry
 * is done, PatchAsync trims and saves the hash cache and writes the manifest as the installed
 * snapshot. Describe turns exceptions from these steps into short error text.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace ArenaLauncher;

/// <summary>Outcome of fetching the game manifest.</summary>
internal enum ManifestState { Ok, NotPublished, Failed }

/// <summary>The published release: manifest-win-x64.json.</summary>
internal sealed class GameManifest
{
    public int Protocol { get; set; }
    public List<ManifestFile>? Files { get; set; }
}

/// <summary>One install file: path relative to the install folder with '/' separators.</summary>
internal sealed class ManifestFile
{
    public string? Path { get; set; }
    public long Size { get; set; }
    /// <summary>
    /// Compared with the computed hash by exact string equality, so it must use the same letter
    /// case that the hashing helpers produce.
    /// </summary>
    public string? Sha256 { get; set; }
}

/// <summary>
/// Manifest is filled only for Ok and Error only for Failed; NotPublished carries neither.
/// </summary>
internal sealed record ManifestResult(ManifestState State, GameManifest? Manifest = null, string? Error = null);

/// <summary>
/// Files counts the manifest entries, Downloaded the entries fetched, and Bytes the summed length
/// of the fetched files.
/// </summary>
internal sealed record PatchResult(int Files, int Downloaded, long Bytes);

/// <summary>Brings the install folder (AppEnv.InstallRoot) in step with the published release.</summary>
internal static class Patcher
{
    public static async Task<ManifestResult> FetchGameManifestAsync(CancellationToken ct)
    {
        using var resp = await AppEnv.ManifestClient.GetAsync(AppEnv.Bust(AppEnv.GameManifestUrl), ct).ConfigureAwait(false);
        // Tested before the success check, so a missing release is reported apart from a failed
        // request.
        if (resp.StatusCode == HttpStatusCode.NotFound) return new(ManifestState.NotPublished);
        if (!resp.IsSuccessStatusCode)
            return new(ManifestState.Failed, Error: $"manifest fetch failed: HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
        GameManifest? m = null;
        // A body that is not JSON, such as an HTML page, throws JsonException, which is swallowed
        // so m stays null and the check below reports Failed; other exceptions propagate to the
        // caller.
        try { m = await resp.Content.ReadFromJsonAsync<GameManifest>(AppEnv.Json, ct).ConfigureAwait(false); }
        catch (JsonException) { }
        // A JSON null body or a missing files list gives null, and f?.Path also rejects null
        // entries; an empty files list passes.
        if (m?.Files is null || m.Files.Any(f => string.IsNullOrEmpty(f?.Path) || !AppEnv.IsSha256Hex(f.Sha256)))
            return new(ManifestState.Failed, Error: "the server's game manifest is not a valid manifest");
        return new(ManifestState.Ok, m);
    }

    /// <summary>Keeps each file whose size and hash match the manifest, downloads the rest, then
    /// saves the hash cache and the installed-manifest snapshot.</summary>
    public static async Task<PatchResult> PatchAsync(GameManifest manifest, IProgress<string>? progress, CancellationToken ct)
    {
        // Relies on FetchGameManifestAsync having rejected a null Files list and empty paths, so
        // the null-forgiving operators here and below hold.
        var files = manifest.Files!;
        var cache = HashCache.Load();
        int downloaded = 0; long bytes = 0;
        foreach (var f in files)
        {
            string rel = f.Path!, sha = f.Sha256!;
            // Manifest paths use '/', so "sub/b.bin" becomes sub\b.bin on Windows before being
            // joined to the install root.
            string full = Path.Combine(AppEnv.InstallRoot, rel.Replace('/', Path.DirectorySeparatorChar));
            var info = new FileInfo(full);
            // The cheap existence and length tests short-circuit, so a file is hashed only when it
            // exists with the expected size; a same-size file with other bytes still fails on the
            // hash.
            if (info.Exists && info.Length == f.Size
                && await cache.GetShaAsync(rel, full, info, ct).ConfigureAwait(false) == sha)
                continue;

            long got = await DownloadAsync(rel, sha, full, ct).ConfigureAwait(false);
            // Reached only after DownloadAsync verified and moved the file; a failed download
            // throws out of the loop, and the cache and snapshot below are then not saved.
            cache.SetFromDisk(rel, full, sha);
            downloaded++; bytes += got;
            progress?.Report($"{rel} ({AppEnv.HumanBytes(got)})");
        }
        // Drops cache entries for paths no longer in the manifest; the set ignores case, so
        // "A.txt" and "a.txt" count as one path.
        cache.RetainOnly(files.Select(f => f.Path!).ToHashSet(StringComparer.OrdinalIgnoreCase));
        cache.Save();
        // The snapshot is written last, after every entry matched or was downloaded.
        File.WriteAllText(AppEnv.InstalledManifestPath, JsonSerializer.Serialize(manifest, AppEnv.Json));
        // For a fresh install of "alpha" (5 bytes) and "bravo!" (6 bytes), this returns (2, 2,
        // 11).
        return new PatchResult(files.Count, downloaded, bytes);
    }

    /// <summary>Downloads into TempRoot, checks the SHA-256, then moves the file over the target.
    /// A mismatch leaves the old file as it was. Returns the bytes fetched.</summary>
    private static async Task<long> DownloadAsync(string rel, string sha, string target, CancellationToken ct)
    {
        // A new GUID name for each download keeps part files apart, since CreateNew below throws
        // if the file already exists.
        string tmp = Path.Combine(AppEnv.TempRoot, Guid.NewGuid().ToString("N") + ".part");
        try
        {
            long length;
            // ResponseHeadersRead lets the body stream straight to disk instead of being buffered
            // whole in memory.
            using (var resp = await AppEnv.DownloadClient.GetAsync(AppEnv.FilesBaseUrl + rel,
                       HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                    throw new HttpRequestException($"{rel}: download failed, HTTP {(int)resp.StatusCode}", null, resp.StatusCode);
                await using var body = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true);
                await body.CopyToAsync(fs, ct).ConfigureAwait(false);
                // Read before the stream is disposed; this is the number of bytes written to the
                // temp file.
                length = fs.Length;
            }
            // The hash is checked on the temp file before the target is touched; on a mismatch,
            // finally deletes the part file and the target stays unchanged.
            if (await AppEnv.Sha256FileAsync(tmp, ct).ConfigureAwait(false) != sha)
                throw new InvalidDataException($"{rel}: the downloaded file's SHA-256 does not match the manifest");
            // Creates the folders that nested entries such as sub/b.bin need.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(tmp, target, overwrite: true);
            return length;
        }
        finally { AppEnv.TryDelete(tmp); }
    }

    /// <summary>Short text for the "error" field of the headless JSON line.</summary>
    public static string Describe(Exception e) => e switch
    {
        HttpRequestException { StatusCode: null } => "can't reach the download server: " + e.Message,
        OperationCanceledException => "timed out: " + e.Message,
        UnauthorizedAccessException => "no permission to write there: " + e.Message,
        IOException => "disk error: " + e.Message,
        _ => e.Message
    };
}
