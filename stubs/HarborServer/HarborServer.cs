// Part of the stand-in for the Harbor server (see Program.cs).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Channels;
using Harbor.Core;

namespace Harbor.Server;

public sealed class HarborServer
{
    private const int ChunkSize = 1024 * 1024;

    private sealed record GameConfig(string Title, string Description, LaunchInfo Launch);
    private sealed record LiveGame(GameConfig Config, BuildSummary Build, SignedEnvelope Envelope);
    private sealed record ChunkSource(string Path, long Offset, int Size);
    private sealed record Session(string User, DateTimeOffset ExpiresAt);
    private sealed class Account(long id, string password)
    {
        public long Id { get; } = id;
        public string Password { get; set; } = password;
    }

    private readonly string _dataDir;
    private readonly ECDsa _signingKey;
    private readonly ILogger _log;
    private readonly Dictionary<string, Account> _users = new();
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private readonly ConcurrentDictionary<(string User, string Game), (long Seconds, DateTimeOffset LastPlayed)> _playtime = new();
    private readonly ConcurrentDictionary<string, LiveGame> _games = new();
    private readonly ConcurrentDictionary<string, ChunkSource> _chunks = new();
    private readonly ConcurrentDictionary<Channel<BuildEvent>, bool> _subscribers = new();
    private readonly HashSet<string> _seenBuilds = new();
    private long _buildIds;

    private HarborServer(string dataDir, ECDsa signingKey, ILogger log)
    {
        _dataDir = dataDir;
        _signingKey = signingKey;
        _log = log;
        long id = 0;
        foreach (var line in File.ReadAllLines(Path.Combine(dataDir, "users.txt")))
            if (line.Split(':', 2) is [var name, var password] && name.Trim().Length > 0)
                _users[name.Trim()] = new Account(++id, password);
    }

    /// <summary>Builds and starts the server for a data folder and a URL (port 0 allowed); writes connect.json.</summary>
    public static async Task<WebApplication> StartAsync(string dataDir, string url)
    {
        dataDir = Path.GetFullPath(dataDir);
        var certificate = LoadCertificate(Path.Combine(dataDir, "tls.pfx"));
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
        var app = builder.Build();

        var server = new HarborServer(dataDir, LoadSigningKey(Path.Combine(dataDir, "signing-key.pem")), app.Logger);
        server.Scan(announce: false);
        server.Map(app);
        await app.StartAsync();
        _ = server.WatchAsync(app.Lifetime.ApplicationStopping);

        var connect = new ConnectFile(app.Urls.First(), Hashing.Sha256Hex(certificate.RawData),
            [Signing.PublicKeyOf(server._signingKey, "Harbor")]);
        File.WriteAllText(Path.Combine(dataDir, "connect.json"), HarborJson.Serialize(connect, true));
        app.Logger.LogInformation("Harbor 대체 서버 시작: {Url}", connect.ServerUrl);
        return app;
    }

    private static ECDsa LoadSigningKey(string path)
    {
        var key = Signing.CreateKey();
        if (File.Exists(path)) key.ImportFromPem(File.ReadAllText(path));
        else File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem());
        return key;
    }

    private static X509Certificate2 LoadCertificate(string path)
    {
        if (!File.Exists(path))
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=Harbor", key, HashAlgorithmName.SHA256);
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            File.WriteAllBytes(path, made.Export(X509ContentType.Pfx));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(path, null);
    }

    // ---- builds ----

    private async Task WatchAsync(CancellationToken stopping)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(stopping))
            {
                try { Scan(announce: true); }
                catch (Exception ex) { _log.LogError(ex, "빌드 폴더를 읽지 못했습니다."); }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>The last new version folder of each game, in ordinal order, becomes live.</summary>
    private void Scan(bool announce)
    {
        var gamesDir = Path.Combine(_dataDir, "games");
        if (!Directory.Exists(gamesDir)) return;
        foreach (var gameDir in Directory.GetDirectories(gamesDir))
        {
            var buildsDir = Path.Combine(gameDir, "builds");
            if (!Directory.Exists(buildsDir)) continue;
            var fresh = Directory.GetDirectories(buildsDir).Where(_seenBuilds.Add).Order(StringComparer.Ordinal).ToList();
            if (fresh.Count == 0) continue;

            var gameId = Path.GetFileName(gameDir);
            var config = HarborJson.Deserialize<GameConfig>(File.ReadAllText(Path.Combine(gameDir, "game.json")));
            var live = MakeBuild(gameId, config, fresh[^1]);
            _games[gameId] = live;
            _log.LogInformation("빌드 공개: {Game} {Version}", gameId, live.Build.Version);
            if (!announce) continue;
            var evt = new BuildEvent(gameId, ApiLimits.DefaultChannel, live.Build);
            foreach (var subscriber in _subscribers.Keys) subscriber.Writer.TryWrite(evt);
        }
    }

    private LiveGame MakeBuild(string gameId, GameConfig config, string dir)
    {
        var files = new List<ManifestFile>();
        var buffer = new byte[ChunkSize];
        foreach (var path in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            using var stream = File.OpenRead(path);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var chunks = new List<ChunkRef>();
            long offset = 0;
            int read;
            while ((read = stream.ReadAtLeast(buffer, ChunkSize, throwOnEndOfStream: false)) > 0)
            {
                hash.AppendData(buffer, 0, read);
                var id = Hashing.Sha256Hex(buffer.AsSpan(0, read));
                chunks.Add(new ChunkRef(id, read));
                _chunks[id] = new ChunkSource(path, offset, read);
                offset += read;
            }
            files.Add(new ManifestFile(Path.GetRelativePath(dir, path).Replace('\\', '/'), offset,
                Convert.ToHexStringLower(hash.GetHashAndReset()), chunks));
        }

        var manifest = new Manifest
        {
            GameId = gameId,
            Version = Path.GetFileName(dir),
            CreatedAt = DateTimeOffset.UtcNow,
            Launch = config.Launch,
            TotalSize = files.Sum(f => f.Size),
            Files = files,
        };
        var summary = new BuildSummary(Interlocked.Increment(ref _buildIds), manifest.Version, manifest.TotalSize,
            files.Count, manifest.Notes, manifest.CreatedAt);
        return new LiveGame(config, summary, Signing.Sign(manifest, _signingKey));
    }

    // ---- API ----

    private static IResult Json<T>(T value, int status = 200) => Results.Json(value, HarborJson.Options, statusCode: status);

    private static IResult Error(int status, string message) => Json(new ErrorResponse(message), status);

    private static async Task<T> Body<T>(HttpContext ctx) =>
        await ctx.Request.ReadFromJsonAsync<T>(HarborJson.Options) ?? throw new BadHttpRequestException("본문이 없습니다.");

    private static string Token(HttpContext ctx) => ctx.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : "";

    private string UserOf(HttpContext ctx) => _sessions[Token(ctx)].User;

    private UserInfo InfoOf(string user) => new(_users[user].Id, user, false);

    private void Map(WebApplication app)
    {
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path != "/api/health" && ctx.Request.Path != "/api/auth/login" &&
                !(_sessions.TryGetValue(Token(ctx), out var session) && session.ExpiresAt > DateTimeOffset.UtcNow))
            {
                await Error(401, "로그인이 필요합니다.").ExecuteAsync(ctx);
                return;
            }
            await next();
        });

        app.MapGet("/api/health", () => Json(new HealthResponse("Harbor", "stand-in", DateTimeOffset.UtcNow)));

        app.MapPost("/api/auth/login", async (HttpContext ctx) =>
        {
            var req = await Body<LoginRequest>(ctx);
            if (!_users.TryGetValue(req.Username, out var account) || account.Password != req.Password)
                return Error(401, "아이디 또는 비밀번호가 올바르지 않습니다.");
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            var session = new Session(req.Username, DateTimeOffset.UtcNow.AddDays(30));
            _sessions[token] = session;
            _log.LogInformation("로그인: {User} ({Device})", req.Username, req.Device);
            return Json(new LoginResponse(token, session.ExpiresAt, InfoOf(req.Username)));
        });

        app.MapPost("/api/auth/logout", (HttpContext ctx) =>
        {
            _sessions.TryRemove(Token(ctx), out _);
            return Results.NoContent();
        });

        app.MapPost("/api/auth/password", async (HttpContext ctx) =>
        {
            var req = await Body<ChangePasswordRequest>(ctx);
            var user = UserOf(ctx);
            var account = _users[user];
            if (account.Password != req.CurrentPassword)
                return Error(400, "현재 비밀번호가 올바르지 않습니다.");
            if (req.NewPassword.Length < ApiLimits.MinPasswordLength)
                return Error(400, $"새 비밀번호는 {ApiLimits.MinPasswordLength}자 이상이어야 합니다.");
            account.Password = req.NewPassword;
            var token = Token(ctx);
            foreach (var (other, session) in _sessions)
                if (session.User == user && other != token) _sessions.TryRemove(other, out _);
            return Results.NoContent();
        });

        app.MapGet("/api/me", (HttpContext ctx) => Json(InfoOf(UserOf(ctx))));

        app.MapGet("/api/games", (HttpContext ctx) =>
        {
            var user = UserOf(ctx);
            return Json(_games.OrderBy(g => g.Key, StringComparer.Ordinal).Select(g =>
            {
                var played = _playtime.GetValueOrDefault((user, g.Key));
                return new GameInfo(g.Key, g.Value.Config.Title, g.Value.Config.Description,
                    new Dictionary<string, BuildSummary?> { [ApiLimits.DefaultChannel] = g.Value.Build },
                    played.Seconds, played.Seconds > 0 ? played.LastPlayed : null);
            }).ToList());
        });

        app.MapGet("/api/games/{id}/manifest", (string id, string? channel) =>
            _games.TryGetValue(id, out var game) && channel == ApiLimits.DefaultChannel
                ? Json(game.Envelope)
                : Error(404, "게임이나 채널을 찾을 수 없습니다."));

        app.MapGet("/api/chunks/{id}", async (string id) =>
        {
            if (!_chunks.TryGetValue(id, out var source))
                return Error(404, "청크를 찾을 수 없습니다.");
            var bytes = new byte[source.Size];
            await using var stream = File.OpenRead(source.Path);
            stream.Position = source.Offset;
            await stream.ReadExactlyAsync(bytes);
            return Results.Bytes(bytes, "application/octet-stream");
        });

        app.MapPost("/api/games/{id}/playtime", async (string id, HttpContext ctx) =>
        {
            var req = await Body<PlaytimeRequest>(ctx);
            if (!_games.ContainsKey(id))
                return Error(404, "게임을 찾을 수 없습니다.");
            if (req.Seconds < 1 || req.Seconds > ApiLimits.MaxPlaytimeSeconds)
                return Error(400, "플레이 시간이 올바르지 않습니다.");
            _playtime.AddOrUpdate((UserOf(ctx), id), (req.Seconds, DateTimeOffset.UtcNow),
                (_, old) => (old.Seconds + req.Seconds, DateTimeOffset.UtcNow));
            return Results.NoContent();
        });

        app.MapGet("/api/events", async (HttpContext ctx) =>
        {
            var events = Channel.CreateUnbounded<BuildEvent>();
            _subscribers[events] = true;
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
            ctx.Response.ContentType = "text/event-stream";
            try
            {
                var text = ": ping\n\n";
                while (true)
                {
                    await ctx.Response.WriteAsync(text, stop.Token);
                    await ctx.Response.Body.FlushAsync(stop.Token);
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                    wait.CancelAfter(TimeSpan.FromSeconds(25));
                    try { text = $"event: build\ndata: {HarborJson.Serialize(await events.Reader.ReadAsync(wait.Token))}\n\n"; }
                    catch (OperationCanceledException) when (!stop.IsCancellationRequested) { text = ": ping\n\n"; }
                }
            }
            catch (OperationCanceledException) { }
            finally { _subscribers.TryRemove(events, out _); }
        });
    }
}
