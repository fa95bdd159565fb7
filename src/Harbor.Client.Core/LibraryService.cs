using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Harbor.Core;

namespace Harbor.Client.Core;

/// <summary>
/// 클라이언트의 모든 작업(접속 파일, 로그인, 라이브러리 목록, 서버 이벤트, 설치와 실행)을 묶는다.
/// 이벤트는 어느 스레드에서든 올라올 수 있다.
/// </summary>
public sealed class LibraryService : IDisposable
{
    /// <summary>
    /// Keyed by game id. Every read and write locks this dictionary, because service events arrive
    /// on any thread.
    /// </summary>
    private readonly Dictionary<string, GameEntry> _entries = new();
    /// <summary>
    /// One slot, so only one install or verify transfers at a time while the rest wait as Queued.
    /// </summary>
    private readonly SemaphoreSlim _installGate = new(1, 1);
    /// <summary>
    /// Holds one cancellation source per game id. A failed TryAdd here is what stops a second job
    /// for the same game.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _work = new();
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

    /// <summary>
    /// True whenever a token is saved, even if the server would reject it.
    /// </summary>
    private bool LoggedIn => Settings.TokenProtected is { Length: > 0 };

    private HarborApi CreateApi() => new(Settings.ServerUrl, Settings.CertificatePin, null, Settings.MaxDownloads);

    // ---- 접속 파일 ----

    public void TryApplyEmbeddedConnect()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "connect.json");
        // An existing configuration always wins over the bundled file. Failures are only logged so
        // startup carries on.
        if (Settings.IsConfigured || !File.Exists(path)) return;
        try { ImportConnectFile(path); }
        catch (Exception ex) { ClientLog.Write("동봉된 접속 파일을 적용하지 못했습니다: " + ex.Message); }
    }

    public void ImportConnectFile(string path)
    {
        Settings.ApplyConnectFile(HarborJson.Deserialize<ConnectFile>(File.ReadAllText(path)));
        Settings.Save();
        // The old client was built from the previous settings, so it is disposed and rebuilt from
        // the ones just applied.
        _api?.Dispose();
        _api = CreateApi();
    }

    // ---- 세션 ----

    public async Task LoginAsync(string user, string password)
    {
        var login = await Api.LoginAsync(user, password);
        // The token is saved before resuming because ResumeSessionAsync reads it back from
        // Settings.
        Settings.TokenProtected = Protect(login.Token);
        Settings.Username = user;
        Settings.Save();
        await ResumeSessionAsync();
    }

    /// <summary>저장된 토큰으로 세션을 잇는다. 서버에 닿지 않거나 서버가 오류로 답하면 설치된 게임만으로 오프라인 시작한다.</summary>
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
        catch (Exception ex) when (IsOffline(ex) || ex is ApiException { Status: not HttpStatusCode.Unauthorized })
        {
            // Network failures and non-401 API errors end up here. A 401 goes to the next clause
            // and ends the session.
            ClientLog.Write("서버에 연결할 수 없어 오프라인으로 시작합니다: " + ex.Message);
            SetOnline(false);
            LoadInstalledGames();
        }
        catch (ApiException ex) when (EndSessionOn401(ex))
        {
            return false;
        }
        // The event loop also starts when offline, because its retries are what bring the client
        // back online.
        StartEvents();
        return true;
    }

    private async Task SendPendingPlaytimeAsync()
    {
        // This is a snapshot, since entries are removed inside the loop. A report the server
        // rejects is dropped rather than retried. A 401 or network error propagates and keeps the
        // remaining entries.
        foreach (var (game, seconds) in Settings.PendingPlaytime.ToList())
        {
            try { await Api.ReportPlaytimeAsync(game, seconds); }
            catch (ApiException ex) when (ex.Status != HttpStatusCode.Unauthorized)
            {
                ClientLog.Write($"서버가 밀린 플레이 시간을 거부했습니다 ({game}, {seconds}초): {ex.Message}");
            }
            // Playtime and logout also save under this lock.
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
        // Stopped first so the loop cannot refresh or raise SessionEnded while the session is torn
        // down.
        StopEvents();
        // A failed server logout is ignored; the local token is cleared either way.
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
            // Existing GameEntry objects are reused, so view models keyed by entry keep their
            // state. Games the server no longer lists are dropped.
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
        if (Settings.AutoUpdate)
            foreach (var entry in Games.Where(e => e.Status == GameStatus.UpdateAvailable))
                _ = InstallOrUpdateAsync(entry.Id);
    }

    private void LoadInstalledGames()
    {
        // When offline, only folders with saved install state are listed. The folder name is the
        // id, and the title falls back to the id.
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
        foreach (var entry in Games) entry.Refresh(InstallDir(entry.Id));
        GamesChanged?.Invoke();
    }

    private void SetOnline(bool online)
    {
        // Fires only on a change, so repeated failures raise the offline notice once.
        if (Online == online) return;
        Online = online;
        OnlineChanged?.Invoke();
        if (!online) Notice?.Invoke("서버에 연결할 수 없습니다. 오프라인 모드로 전환합니다.");
    }

    // ---- 게임 작업 ----

    public async Task<bool> InstallOrUpdateAsync(string id) =>
        Find(id) is { } entry && await RunAsync(entry, async (progress, ct) =>
        {
            var envelope = await Api.ManifestAsync(id, ApiLimits.DefaultChannel, ct);
            var result = await NewInstaller().UpdateAsync(InstallDir(id), id, envelope, Settings.TrustedKeys, progress, ct: ct);
            Announce(entry, $"{entry.Info.Title} {result.Version} 설치를 마쳤습니다.");
        });

    public void Cancel(string id)
    {
        if (_work.TryGetValue(id, out var cts)) cts.Cancel();
    }

    /// <summary>모든 파일을 다시 해시하고, 어긋난 파일은 설치된 매니페스트대로 다시 받아 고친다.</summary>
    public async Task VerifyAsync(string id)
    {
        if (Find(id) is not { } entry) return;
        await RunAsync(entry, async (progress, ct) =>
        {
            var dir = InstallDir(id);
            var bad = await Installer.VerifyAsync(dir, progress, ct);
            if (bad.Count == 0)
            {
                Announce(entry, $"{entry.Info.Title}: 모든 파일이 정상입니다.");
                return;
            }
            // Repairs against the installed envelope, not the latest build, and fetches only the
            // bad files.
            await NewInstaller().UpdateAsync(dir, id, Installer.LoadState(dir)!.Envelope, Settings.TrustedKeys, progress, bad.ToHashSet(), ct);
            Announce(entry, $"{entry.Info.Title}: 손상된 파일 {bad.Count}개를 복구했습니다.");
        });
    }

    public async Task PlayAsync(string id)
    {
        if (Find(id) is not { } entry) return;
        // A paused job is always resumed first. An update is applied only when online; offline,
        // the installed version runs. If that step does not succeed, nothing is launched.
        if ((entry.Status == GameStatus.Paused || entry.Status == GameStatus.UpdateAvailable && Online) &&
            !await InstallOrUpdateAsync(id))
            return;

        var dir = InstallDir(id);
        Process process;
        try { process = GameLauncher.Launch(dir); }
        catch (Exception ex)
        {
            Fail(entry, ex);
            return;
        }
        entry.Message = null;
        entry.Refresh(dir, GameStatus.Running);
        // Wall-clock time until the launched process exits. For example, 7200 s is reported as is
        // unless it exceeds MaxPlaytimeSeconds. Under one second truncates to 0 and nothing is
        // sent.
        var started = DateTime.UtcNow;
        using (process) await process.WaitForExitAsync();
        entry.Refresh(dir, null);

        var seconds = Math.Min((long)(DateTime.UtcNow - started).TotalSeconds, ApiLimits.MaxPlaytimeSeconds);
        if (seconds > 0) await ReportPlaytimeAsync(id, seconds);
        await RefreshAsync();
    }

    private async Task ReportPlaytimeAsync(string id, long seconds)
    {
        try { await Api.ReportPlaytimeAsync(id, seconds); }
        catch (Exception ex)
        {
            ClientLog.Write($"플레이 시간을 보내지 못해 다음 시작 때 보냅니다 ({id}, {seconds}초): {ex.Message}");
            if (ex is ApiException api) EndSessionOn401(api);
            lock (Settings)
            {
                // Adds to earlier unsent time: 120 s pending plus 300 s new gives 420 s.
                Settings.PendingPlaytime[id] = Settings.PendingPlaytime.GetValueOrDefault(id) + seconds;
                Settings.Save();
            }
        }
    }

    /// <summary>Harbor 설치 폴더가 아니면 Installer가 거부하고, 그 오류는 호출자에게 간다.</summary>
    public void Uninstall(string id)
    {
        var dir = InstallDir(id);
        Installer.Uninstall(dir);
        if (Find(id) is not { } entry) return;
        entry.Message = null;
        entry.Refresh(dir, null);
        // Online, the game stays listed as not installed. Offline, the list comes only from disk,
        // so the entry goes.
        if (Online) return;
        lock (_entries) _entries.Remove(id);
        GamesChanged?.Invoke();
    }

    /// <summary>
    /// 설치와 검증은 한 번에 하나씩 돌고, 나머지는 Queued로 기다린다. 취소되면 디스크의 상태(받다 만 것이 있으면 Paused)로 돌아간다.
    /// </summary>
    private async Task<bool> RunAsync(GameEntry entry, Func<IProgress<InstallProgress>, CancellationToken, Task> work)
    {
        var cts = new CancellationTokenSource();
        // A second job for the same id returns false at once and leaves the entry untouched.
        if (!_work.TryAdd(entry.Id, cts)) return false;
        var failed = false;
        entry.Message = null;
        entry.Refresh(InstallDir(entry.Id), GameStatus.Queued);
        try
        {
            // Waiting on the job's token lets a queued job be cancelled before it starts.
            await _installGate.WaitAsync(cts.Token);
            try
            {
                entry.Refresh(InstallDir(entry.Id), GameStatus.Transferring);
                await work(new EntryProgress(entry), cts.Token);
                return true;
            }
            finally { _installGate.Release(); }
        }
        catch (Exception ex)
        {
            // Cancellation is not a failure: no message is set, and the finally block restores
            // status from disk.
            if (cts.IsCancellationRequested) return false;
            Fail(entry, ex);
            failed = true;
            return false;
        }
        finally
        {
            _work.TryRemove(entry.Id, out _);
            entry.Progress = null;
            // A failed job keeps Failed; otherwise the disk decides the status.
            if (!failed) entry.Refresh(InstallDir(entry.Id), null);
        }
    }

    private Installer NewInstaller() => new(Api.ChunkAsync, Settings.MaxDownloads);

    private GameEntry? Find(string id)
    {
        lock (_entries) return _entries.GetValueOrDefault(id);
    }

    private void Announce(GameEntry entry, string message)
    {
        entry.Message = message;
        Notice?.Invoke(message);
    }

    private void Fail(GameEntry entry, Exception ex)
    {
        ClientLog.Write($"{entry.Id} 작업 실패: {ex}");
        if (ex is ApiException api) EndSessionOn401(api);
        entry.Message = ex.Message;
        entry.Refresh(InstallDir(entry.Id), GameStatus.Failed);
    }

    /// <summary>진행 상황을 그 자리에서 항목에 옮긴다. Progress&lt;T&gt;와 달리 나중으로 미루지 않아, 작업이 끝난 뒤에 덮어쓰지 않는다.</summary>
    private sealed class EntryProgress(GameEntry entry) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress value) => entry.Progress = value;
    }

    // ---- 서버 이벤트 ----

    private void StartEvents()
    {
        // Keeps a single events loop running.
        StopEvents();
        var events = new CancellationTokenSource();
        _events = events;
        // The token is captured locally so a later StartEvents cannot change what this loop
        // watches.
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
                    // Each event triggers a full list refresh.
                    await RefreshAsync();
                    if (!Settings.AutoUpdate && Find(e.GameId) is { InstalledVersion: not null } entry)
                        Notice?.Invoke($"{entry.Info.Title}의 새 버전 {e.Build.Version}이(가) 나왔습니다.");
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (ApiException ex) when (EndSessionOn401(ex)) { return; }
            catch (Exception ex) { ClientLog.Write("이벤트 연결이 끊겼습니다: " + ex.Message); }

            // Reached on any drop other than cancellation or session end. It marks offline, waits
            // 3 s, refreshes, then reconnects. RefreshAsync handles offline itself, so only other
            // API errors are logged here.
            SetOnline(false);
            try { await Task.Delay(TimeSpan.FromSeconds(3), ct); }
            catch (OperationCanceledException) { return; }
            try { await RefreshAsync(); }
            catch (ApiException ex) { ClientLog.Write("라이브러리 목록을 새로 받지 못했습니다: " + ex.Message); }
        }
    }

    // ---- 도우미 ----

    private static bool IsOffline(Exception ex) => ex is HttpRequestException or TaskCanceledException;

    /// <summary>로그인 중 401이면 세션이 끝난 것이다: SessionEnded를 알린다.</summary>
    private bool EndSessionOn401(ApiException ex)
    {
        // Without a saved token, a 401 is left to the caller.
        if (ex.Status != HttpStatusCode.Unauthorized || !LoggedIn) return false;
        SessionEnded?.Invoke();
        return true;
    }

    // Windows에서는 DPAPI(현재 사용자)로 토큰을 보호한다. 다른 시스템에는 DPAPI가 없다.
    private static string Protect(string token) => Convert.ToBase64String(OperatingSystem.IsWindows()
        ? ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser)
        : Encoding.UTF8.GetBytes(token));

    /// <summary>
    /// Must mirror Protect. On Windows, a token saved under one user cannot be read under another.
    /// </summary>
    private static string Unprotect(string saved) => Encoding.UTF8.GetString(OperatingSystem.IsWindows()
        ? ProtectedData.Unprotect(Convert.FromBase64String(saved), null, DataProtectionScope.CurrentUser)
        : Convert.FromBase64String(saved));

    public void Dispose()
    {
        StopEvents();
        // Requests cancellation only; it does not wait for jobs to finish.
        foreach (var work in _work.Values) work.Cancel();
        _api?.Dispose();
    }
}
