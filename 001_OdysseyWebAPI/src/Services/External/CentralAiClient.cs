using System.Net.Http.Json;

namespace Odyssey.WebAPI.Services.External;

/// <summary>
/// 중앙 AI 서버 클라이언트. 시스템 프롬프트와 사용자 내용을 보내고 모델의 응답 텍스트를 그대로 돌려준다.
/// 주소와 타임아웃은 appsettings.json 의 CentralAi:BaseUrl / CentralAi:TimeoutSeconds.
/// 실패는 예외로 던진다 (타임아웃은 TaskCanceledException) — OpenAiService 가 Success=false 로 바꾼다.
/// </summary>
public class CentralAiClient
{
    private readonly HttpClient _http;

    public CentralAiClient(HttpClient http, IConfiguration config)
    {
        _http = http;
        _http.BaseAddress = new Uri(config["CentralAi:BaseUrl"] ?? "http://127.0.0.1:5090");
        _http.Timeout = TimeSpan.FromSeconds(config.GetValue("CentralAi:TimeoutSeconds", 30));
    }

    public async Task<string> GradeAsync(string systemPrompt, string userContent)
    {
        using var response = await _http.PostAsJsonAsync("api/ai/grade", new { systemPrompt, userContent });
        response.EnsureSuccessStatusCode();

        var body = await response.Content.ReadFromJsonAsync<GradeReply>();
        return body?.Text ?? "";
    }

    private class GradeReply
    {
        public string? Text { get; set; }
    }
}
