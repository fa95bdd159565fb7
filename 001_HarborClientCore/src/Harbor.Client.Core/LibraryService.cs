using System.Net;
using System.Security.Cryptography;
using System.Text;
using Harbor.Core;

namespace Harbor.Client.Core;

/// <summary>
/// 클라이언트의 모든 작업(접속 파일, 로그인, 라이브러리 목록, 서버 이벤트)을 묶는다.
/// 이벤트는 어느 스레드에서든 올라올 수 있다.
/// </summary>
public sealed class LibraryService : IDisposable
{
    private readonly Dictionary<string, GameEntry> _entries = new();
    private HarborApi? _api;
    private CancellationTokenSource? _events;

    public LibraryService(ClientSettings settings)
    {
        Settings = settings;
        if (settings.IsConfigured) _api = CreateApi();
    }

    public event Action? GamesChanged;
    public event Action<string>? Notice;
    public event Action? OnlineChanged;
    public event Action? SessionEnded;

    public ClientSettings Settings { get; }
    public UserInfo? User { get; private set; }
    public bool Online { get; private set; }

    public IReadOnlyList<GameEntry> Games
    {
        get { lock (_entries) return _entries.Values.OrderBy(e => e.Info.Title, StringComparer.CurrentCulture).ToList(); }
    }

    public string InstallDir(string id) => ManifestValidation.ResolveUnder(Settings.LibraryPath, id);

    private HarborApi Api => _api ?? throw new InvalidOperationException("접속 파일을 먼저 불러오세요.");

    private bool LoggedIn => Settings.TokenProtected is { Length: > 0 };

    private HarborApi CreateApi() => new(Settings.ServerUrl, Settings.CertificatePin, null, Settings.MaxDownloads);

    // ---- 접속 파일 ----

    public void TryApplyEmbeddedConnect()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "connect.json");
        if (Settings.IsConfigured || !File.Exists(path)) return;
        try { ImportConnectFile(path); }
        catch (Exception ex) { ClientLog.Write("동봉된 접속 파일을 적용하지 못했습니다: " + ex.Message); }
    }

    public void ImportConnectFile(string path)
    {
        Settings.ApplyConnectFile(HarborJson.Deserialize<ConnectFile>(File.ReadAllText(path)));
        Settings.Save();
        _api?.Dispose();
        _api = CreateApi();
    }

    // ---- 세션 ----

    public async Task LoginAsync(string user, string password)
    {
        var login = await Api.LoginAsync(user, password);
        Settings.TokenProtected = Protect(login.Token);
        Settings.Username = user;
        Settings.Save();
        await ResumeSessionAsync();
    }

    /// <summary>저장된 토큰으로 세션을 잇는다. 서버에 닿지 않으면 설치된 게임만으로 오프라인 시작한다.</summary>
    public async Task<bool> ResumeSessionAsync()
    {
        if (!LoggedIn) return false;
        Api.SetToken(Unprotect(Settings.TokenProtected));
        try
        {
            User = await Api.MeAsync();
            await SendPendingPlaytimeAsync();
            await RefreshAsync();
        }
        catch (Exception ex) when (IsOffline(ex))
        {
            ClientLog.Write("서버에 연결할 수 없어 오프라인으로 시작합니다: " + ex.Message);
            SetOnline(false);
            LoadInstalledGames();
        }
        catch (ApiException ex) when (ex.Status == HttpStatusCode.Unauthorized)
        {
            SessionEnded?.Invoke();
            return false;
        }
        StartEvents();
        return true;
    }

    private async Task SendPendingPlaytimeAsync()
    {
        foreach (var (game, seconds) in Settings.PendingPlaytime.ToList())
        {
            try { await Api.ReportPlaytimeAsync(game, seconds); }
            catch (ApiException ex) when (ex.Status != HttpStatusCode.Unauthorized)
            {
                ClientLog.Write($"서버가 밀린 플레이 시간을 거부했습니다 ({game}, {seconds}초): {ex.Message}");
            }
            lock (Settings)
            {
                Settings.PendingPlaytime.Remove(game);
                Settings.Save();
            }
        }
    }

    public async Task ChangePasswordAsync(string current, string next)
    {
        if (!Online || User is null)
            throw new InvalidOperationException("서버에 로그인되어 있을 때만 비밀번호를 바꿀 수 있습니다.");
        try { await Api.ChangePasswordAsync(current, next); }
        catch (ApiException ex) { EndSessionOn401(ex); throw; }
    }

    public async Task LogoutAsync()
    {
        StopEvents();
        try { await Api.LogoutAsync(); }
        catch (Exception ex) { ClientLog.Write("로그아웃 요청 실패(무시): " + ex.Message); }
        _api?.SetToken(null);
        User = null;
        lock (_entries) _entries.Clear();
        lock (Settings)
        {
            Settings.TokenProtected = null;
            Settings.Save();
        }
        GamesChanged?.Invoke();
    }

    // ---- 라이브러리 ----

    public async Task RefreshAsync()
    {
        List<GameInfo> games;
        try { games = await Api.GamesAsync(); }
        catch (Exception ex) when (IsOffline(ex))
        {
            SetOnline(false);
            return;
        }
        catch (ApiException ex) when (EndSessionOn401(ex))
        {
            return;
        }
        lock (_entries)
        {
            var previous = new Dictionary<string, GameEntry>(_entries);
            _entries.Clear();
            foreach (var info in games)
            {
                if (previous.TryGetValue(info.Id, out var entry)) entry.Info = info;
                else entry = new GameEntry(info.Id, info);
                _entries[info.Id] = entry;
            }
        }
        RefreshStatuses();
        SetOnline(true);
    }

    private void LoadInstalledGames()
    {
        var dirs = Directory.Exists(Settings.LibraryPath) ? Directory.GetDirectories(Settings.LibraryPath) : [];
        lock (_entries)
        {
            _entries.Clear();
            foreach (var dir in dirs)
                if (Installer.LoadState(dir) is { } state)
                    _entries[Path.GetFileName(dir)] = new GameEntry(Path.GetFileName(dir),
                        new GameInfo(state.GameId, state.GameId, "", new Dictionary<string, BuildSummary?>(), 0, null));
        }
        RefreshStatuses();
    }

    private void RefreshStatuses()
    {
        foreach (var entry in Games) entry.Refresh(InstallDir(entry.Id), entry.Activity);
        GamesChanged?.Invoke();
    }

    private void SetOnline(bool online)
    {
        if (Online == online) return;
        Online = online;
        OnlineChanged?.Invoke();
        if (!online) Notice?.Invoke("서버에 연결할 수 없습니다. 오프라인 모드로 전환합니다.");
    }

    // ---- 서버 이벤트 ----

    private void StartEvents()
    {
        StopEvents();
        var events = new CancellationTokenSource();
        _events = events;
        _ = Task.Run(() => EventsLoopAsync(events.Token));
    }

    private void StopEvents()
    {
        _events?.Cancel();
        _events = null;
    }

    private async Task EventsLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await foreach (var e in Api.EventsAsync(ct))
                {
                    await RefreshAsync();
                    if (Installer.LoadState(InstallDir(e.GameId)) is not null && !Settings.AutoUpdate)
                        Notice?.Invoke($"{e.GameId}의 새 버전 {e.Build.Version}이(가) 나왔습니다.");
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (ApiException ex) when (EndSessionOn401(ex)) { return; }
            catch (Exception ex) { ClientLog.Write("이벤트 연결이 끊겼습니다: " + ex.Message); }

            SetOnline(false);
            try { await Task.Delay(TimeSpan.FromSeconds(3), ct); }
            catch (OperationCanceledException) { return; }
            await RefreshAsync();
        }
    }

    // ---- 도우미 ----

    private static bool IsOffline(Exception ex) => ex is HttpRequestException or TaskCanceledException;

    /// <summary>로그인 중 401이면 세션이 끝난 것이다: SessionEnded를 알린다.</summary>
    private bool EndSessionOn401(ApiException ex)
    {
        if (ex.Status != HttpStatusCode.Unauthorized || !LoggedIn) return false;
        SessionEnded?.Invoke();
        return true;
    }

    // Windows에서는 DPAPI(현재 사용자)로 토큰을 보호한다. 다른 시스템에는 DPAPI가 없다.
    private static string Protect(string token) => Convert.ToBase64String(OperatingSystem.IsWindows()
        ? ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser)
        : Encoding.UTF8.GetBytes(token));

    private static string Unprotect(string saved) => Encoding.UTF8.GetString(OperatingSystem.IsWindows()
        ? ProtectedData.Unprotect(Convert.FromBase64String(saved), null, DataProtectionScope.CurrentUser)
        : Convert.FromBase64String(saved));

    public void Dispose()
    {
        StopEvents();
        _api?.Dispose();
    }
}
