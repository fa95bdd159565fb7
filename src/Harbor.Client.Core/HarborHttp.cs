using System.Net.Http.Headers;
using System.Net.Security;
using Harbor.Core;

namespace Harbor.Client.Core;

public static class HarborHttp
{
    /// <summary>
    /// 서버용 HttpClient. 인증서 핀이 있으면 체인과 이름 대신 인증서(DER)의 SHA-256만 확인한다.
    /// Harbor 서버는 자체 서명 인증서를 쓴다. 핀이 비어 있으면 일반 검증을 따른다.
    /// </summary>
    public static HttpClient CreateClient(string serverUrl, string certificatePin, string? token, int maxConnections)
    {
        var handler = new SocketsHttpHandler
        {
            MaxConnectionsPerServer = maxConnections,
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, errors) => string.IsNullOrEmpty(certificatePin)
                    ? errors == SslPolicyErrors.None
                    : cert != null && string.Equals(Hashing.Sha256Hex(cert.GetRawCertData()), certificatePin, StringComparison.OrdinalIgnoreCase),
            },
        };
        var http = new HttpClient(handler) { BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/") };
        if (token != null)
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return http;
    }
}
