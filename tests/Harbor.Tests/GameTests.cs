/*
 * End-to-end client tests against the shared in-process server, covering install, update,
 * auto-update, cancel and resume, verify, play with playtime reporting, and uninstall. Each test
 * logs in a fresh LibraryService with its own library folder through the fixture. The server and
 * its builds are shared across the collection, so tests read the live build from server.LiveFiles
 * and LiveVersion instead of assuming the first build. New builds come from server.AddBuild, and
 * the client learns about them by refreshing or through events.
 */
using Harbor.Client.Core;

namespace Harbor.Tests;

[Collection("Harbor server")]
public class GameTests(ServerFixture server)
{
    /// <summary>
    /// Checks only the expected files. Extra files left on disk are not examined here.
    /// </summary>
    private static void AssertFiles(LibraryService library, Dictionary<string, string> files)
    {
        foreach (var (path, content) in files)
            Assert.Equal(content, File.ReadAllText(Path.Combine(library.InstallDir(ServerFixture.GameId), path)));
    }

    /// <summary>
    /// Refreshes and rechecks every 100 ms until the client's live build has the given version, and
    /// fails through WaitUntil after about 15 s.
    /// </summary>
    private static Task WaitForBuild(LibraryService library, GameEntry game, string version) =>
        ServerFixture.WaitUntil(async () =>
        {
            await library.RefreshAsync();
            return game.LiveBuild?.Version == version;
        });

    [Fact]
    public async Task Install_puts_the_build_on_disk()
    {
        using var library = await server.LoginAsync();
        var game = library.Games.Single();
        Assert.True(await library.InstallOrUpdateAsync(game.Id));
        AssertFiles(library, server.LiveFiles);
        Assert.Equal(GameStatus.UpToDate, game.Status);
        Assert.Equal(server.LiveVersion, game.InstalledVersion);
    }

    [Fact]
    public async Task Update_replaces_changed_files_deletes_removed_ones_and_keeps_the_rest()
    {
        using var library = await server.LoginAsync();
        var game = library.Games.Single();
        // This build includes data/old.txt so that the next build can drop it and the deletion can
        // be checked.
        await WaitForBuild(library, game, server.AddBuild(new()
            { ["run.sh"] = ServerFixture.Script, ["data/level.txt"] = "level one", ["data/old.txt"] = "old" }));
        await library.InstallOrUpdateAsync(game.Id);
        var dir = library.InstallDir(game.Id);
        // run.sh has the same content in both builds. If the update rewrote it, this write time
        // would change.
        var unchanged = File.GetLastWriteTimeUtc(Path.Combine(dir, "run.sh"));

        await WaitForBuild(library, game, server.AddBuild(new() { ["run.sh"] = ServerFixture.Script, ["data/level.txt"] = "level two" }));
        // The refresh inside WaitForBuild has already seen a live version newer than the installed
        // one, so the status changes before anything is installed.
        Assert.Equal(GameStatus.UpdateAvailable, game.Status);
        await library.InstallOrUpdateAsync(game.Id);

        Assert.Equal("level two", File.ReadAllText(Path.Combine(dir, "data", "level.txt")));
        Assert.False(File.Exists(Path.Combine(dir, "data", "old.txt")));
        Assert.Equal(unchanged, File.GetLastWriteTimeUtc(Path.Combine(dir, "run.sh")));
        Assert.Equal(GameStatus.UpToDate, game.Status);
    }

    [Fact]
    public async Task With_auto_update_a_new_build_is_installed_unasked()
    {
        using var library = await server.LoginAsync(autoUpdate: true);
        var game = library.Games.Single();
        await library.InstallOrUpdateAsync(game.Id);
        // Copies the current live files and changes one of them, so the new build differs only in
        // data/level.txt.
        var version = server.AddBuild(new(server.LiveFiles) { ["data/level.txt"] = "automatic" });
        // No install call is made. The library itself has to install the build it notices.
        await ServerFixture.WaitUntil(() => game.InstalledVersion == version && game.Status == GameStatus.UpToDate);
        AssertFiles(library, server.LiveFiles);
    }

    [Fact]
    public async Task Cancel_during_download_pauses_and_the_next_install_finishes()
    {
        using var library = await server.LoginAsync();
        var game = library.Games.Single();
        var cancelled = false;
        // Cancels once, on the first property change reported while the phase is Downloading. The
        // flag stops later notifications from cancelling the second install.
        game.PropertyChanged += (_, _) =>
        {
            if (cancelled || game.Progress?.Phase != InstallPhase.Downloading) return;
            cancelled = true;
            library.Cancel(game.Id);
        };
        // A cancelled install returns false and leaves the game Paused. The second call is
        // expected to finish from there.
        Assert.False(await library.InstallOrUpdateAsync(game.Id));
        Assert.Equal(GameStatus.Paused, game.Status);

        Assert.True(await library.InstallOrUpdateAsync(game.Id));
        Assert.Equal(GameStatus.UpToDate, game.Status);
        AssertFiles(library, server.LiveFiles);
    }

    [Fact]
    public async Task Verify_repairs_a_file_changed_behind_the_installers_back()
    {
        using var library = await server.LoginAsync();
        var game = library.Games.Single();
        await library.InstallOrUpdateAsync(game.Id);
        // Same size and write time: only the content hash tells it apart.
        var level = Path.Combine(library.InstallDir(game.Id), "data", "level.txt");
        var written = File.GetLastWriteTimeUtc(level);
        // Writing the same number of characters and then restoring the old write time leaves size
        // and timestamp unchanged.
        File.WriteAllText(level, new string('x', server.LiveFiles["data/level.txt"].Length));
        File.SetLastWriteTimeUtc(level, written);

        await library.VerifyAsync(game.Id);
        AssertFiles(library, server.LiveFiles);
    }

    [Fact]
    public async Task Play_reports_playtime_and_keeps_it_for_later_while_the_server_is_down()
    {
        using var library = await server.LoginAsync();
        var game = library.Games.Single();
        await library.InstallOrUpdateAsync(game.Id);
        // run.sh is a shell script, so outside Windows it needs the execute bit before it can
        // launch. It sleeps 2 s, which gives at least 2 seconds of playtime.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(Path.Combine(library.InstallDir(game.Id), "run.sh"), UnixFileMode.UserRead | UnixFileMode.UserExecute);

        var before = game.Info.PlaytimeSeconds;
        await library.PlayAsync(game.Id);
        Assert.True(game.Info.PlaytimeSeconds >= before + 2);

        // With the server down, the playtime from this run cannot be reported and is expected to
        // wait in Settings.PendingPlaytime. The finally block restarts the shared server for the
        // tests that follow.
        await server.StopAsync();
        try { await library.PlayAsync(game.Id); }
        finally { await server.StartAsync(); }
        Assert.True(library.Settings.PendingPlaytime[game.Id] >= 2);

        // Logging in again is expected to send the pending playtime and clear it.
        await library.LoginAsync("alice", "password1");
        Assert.Empty(library.Settings.PendingPlaytime);
        Assert.True(game.Info.PlaytimeSeconds >= 2);
    }

    [Fact]
    public async Task Uninstall_removes_the_folder_and_refuses_one_without_harbor_state()
    {
        using var library = await server.LoginAsync();
        var game = library.Games.Single();
        await library.InstallOrUpdateAsync(game.Id);
        var dir = library.InstallDir(game.Id);

        library.Uninstall(game.Id);
        Assert.False(Directory.Exists(dir));
        Assert.Equal(GameStatus.NotInstalled, game.Status);

        // Recreates the folder holding only a user file and no Harbor state. Uninstall must throw
        // and leave that file in place.
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "save.dat"), "mine");
        Assert.Throws<InvalidOperationException>(() => library.Uninstall(game.Id));
        Assert.True(File.Exists(Path.Combine(dir, "save.dat")));
    }
}
