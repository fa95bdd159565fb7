/*
 * Resolves where the client keeps its files and saves ClientSettings there as JSON. Home is taken
 * from HARBOR_CLIENT_HOME when it is non-empty, otherwise LocalApplicationData/Harbor. Load
 * returns defaults when the file is missing or unreadable, logging the reason. Save writes a temp
 * file and then moves it over client.json. ApplyConnectFile checks a connect file, replaces the
 * server, pin and keys, and drops the saved token.
 */
using Harbor.Core;

namespace Harbor.Client.Core;

public static class ClientPaths
{
    /// <summary>
    /// An empty variable fails the Length &gt; 0 pattern and is treated as unset.
    /// </summary>
    public static string Home => Environment.GetEnvironmentVariable("HARBOR_CLIENT_HOME") is { Length: > 0 } home
        ? home
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Harbor");

    public static string SettingsFile => Path.Combine(Home, "client.json");
    public static string LogDir => Path.Combine(Home, "logs");

    public static string DefaultLibrary => Path.Combine(Home, "Library");
}

public sealed class ClientSettings
{
    public string ServerUrl { get; set; }
    public string CertificatePin { get; set; }
    public List<TrustedKey> TrustedKeys { get; set; } = new();
    public string LibraryPath { get; set; } = ClientPaths.DefaultLibrary;
    public string Username { get; set; }
    public string TokenProtected { get; set; }
    public bool AutoUpdate { get; set; } = true;
    public int MaxDownloads { get; set; } = 6;

    // 오프라인 플레이 시간 정산: 전송 실패했던 몫을 다음 시작 때 보낸다.
    public Dictionary<string, long> PendingPlaytime { get; set; } = new();

    /// <summary>
    /// Needs both a server and at least one signing key; the certificate pin and token are not
    /// checked.
    /// </summary>
    public bool IsConfigured => ServerUrl != null && TrustedKeys.Count > 0;

    /// <summary>
    /// Static, so saves from any instance are serialized, since they all target the same file.
    /// </summary>
    private static readonly Lock SaveLock = new();

    public static ClientSettings Load()
    {
        try
        {
            if (File.Exists(ClientPaths.SettingsFile))
                return HarborJson.Deserialize<ClientSettings>(File.ReadAllText(ClientPaths.SettingsFile));
        }
        catch (Exception ex)
        {
            ClientLog.Write("설정 파일을 읽지 못해 기본값 사용: " + ex.Message);
        }
        return new ClientSettings();
    }

    public void Save()
    {
        lock (SaveLock)
        {
            Directory.CreateDirectory(ClientPaths.Home);
            var tmp = ClientPaths.SettingsFile + ".tmp";
            File.WriteAllText(tmp, HarborJson.Serialize(this, true));
            // The replace is a single move, so a crash during the write leaves the previous
            // client.json in place, with only the .tmp file partly written.
            File.Move(tmp, ClientPaths.SettingsFile, overwrite: true);
        }
    }

    public void ApplyConnectFile(ConnectFile cf)
    {
        // Relative URLs and any scheme other than https are rejected before anything is changed.
        if (!Uri.TryCreate(cf.ServerUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("접속 파일의 서버 주소는 https:// 여야 합니다.");
        if (cf.TrustedKeys == null || cf.TrustedKeys.Count == 0)
            throw new InvalidDataException("접속 파일에 서명 키가 없습니다.");
        ServerUrl = cf.ServerUrl.TrimEnd('/');
        CertificatePin = cf.CertificatePin;
        TrustedKeys = cf.TrustedKeys.ToList();
        TokenProtected = null; // 서버가 바뀌면 이전 세션은 무효다
    }
}
