using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;

namespace Odyssey.WPF.Common.Services.Network;

public class ApiService : IApiService
{
    private readonly HttpClient _http;

    public ApiService(IConfiguration config)
    {
        var baseUrl = config["MiniServerBaseUrl"]
            ?? throw new InvalidOperationException("appsettings.json 에 'MiniServerBaseUrl' 키가 없습니다.");
        _http = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(15) };
    }

    public async Task<string> GetAsync(string url)
    {
        using var response = await _http.GetAsync(url);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public Task<HttpResponseMessage> GetRawAsync(string url) => _http.GetAsync(url);

    public Task<HttpResponseMessage> PostRawAsync(string url, object body) => _http.PostAsJsonAsync(url, body);

    public Task<HttpResponseMessage> PutRawAsync(string url, object body) => _http.PutAsJsonAsync(url, body);

    public Task<HttpResponseMessage> DeleteRawAsync(string url) => _http.DeleteAsync(url);

    public async Task PatchAsync(string url, object body)
    {
        using var response = await _http.PatchAsJsonAsync(url, body);
        response.EnsureSuccessStatusCode();
    }

    public async Task DeleteAsync(string url)
    {
        using var response = await _http.DeleteAsync(url);
        response.EnsureSuccessStatusCode();
    }

    public void SetAuthToken(string? token) =>
        _http.DefaultRequestHeaders.Authorization = token is null ? null : new AuthenticationHeaderValue("Bearer", token);
}
