/*
 * Shared fixture for the "Harbor server" collection. One temp root holds the server's data folder,
 * staged builds, the client home and every per-client library folder. InitializeAsync writes
 * users.txt, game.json and a first build, then starts the server. Tests then call AddBuild,
 * StopAsync/StartAsync and LoginAsync, and DisposeAsync stops the server and deletes the root. Url
 * starts on port 0 and is replaced by the bound address after the first start, so later restarts
 * listen where clients already point.
 */
using Harbor.Client.Core;
using Harbor.Server;
using Microsoft.AspNetCore.Builder;

namespace Harbor.Tests;

[CollectionDefinition("Harbor server")]
public class ServerCollection : ICollectionFixture<ServerFixture>;

/// <summary>The server stand-in, started in-process on loopback over a data folder written here, and a client home.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public const string GameId = "harbor-demo";
    public const string Script = "#!/bin/sh\nsleep 2\n";

    /// <summary>
    /// A new Guid for each fixture instance keeps concurrent runs out of each other's folders.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "harbor-tests-" + Guid.NewGuid().ToString("N"));
    private int _builds;

    public WebApplication Server { get; private set; } = null!;
    public string Url { get; private set; } = "https://127.0.0.1:0";
    public string DataDir => Path.Combine(_root, "server");
    public string ConnectFile => Path.Combine(DataDir, "connect.json");

    /// <summary>The live build: its version and its files, by path.</summary>
    public string LiveVersion { get; private set; } = "";
    public Dictionary<string, string> LiveFiles { get; private set; } = new();

    public async Task InitializeAsync()
    {
        // A process-wide variable, so it applies to every client created in this test process.
        Environment.SetEnvironmentVariable("HARBOR_CLIENT_HOME", Path.Combine(_root, "client"));
        Directory.CreateDirectory(Path.Combine(DataDir, "games", GameId, "builds"));
        await File.WriteAllTextAsync(Path.Combine(DataDir, "users.txt"), "alice:password1\n");
        await File.WriteAllTextAsync(Path.Combine(DataDir, "games", GameId, "game.json"),
            """{"title": "Harbor Demo", "description": "A test game", "launch": {"executable": "run.sh"}}""");
        AddBuild(new() { ["run.sh"] = Script, ["data/level.txt"] = "level one" });
        await StartAsync();
        // Keeping the bound address means StartAsync after a StopAsync binds the same port.
        Url = Server.Urls.First();
    }

    /// <summary>Moves a finished version folder into the game's builds; returns its version.</summary>
    public string AddBuild(Dictionary<string, string> files)
    {
        // The third call, for example, gives "v003".
        var version = $"v{++_builds:D3}";
        // Files are written to a staging folder first and then moved in with Directory.Move, so
        // the builds folder gains the version folder with all its files at once.
        var staging = Path.Combine(_root, version);
        foreach (var (path, content) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(staging, path))!);
            File.WriteAllText(Path.Combine(staging, path), content);
        }
        Directory.Move(staging, Path.Combine(DataDir, "games", GameId, "builds", version));
        // Stores the caller's dictionary itself. That is why tests derive new builds from
        // `new(server.LiveFiles)`, a copy.
        LiveFiles = files;
        return LiveVersion = version;
    }

    public async Task StartAsync() => Server = await HarborServer.StartAsync(DataDir, Url);

    public async Task StopAsync()
    {
        await Server.StopAsync();
        await Server.DisposeAsync();
    }

    /// <summary>A client on fresh settings with its own library folder, set up from connect.json and logged in.</summary>
    public async Task<LibraryService> LoginAsync(string user = "alice", string password = "password1", bool autoUpdate = false)
    {
        // The first eight hex characters of a Guid give each client its own library folder.
        var library = new LibraryService(new ClientSettings
        {
            LibraryPath = Path.Combine(_root, "library-" + Guid.NewGuid().ToString("N")[..8]),
            AutoUpdate = autoUpdate,
        });
        library.ImportConnectFile(ConnectFile);
        await library.LoginAsync(user, password);
        return library;
    }

    public static Task WaitUntil(Func<bool> condition) => WaitUntil(() => Task.FromResult(condition()));

    public static async Task WaitUntil(Func<Task<bool>> condition)
    {
        // Polls every 100 ms and fails once 15 000 ms of delays have accumulated. Time spent
        // inside the condition itself is not counted.
        for (var waited = 0; !await condition(); waited += 100)
        {
            Assert.True(waited < 15_000, "timed out");
            await Task.Delay(100);
        }
    }

    public async Task DisposeAsync()
    {
        await StopAsync();
        // IOException is swallowed so that a file still held open does not fail disposal. The root
        // may then remain on disk.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }
}
