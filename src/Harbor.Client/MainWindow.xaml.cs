/*
 * Runs the client's main window: it builds a LibraryService from the loaded settings, switches
 * between the setup, login and library views, and turns button clicks into library calls. Library
 * events may arrive off the UI thread, so each handler goes through the Dispatcher before it
 * touches controls. The game list is an observable collection of view-models that is rebuilt from
 * the service's games on every change. Existing view-models are reused by entry. On load the
 * window tries the embedded connection, then any connect file passed in, then a saved session, and
 * falls back to setup or login.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Harbor.Client.Core;
using Harbor.Core;
using Microsoft.Win32;

namespace Harbor.Client;

public partial class MainWindow : Window
{
    readonly LibraryService _library;
    /// <summary>
    /// Set as the list's ItemsSource once in the constructor; SyncGames refills it in place so the
    /// binding stays attached.
    /// </summary>
    readonly ObservableCollection<GameViewModel> _games = new();
    /// <summary>
    /// Hides the toast five seconds after the latest ShowToast; the Tick handler stops the timer,
    /// so it fires once per toast.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(5) };

    public MainWindow(string? connectFile)
    {
        InitializeComponent();
        _library = new LibraryService(ClientSettings.Load());
        GameList.ItemsSource = _games;

        _toastTimer.Tick += (_, _) => { Toast.Visibility = Visibility.Collapsed; _toastTimer.Stop(); };
        _library.GamesChanged += () => Dispatcher.BeginInvoke(SyncGames);
        _library.Notice += msg => Dispatcher.BeginInvoke(() => ShowToast(msg));
        _library.OnlineChanged += () => Dispatcher.BeginInvoke(UpdateHeader);
        // On expiry the local session is logged out first, then the login view opens with the
        // expiry message.
        _library.SessionEnded += () => Dispatcher.BeginInvoke(async () =>
        {
            await _library.LogoutAsync();
            ShowLogin("세션이 만료되었습니다. 다시 로그인하세요.");
        });

        // Startup order: a failed import of a passed file stops on the setup view with its error
        // shown. Unconfigured settings also go to setup. Otherwise a resumed session skips the
        // login form.
        Loaded += async (_, _) =>
        {
            _library.TryApplyEmbeddedConnect();

            if (connectFile != null && !TryImport(connectFile)) { ShowSetup(); return; }
            if (!_library.Settings.IsConfigured) { ShowSetup(); return; }

            if (await _library.ResumeSessionAsync()) ShowLibrary();
            else ShowLogin();
        };
        Closed += (_, _) => _library.Dispose();
    }

    // ---- View switching ----

    void ShowOnly(UIElement view)
    {
        // Exactly one of the three views is visible, and any view switch also hides the settings
        // overlay.
        foreach (UIElement v in new UIElement[] { SetupView, LoginView, LibraryView })
            v.Visibility = ReferenceEquals(v, view) ? Visibility.Visible : Visibility.Collapsed;
        SettingsOverlay.Visibility = Visibility.Collapsed;
    }

    void ShowSetup() => ShowOnly(SetupView);

    void ShowLogin(string? message = null)
    {
        ShowOnly(LoginView);
        LoginServer.Text = _library.Settings.ServerUrl;
        LoginUser.Text = _library.Settings.Username ?? "";
        LoginPassword.Clear();
        // Focus then goes to the username box if it is empty, otherwise to the password box.
        LoginError.Text = message ?? "";
        (string.IsNullOrEmpty(LoginUser.Text) ? (UIElement)LoginUser : LoginPassword).Focus();
    }

    void ShowLibrary()
    {
        ShowOnly(LibraryView);
        UpdateHeader();
        SyncGames();
    }

    void UpdateHeader()
    {
        // When offline a marker is appended; a null user concatenates as empty, so only the marker
        // shows.
        UserText.Text = _library.User?.Username + (_library.Online ? "" : "  · 오프라인");
        OnlineDot.Fill = (System.Windows.Media.Brush)FindResource(_library.Online ? "Play" : "Warn");
        // View-models read online state through the delegate given in SyncGames, so refreshing
        // lets them re-evaluate after a change.
        foreach (var g in _games) g.Refresh();
    }

    void ShowToast(string message)
    {
        ToastText.Text = message;
        Toast.Visibility = Visibility.Visible;
        // Stopping before starting restarts the countdown, so a new toast gets the full five
        // seconds even while one is visible.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    void SyncGames()
    {
        // Selection is captured by Id because Clear below drops it.
        var selectedId = (GameList.SelectedItem as GameViewModel)?.Entry.Id;

        // Reuse existing view-models so progress bars keep their state.
        var existing = _games.ToDictionary(g => g.Entry);
        // Lookup is keyed by entry object: an entry the service returns again keeps its old
        // view-model, a new entry gets a fresh one, and view-models of vanished entries are
        // dropped.
        var next = _library.Games.Select(e =>
            existing.TryGetValue(e, out var vm) ? vm : new GameViewModel(e, Dispatcher, () => _library.Online)).ToList();

        _games.Clear();
        foreach (var g in next) { _games.Add(g); g.Refresh(); }

        EmptyText.Visibility = _games.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Restores the previous selection by Id, else selects the first game; with an empty list
        // this is null, and the selection handler hides the details.
        GameList.SelectedItem = _games.FirstOrDefault(g => g.Entry.Id == selectedId) ?? _games.FirstOrDefault();
    }

    GameViewModel? Selected => GameList.SelectedItem as GameViewModel;

    void GameList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Details.DataContext = Selected;
        Details.Visibility = Selected == null ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---- Setup ----

    void ImportConnect_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "접속 파일 선택",
            Filter = "Harbor 접속 파일 (*.json)|*.json|모든 파일|*.*",
        };
        // A successful import goes straight to login; cancelling or failing leaves the setup view
        // showing the error.
        if (dlg.ShowDialog(this) == true && TryImport(dlg.FileName)) ShowLogin();
    }

    bool TryImport(string path)
    {
        try
        {
            _library.ImportConnectFile(path);
            return true;
        }
        catch (Exception ex)
        {
            SetupError.Text = "접속 파일을 불러오지 못했습니다: " + ex.Message;
            // The message is written to both views so it is visible whichever one is shown.
            LoginError.Text = SetupError.Text;
            return false;
        }
    }

    // ---- Login ----

    async void Login_Click(object sender, RoutedEventArgs e)
    {
        // The username is trimmed for both the check and the call; the password is sent exactly as
        // typed.
        if (LoginUser.Text.Trim().Length == 0 || LoginPassword.Password.Length == 0)
        {
            LoginError.Text = "아이디와 비밀번호를 입력하세요.";
            return;
        }

        // The button stays disabled while the request runs, and finally re-enables it on every
        // outcome, including exceptions not caught here.
        LoginButton.IsEnabled = false;
        LoginError.Text = "";
        try
        {
            await _library.LoginAsync(LoginUser.Text.Trim(), LoginPassword.Password);
            ShowLibrary();
        }
        catch (ApiException ex) { LoginError.Text = ex.Message; }
        catch (HttpRequestException ex) { LoginError.Text = "서버에 연결할 수 없습니다. (" + ex.Message + ")"; }
        catch (TaskCanceledException) { LoginError.Text = "서버 응답이 없습니다."; }
        finally { LoginButton.IsEnabled = true; }
    }

    // ---- Library ----

    async void Refresh_Click(object sender, RoutedEventArgs e) => await _library.RefreshAsync();

    async void Primary_Click(object sender, RoutedEventArgs e)
    {
        var g = Selected;
        if (g == null) return;

        // Install or update runs only when there is no installed version and the status is one of
        // these three; every other case launches the game.
        if (g.Entry.InstalledVersion == null && g.Entry.Status is GameStatus.NotInstalled or GameStatus.UpdateAvailable or GameStatus.Failed)
            await _library.InstallOrUpdateAsync(g.Entry.Id);
        else
            await _library.PlayAsync(g.Entry.Id);
    }

    void Cancel_Click(object sender, RoutedEventArgs e) { if (Selected != null) _library.Cancel(Selected.Entry.Id); }

    async void Verify_Click(object sender, RoutedEventArgs e) { if (Selected != null) await _library.VerifyAsync(Selected.Entry.Id); }

    void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var g = Selected;
        if (g == null) return;
        var path = _library.InstallDir(g.Entry.Id);
        // The path is quoted so spaces stay in one argument; nothing happens if the folder is
        // missing.
        if (Directory.Exists(path)) Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = false });
    }

    void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        var g = Selected;
        if (g == null) return;
        // Only an explicit Yes proceeds; uninstall errors are shown in a dialog instead of
        // propagating.
        if (MessageBox.Show(this, $"{g.Title}을(를) 제거할까요?\n설치 폴더가 삭제됩니다.", "게임 제거", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try { _library.Uninstall(g.Entry.Id); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "제거 실패", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    // ---- Settings ----

    void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        var s = _library.Settings;
        LibraryPathBox.Text = s.LibraryPath;
        AutoUpdateBox.IsChecked = s.AutoUpdate;
        ParallelSlider.Value = s.MaxDownloads;
        ParallelText.Text = s.MaxDownloads.ToString();
        CurrentPassword.Clear();
        NewPassword.Clear();
        SettingsMessage.Text = "";
        ServerInfo.Text = s.ServerUrl + "  ·  " + _library.User?.Username;
        SettingsOverlay.Visibility = Visibility.Visible;
    }

    void CloseSettings_Click(object sender, RoutedEventArgs e) => SettingsOverlay.Visibility = Visibility.Collapsed;

    void ParallelSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while the XAML is still loading, before ParallelText exists, hence
        // the null check. The value is truncated, so 2.7 shows as 2.
        if (ParallelText != null) ParallelText.Text = ((int)e.NewValue).ToString();
    }

    void BrowseLibrary_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "게임 설치 폴더 선택", InitialDirectory = LibraryPathBox.Text };
        if (dlg.ShowDialog(this) == true) LibraryPathBox.Text = dlg.FolderName;
    }

    async void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        var s = _library.Settings;
        lock (s)
        {
            s.LibraryPath = LibraryPathBox.Text;
            s.AutoUpdate = AutoUpdateBox.IsChecked == true;
            // Truncated the same way as the displayed number, so the saved value matches what the
            // user saw.
            s.MaxDownloads = (int)ParallelSlider.Value;
            s.Save();
        }
        // Set before the refresh is awaited, so the confirmation appears without waiting for the
        // refresh.
        SettingsMessage.Text = "저장했습니다.";
        await _library.RefreshAsync();
    }

    async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        // Checked locally against the shared minimum before any request is sent.
        if (NewPassword.Password.Length < ApiLimits.MinPasswordLength) { SettingsMessage.Text = "새 비밀번호는 8자 이상이어야 합니다."; return; }
        try
        {
            await _library.ChangePasswordAsync(CurrentPassword.Password, NewPassword.Password);
            SettingsMessage.Text = "비밀번호를 변경했습니다. 다른 기기의 로그인은 해제됩니다.";
            CurrentPassword.Clear();
            NewPassword.Clear();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            SettingsMessage.Text = ex.Message;
        }
    }

    async void Logout_Click(object sender, RoutedEventArgs e)
    {
        await _library.LogoutAsync();
        // Emptying the list means the next SyncGames starts with no view-models to reuse.
        _games.Clear();
        ShowLogin();
    }
}
