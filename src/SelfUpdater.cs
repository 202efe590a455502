using System.Net.Http.Json;

namespace ArenaLauncher;

/// <summary>launcher/launcher_manifest.json: the newest published launcher.</summary>
internal sealed class LauncherManifest
{
    public string? Version { get; set; }
}

/// <summary>Result of the launcher update check.</summary>
internal sealed record SelfUpdateCheck(bool UpdateAvailable);

/// <summary>Checks whether a newer launcher is published, and clears what an interrupted update left.</summary>
internal static class SelfUpdater
{
    /// <summary>Where an update download lands: outside TempRoot, which CleanTemp empties on its own.</summary>
    private static string DownloadPath => Path.Combine(AppEnv.DataRoot, "ArenaLauncher.update");

    public static void CleanStaleDownload() => AppEnv.TryDelete(DownloadPath);

    /// <summary>Compares as versions, so 1.10.0 is newer than 1.9.0.</summary>
    public static async Task<SelfUpdateCheck> CheckAsync(CancellationToken ct)
    {
        var m = await AppEnv.ManifestClient.GetFromJsonAsync<LauncherManifest>(
            AppEnv.Bust(AppEnv.LauncherManifestUrl), AppEnv.Json, ct).ConfigureAwait(false);
        return new SelfUpdateCheck(Version.TryParse(m?.Version, out var latest)
            && latest > Version.Parse(AppEnv.SelfVersion));
    }
}
