using System.Net.Http.Json;

namespace ArenaLauncher;

/// <summary>The game server's published status.</summary>
internal sealed class ServerStatus
{
    public int Protocol { get; set; }
}

/// <summary>Reads status.json; throws when the server publishes none or can't be reached.</summary>
internal static class StatusClient
{
    public static async Task<ServerStatus?> FetchAsync(CancellationToken ct) =>
        await AppEnv.ShortClient.GetFromJsonAsync<ServerStatus>(AppEnv.Bust(AppEnv.StatusUrl), AppEnv.Json, ct)
            .ConfigureAwait(false);
}
