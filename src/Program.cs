namespace ArenaLauncher;

/// <summary>Entry point: only the headless check is served here; anything else prints usage.</summary>
internal static class Program
{
    private const string Usage = "usage: ArenaLauncher --check [--install-dir <path> | --install-dir=<path>]";

    private static async Task<int> Main(string[] args)
    {
        if (IsCheck(args)) return await HeadlessCheck.RunAsync(args).ConfigureAwait(false);
        Console.Error.WriteLine(Usage);
        return 2;
    }

    /// <summary>True for "--check" alone or followed by one --install-dir switch (a bare one included).</summary>
    private static bool IsCheck(string[] a) =>
        a.Length > 0 && a[0] == "--check" && (a.Length == 1
            || (a.Length == 2 && (a[1] == "--install-dir" || a[1].StartsWith("--install-dir=", StringComparison.Ordinal)))
            || (a.Length == 3 && a[1] == "--install-dir"));
}
