/*
 * Wraps a GameEntry for WPF binding and derives display strings and enablement flags from the
 * entry's status, installed version, live build and progress. Any entry property change is queued
 * onto the UI dispatcher, where Refresh signals every property at once so all bindings re-read.
 * The online delegate is called on each read of CanPrimary, so connectivity changes appear after
 * the next refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Harbor.Client.Core;

namespace Harbor.Client;

public sealed class GameViewModel : INotifyPropertyChanged
{
    private readonly Dispatcher _dispatcher;
    private readonly Func<bool> _online;

    public GameViewModel(GameEntry entry, Dispatcher dispatcher, Func<bool> online)
    {
        Entry = entry;
        _dispatcher = dispatcher;
        _online = online;
        // BeginInvoke queues the refresh asynchronously, so entry changes raised on worker threads
        // only reach bindings on the dispatcher's thread.
        entry.PropertyChanged += (_, _) => _dispatcher.BeginInvoke(Refresh);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public GameEntry Entry { get; }

    /// <summary>
    /// An empty property name tells WPF that all properties changed.
    /// </summary>
    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    private bool Installed => Entry.InstalledVersion is not null;

    public string Title => Entry.Info.Title;
    /// <summary>
    /// Takes the first character in upper case, or "?" when the title is empty.
    /// </summary>
    public string Initial => Title.Length > 0 ? Title[..1].ToUpperInvariant() : "?";
    public string Description => string.IsNullOrWhiteSpace(Entry.Info.Description) ? "설명이 없습니다." : Entry.Info.Description;
    public string Notes => Entry.LiveBuild is { Notes.Length: > 0 } build ? build.Notes : "릴리스 노트가 없습니다.";

    public string VersionText => $"설치됨 {Entry.InstalledVersion ?? "—"}   ·   최신 {Entry.LiveBuild?.Version ?? "—"}";

    public string SizeText => Entry.LiveBuild is { } build
        ? $"{FormatBytes(build.TotalSize)} · 파일 {build.FileCount}개 · {build.CreatedAt.ToLocalTime():yyyy-MM-dd HH:mm} 배포"
        : "";

    public string PlaytimeText
    {
        get
        {
            var seconds = Entry.Info.PlaytimeSeconds;
            if (seconds <= 0) return "아직 플레이하지 않음";
            // Under an hour shows whole minutes by integer division with a floor of one (30 s
            // gives 1, 150 s gives 2). From an hour up it shows hours to one decimal (5400 s gives
            // 1.5).
            var unit = seconds < 3600 ? $"{Math.Max(1, seconds / 60)}분" : $"{seconds / 3600.0:F1}시간";
            var last = Entry.Info.LastPlayed is { } played ? $" · 마지막 {played.ToLocalTime():yyyy-MM-dd}" : "";
            return $"플레이 시간 {unit}{last}";
        }
    }

    public string StatusText => Entry.Status switch
    {
        GameStatus.NotInstalled => "설치 안 됨",
        GameStatus.UpToDate => "최신 버전",
        GameStatus.UpdateAvailable => "업데이트 있음",
        GameStatus.Queued => "대기 중",
        GameStatus.Transferring => "진행 중",
        GameStatus.Paused => "일시정지됨",
        GameStatus.Running => "실행 중",
        GameStatus.Failed => "오류",
        _ => ""
    };

    public string MessageText => Entry.Message ?? "";
    public bool HasMessage => !string.IsNullOrEmpty(Entry.Message);
    public bool IsError => Entry.Status == GameStatus.Failed;

    public string PrimaryText => Entry.Status switch
    {
        GameStatus.NotInstalled => "설치",
        GameStatus.Paused => Installed ? "업데이트 이어받기" : "설치 이어받기",
        GameStatus.UpdateAvailable => "▶  업데이트 후 플레이",
        GameStatus.Queued => "대기 중…",
        GameStatus.Transferring => "진행 중…",
        GameStatus.Running => "실행 중",
        GameStatus.Failed => Installed ? "▶  플레이" : "다시 시도",
        _ => "▶  플레이"
    };

    /// <summary>
    /// An idle, non-running game can use the primary action offline only if it is already
    /// installed.
    /// </summary>
    public bool CanPrimary => !Entry.IsBusy && Entry.Status != GameStatus.Running && (_online() || Installed);
    public bool CanCancel => Entry.IsBusy;
    public bool CanManage => Installed && !Entry.IsBusy && Entry.Status != GameStatus.Running;

    public bool ShowProgress => Entry.Progress is not null;
    /// <summary>
    /// Percentage of Done over Total, for example Done 512 of Total 2048 gives 25; a null progress
    /// or a zero Total yields 0.
    /// </summary>
    public double ProgressValue => Entry.Progress is { Total: > 0 } p ? 100.0 * p.Done / p.Total : 0;
    /// <summary>
    /// A zero Total means the size is unknown, so the bar shows as indeterminate.
    /// </summary>
    public bool ProgressIndeterminate => Entry.Progress is { Total: 0 };

    public string ProgressText
    {
        get
        {
            if (Entry.Progress is not { } p) return "";
            var phase = p.Phase switch
            {
                InstallPhase.Preparing => "준비 중",
                InstallPhase.Downloading => "다운로드",
                InstallPhase.Assembling => "파일 쓰는 중",
                InstallPhase.Committing => "적용 중",
                InstallPhase.Verifying => "검증 중",
                _ => ""
            };
            // With no known total, or while committing, only the phase name is shown, without byte
            // counts or speed.
            if (p.Total <= 0) return phase;
            if (p.Phase == InstallPhase.Committing) return phase;
            var speed = p.BytesPerSecond > 0 ? $" · {FormatBytes((long)p.BytesPerSecond)}/s" : "";
            return $"{phase}  {FormatBytes(p.Done)} / {FormatBytes(p.Total)}  ({ProgressValue:F0}%){speed}";
        }
    }

    public string ListStatus => Entry.Status switch
    {
        GameStatus.NotInstalled => "",
        GameStatus.Transferring when Entry.Progress is { Total: > 0 } => $"{ProgressValue:F0}%",
        _ => StatusText
    };

    public bool Dimmed => !Installed && Entry.Status == GameStatus.NotInstalled;

    /// <summary>
    /// Binary thresholds are used, so 5,242,880 bytes formats as "5.0 MB" and 1,073,741,824 as
    /// "1.00 GB".
    /// </summary>
    public static string FormatBytes(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:F0} KB",
        < 1024 * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):F2} GB"
    };
}
