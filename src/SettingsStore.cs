using System.Text.Json;

namespace ArenaLauncher;

/// <summary>What the launcher remembers between runs.</summary>
internal sealed class LauncherSettings
{
    /// <summary>The persisted game folder; null when none.</summary>
    public string? GameDir { get; set; }
}

/// <summary>Reads and writes launcher-settings.json under the data folder.</summary>
internal static class SettingsStore
{
    /// <summary>The saved settings, or fresh ones when the file is missing or unreadable.</summary>
    public static LauncherSettings Load()
    {
        try
        {
            if (File.Exists(AppEnv.SettingsPath)
                && JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(AppEnv.SettingsPath), AppEnv.Json) is { } s)
                return s;
        }
        catch { }
        return new LauncherSettings();
    }

    /// <summary>Write-then-rename, so a crash mid-write keeps the previous file whole.</summary>
    public static void Save(LauncherSettings settings)
    {
        Directory.CreateDirectory(AppEnv.DataRoot);
        var tmp = AppEnv.SettingsPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, AppEnv.Json));
        File.Move(tmp, AppEnv.SettingsPath, overwrite: true);
    }
}
