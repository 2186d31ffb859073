namespace Odyssey.WPF.Common.Services.Network;

/// <summary>
/// 미니서버 REST 클라이언트. url 은 /api/... 상대 경로이고 기준 주소는 appsettings 의 MiniServerBaseUrl.
/// Raw 메서드는 HTTP 오류 코드를 그대로 돌려주고, 나머지는 성공 코드가 아니면 HttpRequestException 을 던진다.
/// 서버에 닿지 않으면 HttpRequestException, 시간 초과면 TaskCanceledException.
/// </summary>
public interface IApiService
{
    Task<string> GetAsync(string url);
    Task<HttpResponseMessage> GetRawAsync(string url);
    Task<HttpResponseMessage> PostRawAsync(string url, object body);
    Task<HttpResponseMessage> PutRawAsync(string url, object body);
    Task<HttpResponseMessage> DeleteRawAsync(string url);
    Task PatchAsync(string url, object body);
    Task DeleteAsync(string url);

    /// <summary>로그인 토큰을 Authorization: Bearer 로 보낸다. null 이면 보내지 않는다 (로그아웃).</summary>
    void SetAuthToken(string? token);
}
