/*
 * Session and connection tests covering connect-file import, login, resuming a saved session,
 * server events, password change, logout, server restart and server errors. Several tests stop the
 * shared server and restart it in finally, so the tests after them find it running. Tests that
 * build a client from ClientSettings.Load expect the session saved by an earlier login in the same
 * test, stored under the fixture's client home.
 */
using System.Security.Cryptography.X509Certificates;
using Harbor.Client.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Harbor.Tests;

[Collection("Harbor server")]
public class SessionTests(ServerFixture server)
{
    [Fact]
    public void Importing_the_connect_file_configures_settings_and_plain_http_is_refused()
    {
        // Fresh settings are not configured until the connect file is imported.
        using var library = new LibraryService(new ClientSettings());
        library.ImportConnectFile(server.ConnectFile);
        Assert.True(library.Settings.IsConfigured);
        Assert.Equal(server.Url, library.Settings.ServerUrl);

        var http = Path.Combine(server.DataDir, "http-connect.json");
        // A copy of the connect file with the scheme changed to http must be refused with
        // InvalidDataException.
        File.WriteAllText(http, File.ReadAllText(server.ConnectFile).Replace("https://", "http://"));
        Assert.Throws<InvalidDataException>(() => library.ImportConnectFile(http));
    }

    [Fact]
    public async Task Login_checks_the_password_then_lists_the_games()
    {
        using var library = new LibraryService(new ClientSettings());
        library.ImportConnectFile(server.ConnectFile);
        var error = await Assert.ThrowsAsync<ApiException>(() => library.LoginAsync("alice", "wrong-password"));
        // The ApiException carries the server's message text, compared exactly.
        Assert.Equal("아이디 또는 비밀번호가 올바르지 않습니다.", error.Message);

        await library.LoginAsync("alice", "password1");
        Assert.Equal("alice", library.User?.Username);
        var game = Assert.Single(library.Games);
        // The fixture's library folder is new, so nothing is installed yet.
        Assert.Equal(GameStatus.NotInstalled, game.Status);
        Assert.Equal(server.LiveVersion, game.LiveBuild?.Version);
    }

    [Fact]
    public async Task A_saved_session_resumes_without_a_password()
    {
        // The using block disposes the client at once. Only the session saved by the login
        // remains.
        using (await server.LoginAsync()) { }
        using var library = new LibraryService(ClientSettings.Load());
        Assert.True(await library.ResumeSessionAsync());
        Assert.True(library.Online);
        Assert.Equal("alice", library.User?.Username);
    }

    [Fact]
    public async Task A_new_build_reaches_the_client_through_server_events()
    {
        using var library = await server.LoginAsync();
        var game = Assert.Single(library.Games);
        // A fixed one-second wait lets the client open its event stream. A build added before that
        // would not be announced through the stream.
        await Task.Delay(1000); // the event stream connects
        var version = server.AddBuild(new(server.LiveFiles) { ["data/news.txt"] = "news" });
        await ServerFixture.WaitUntil(() => game.LiveBuild?.Version == version);
    }

    [Fact]
    public async Task A_changed_password_replaces_the_old_one_and_a_short_one_is_refused()
    {
        using (var library = await server.LoginAsync())
            await library.ChangePasswordAsync("password1", "password2");
        // The old password must now fail.
        await Assert.ThrowsAsync<ApiException>(() => server.LoginAsync("alice", "password1"));

        using var again = await server.LoginAsync("alice", "password2");
        var error = await Assert.ThrowsAsync<ApiException>(() => again.ChangePasswordAsync("password2", "short"));
        Assert.Equal("새 비밀번호는 8자 이상이어야 합니다.", error.Message);
        // Restores password1, because users.txt is shared and the other tests log in with it.
        await again.ChangePasswordAsync("password2", "password1");
    }

    [Fact]
    public async Task After_logout_resuming_returns_false()
    {
        using (var library = await server.LoginAsync())
            await library.LogoutAsync();
        using var next = new LibraryService(ClientSettings.Load());
        // Logout is expected to drop the saved session, so resuming fails.
        Assert.False(await next.ResumeSessionAsync());
    }

    [Fact]
    public async Task A_server_restart_ends_the_session()
    {
        using var library = await server.LoginAsync();
        var ended = new TaskCompletionSource();
        library.SessionEnded += () => ended.TrySetResult();
        await server.StopAsync();
        await server.StartAsync();
        // After a restart the old session is expected to be invalid. The refresh should raise
        // SessionEnded, and the test waits up to 10 s for it.
        await library.RefreshAsync();
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task With_the_server_stopped_a_saved_session_resumes_offline()
    {
        using (await server.LoginAsync()) { }
        await server.StopAsync();
        try
        {
            using var library = new LibraryService(ClientSettings.Load());
            Assert.True(await library.ResumeSessionAsync());
            // Resuming still succeeds with the server unreachable, but the client reports itself
            // offline.
            Assert.False(library.Online);
        }
        finally { await server.StartAsync(); }
    }

    [Fact]
    public async Task A_server_error_neither_ends_the_event_loop_nor_blocks_resuming()
    {
        using var library = await server.LoginAsync();
        await server.StopAsync();
        // Builds a second host on the same URL and with the certificate from tls.pfx. It answers
        // 500 to every request and counts requests to /api/events.
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(server.Url);
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h =>
            h.ServerCertificate = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(server.DataDir, "tls.pfx"), null)));
        var failing = builder.Build();
        var eventRequests = 0;
        failing.Run(ctx =>
        {
            if (ctx.Request.Path == "/api/events") Interlocked.Increment(ref eventRequests);
            ctx.Response.StatusCode = 500;
            return Task.CompletedTask;
        });
        await failing.StartAsync();
        try
        {
            // A new /api/events request shows the event loop kept running after its refresh
            // failed.
            await ServerFixture.WaitUntil(() => eventRequests > 0); // the loop reconnects after its refresh failed
            using var resumed = new LibraryService(ClientSettings.Load());
            Assert.True(await resumed.ResumeSessionAsync());
            // Resuming against a server that only returns errors is expected to succeed, but
            // offline.
            Assert.False(resumed.Online);
        }
        finally
        {
            // The failing host is stopped before the real server restarts, since both bind the
            // same URL.
            await failing.StopAsync();
            await failing.DisposeAsync();
            await server.StartAsync();
        }
    }
}
