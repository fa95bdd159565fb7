/*
 * Client for the Harbor server HTTP API, built on two HttpClients. One carries ordinary requests;
 * the other has one connection and no timeout and serves the event stream. Each call sends a
 * request, then passes the response through Check, which turns a failure status into ApiException.
 * Calls that return data also go through Read, which disposes the response after decoding JSON
 * with HarborJson.Options. EventsAsync reads the server-sent event stream and yields only build
 * events. SetToken and Dispose act on both clients.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Harbor.Core;

namespace Harbor.Client.Core;

/// <summary>서버 HTTP 상태 코드가 Unauthorized(401) 등을 알리기 위한 예외.</summary>
public sealed class ApiException(HttpStatusCode status, string message) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
}

public sealed class HarborApi : IDisposable
{
    private readonly HttpClient _http;
    private readonly HttpClient _events;

    public HarborApi(string serverUrl, string certificatePin, string? token = null, int maxConnections = 8)
    {
        _http = HarborHttp.CreateClient(serverUrl, certificatePin, token, maxConnections);
        // SSE 연결은 별도 풀을 쓴다. 같은 풀을 쓰면 최대 연결 수의 이벤트 연결이
        // 청크 요청을 영원히 기다려 다운로드가 멈춘다.
        _events = HarborHttp.CreateClient(serverUrl, certificatePin, token, maxConnections: 1);
        // HttpClient's own timeout would end a long-lived stream; EventsAsync detects idleness
        // with its own 75-second timer instead.
        _events.Timeout = Timeout.InfiniteTimeSpan;
    }

    public void SetToken(string? token)
    {
        // A null token removes the Authorization header. The events client then receives the same
        // header value, so both clients authenticate the same way.
        _http.DefaultRequestHeaders.Authorization = token == null ? null : new AuthenticationHeaderValue("Bearer", token);
        _events.DefaultRequestHeaders.Authorization = _http.DefaultRequestHeaders.Authorization;
    }

    public async Task<HealthResponse> HealthAsync(CancellationToken ct = default) =>
        await Read<HealthResponse>(await _http.GetAsync("api/health", ct), ct);

    public async Task<LoginResponse> LoginAsync(string username, string password, CancellationToken ct = default) =>
        await Read<LoginResponse>(await _http.PostAsJsonAsync("api/auth/login",
            new LoginRequest(username, password, Environment.MachineName), HarborJson.Options, ct), ct);

    public async Task LogoutAsync(CancellationToken ct = default) =>
        await Check(await _http.PostAsync("api/auth/logout", null, ct), ct);

    public async Task ChangePasswordAsync(string current, string next, CancellationToken ct = default) =>
        await Check(await _http.PostAsJsonAsync("api/auth/password",
            new ChangePasswordRequest(current, next), HarborJson.Options, ct), ct);

    public async Task<UserInfo> MeAsync(CancellationToken ct = default) =>
        await Read<UserInfo>(await _http.GetAsync("api/me", ct), ct);

    public async Task<List<GameInfo>> GamesAsync(CancellationToken ct = default) =>
        await Read<List<GameInfo>>(await _http.GetAsync("api/games", ct), ct);

    public async Task<SignedEnvelope> ManifestAsync(string gameId, string channel, CancellationToken ct = default) =>
        await Read<SignedEnvelope>(await _http.GetAsync($"api/games/{Uri.EscapeDataString(gameId)}/manifest?channel={Uri.EscapeDataString(channel)}", ct), ct);

    public async Task<byte[]> ChunkAsync(string id, CancellationToken ct = default)
    {
        // Only the headers are awaited here, so the size check below runs before the body is
        // buffered.
        using var resp = await _http.GetAsync($"api/chunks/{id}", HttpCompletionOption.ResponseHeadersRead, ct);
        await Check(resp, ct);
        // Only a declared Content-Length is checked, with 1024 bytes allowed over MaxChunkSize; a
        // response without that header skips this test.
        if (resp.Content.Headers.ContentLength is > ManifestValidation.MaxChunkSize + 1024)
            throw new InvalidDataException("Chunk too large.");
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    public async Task ReportPlaytimeAsync(string gameId, long seconds, CancellationToken ct = default) =>
        await Check(await _http.PostAsJsonAsync($"api/games/{Uri.EscapeDataString(gameId)}/playtime",
            new PlaytimeRequest(seconds), HarborJson.Options, ct), ct);

    // SSE. 서버는 주석 줄로 생존 신호를 보낸다. 75초간 아무것도 오지 않으면 끊긴 것으로 본다.
    public async IAsyncEnumerable<BuildEvent> EventsAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source ends the stream when the caller cancels or when 75 seconds pass with
        // no line received.
        linked.CancelAfter(TimeSpan.FromSeconds(75));

        using var req = new HttpRequestMessage(HttpMethod.Get, "api/events");
        req.Headers.Accept.ParseAdd("text/event-stream");
        using var resp = await _events.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        await Check(resp, ct);

        await using var stream = await resp.Content.ReadAsStreamAsync(linked.Token);
        using var reader = new StreamReader(stream);
        var eventType = "";
        while (true)
        {
            // End of stream means the server closed the connection, so the enumeration fails
            // instead of completing quietly.
            var line = await reader.ReadLineAsync(linked.Token) ?? throw new IOException("이벤트 연결이 끊겼습니다.");
            // Every line counts as activity, including ":" comment lines used as keep-alives, so
            // each line pushes the deadline 75 seconds further out.
            linked.CancelAfter(TimeSpan.FromSeconds(75));
            // A blank line ends an event, so a data line without its own event: field is not
            // treated as a build event.
            if (line.Length == 0) { eventType = ""; continue; }
            if (line.StartsWith("event:")) { eventType = line[6..].Trim(); continue; }
            // Comment lines and data lines that belong to other event types are skipped. Each data
            // line is decoded on its own and is not joined with the next.
            if (!line.StartsWith("data:") || eventType != "build") continue;
            // For "data: {...}", slicing off the five-character prefix and trimming leaves the
            // JSON object.
            yield return HarborJson.Deserialize<BuildEvent>(line[5..].Trim());
        }
    }

    private static async Task<T> Read<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        using (resp)
        {
            await Check(resp, ct);
            return await resp.Content.ReadFromJsonAsync<T>(HarborJson.Options, ct);
        }
    }

    private static async Task Check(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode)
            return;
        string message;
        // An error body that is missing or is not JSON leaves the message empty instead of
        // throwing.
        try { message = (await resp.Content.ReadFromJsonAsync<ErrorResponse>(HarborJson.Options, ct))?.Error ?? ""; }
        catch { message = ""; }
        // For example, a 429 with no body gets a fixed try-again-later message, and a 500 gets the
        // status code in its text.
        if (message.Length == 0)
            message = resp.StatusCode == HttpStatusCode.TooManyRequests
                ? "요청이 너무 많습니다. 잠시 후 다시 시도하세요."
                : $"서버 오류 {(int)resp.StatusCode}";
        throw new ApiException(resp.StatusCode, message);
    }

    public void Dispose()
    {
        _http.Dispose();
        _events.Dispose();
    }
}
