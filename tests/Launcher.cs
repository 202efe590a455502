/*
 * A test harness that stands in for the real setup. It creates a unique temp root holding a
 * release folder and a data/ARENA folder, serves the release folder over HTTP on loopback, and
 * starts ArenaLauncher.dll through dotnet. XDG_DATA_HOME and ARENA_LAUNCHER_BASE_URL point the
 * program at that folder and that server. Publish writes release files with a matching manifest,
 * and Write places or overwrites single files. Dispose closes the listener, which ends the serve
 * loop, then deletes the root.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ArenaLauncher.Tests;

/// <summary>A fresh data folder (XDG_DATA_HOME), a release folder served on 127.0.0.1, and the built
/// program started with --check against them.</summary>
public sealed class Launcher : IDisposable
{
    private readonly HttpListener _http = new();
    /// <summary>
    /// The property initializer runs before the constructor body, so Root exists when Data is
    /// created there.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("arena-test-").FullName;
    public string Url { get; }
    public string Release => Path.Combine(Root, "release");
    /// <summary>
    /// The capital letters in ARENA are what the hash-cache test depends on.
    /// </summary>
    public string Data => Path.Combine(Root, "data", "ARENA");

    public Launcher()
    {
        Directory.CreateDirectory(Data);
        Url = $"http://127.0.0.1:{FreePort()}/";
        _http.Prefixes.Add(Url);
        _http.Start();
        // The serve loop runs in the background and is discarded; it ends when Dispose closes the
        // listener.
        _ = ServeAsync();
    }

    public static int FreePort()
    {
        // Port 0 asks the operating system for any free port, which is read back and released.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext c;
            // GetContextAsync throws once the listener is closed, which ends the loop.
            try { c = await _http.GetContextAsync(); } catch { return; }
            // The URL path maps onto the release folder, so /files/sub/b.bin serves
            // Release/files/sub/b.bin; escapes such as %20 are decoded first.
            string path = Path.Combine(Release, Uri.UnescapeDataString(c.Request.Url!.AbsolutePath.TrimStart('/')));
            if (File.Exists(path)) c.Response.OutputStream.Write(File.ReadAllBytes(path));
            else c.Response.StatusCode = 404;
            c.Response.Close();
        }
    }

    public void Write(string relPath, string content)
    {
        string full = Path.Combine(Release, relPath);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
    }

    /// <summary>Serves the files under files/ and a manifest with their real sizes and hashes.</summary>
    public void Publish(params (string Path, string Content)[] files)
    {
        foreach (var f in files) Write("files/" + f.Path, f.Content);
        // Size and hash are taken from the UTF-8 bytes, with the hash as lowercase hex; "alpha"
        // gives size 5.
        var entries = files.Select(f => new
        {
            path = f.Path,
            size = Encoding.UTF8.GetByteCount(f.Content),
            sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(f.Content))).ToLowerInvariant()
        });
        Write("manifest-win-x64.json", JsonSerializer.Serialize(new { protocol = 3, files = entries }));
    }

    public (JsonElement Json, int Code) Check(params string[] args) => CheckAt(Url, args);

    public (JsonElement Json, int Code) CheckAt(string baseUrl, params string[] args)
    {
        // --check is always prepended, so callers pass only the remaining arguments.
        var (stdout, _, code) = Start(baseUrl, ["--check", .. args]);
        return (JsonDocument.Parse(stdout).RootElement, code);
    }

    public (string Stdout, string Stderr, int Code) Start(string baseUrl, string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ArenaLauncher.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Points the program's data folder at Root/data, so its files land under Data.
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(Root, "data");
        psi.Environment["ARENA_LAUNCHER_BASE_URL"] = baseUrl;
        using var p = Process.Start(psi)!;
        // stderr is drained asynchronously while stdout is read to the end, so neither pipe can
        // fill and stall the child process.
        var err = p.StandardError.ReadToEndAsync();
        string stdout = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (stdout, err.Result, p.ExitCode);
    }

    public void Dispose()
    {
        _http.Close();
        // Runs after the listener is closed, so no request is still reading from the folder.
        Directory.Delete(Root, recursive: true);
    }
}
