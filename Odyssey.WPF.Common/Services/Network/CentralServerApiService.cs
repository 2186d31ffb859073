using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;

namespace Odyssey.WPF.Common.Services.Network;

public class CentralServerApiService : ICentralServerApiService
{
    private readonly HttpClient? _http;

    public CentralServerApiService(IConfiguration config)
    {
        var baseUrl = config["CentralServerBaseUrl"];
        if (!string.IsNullOrWhiteSpace(baseUrl))
            _http = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(15) };
    }

    public async Task<ActivationResult?> ActivateAsync(string code, string appType, string fingerprint, bool forceReplace)
    {
        using var response = await SendAsync(http => http.PostAsJsonAsync("api/activation", new { code, appType, fingerprint, forceReplace }));
        return response is null ? null : await ReadAsync<ActivationResult>(response);
    }

    public async Task<IssueStudentCodeResult> IssueStudentCodeAsync(string teacherCode, string fingerprint, string studentName)
    {
        using var response = await SendAsync(http => http.PostAsJsonAsync("api/student-codes", new { teacherCode, fingerprint, studentName }));
        if (response is null)
            return new IssueStudentCodeResult { Status = IssueStudentCodeStatus.Offline };
        if (response.StatusCode == HttpStatusCode.Forbidden)
            return new IssueStudentCodeResult { Status = IssueStudentCodeStatus.NotAllowed };

        var issued = response.IsSuccessStatusCode ? await ReadAsync<IssueStudentCodeResult>(response) : null;
        return string.IsNullOrEmpty(issued?.Code)
            ? new IssueStudentCodeResult { Status = IssueStudentCodeStatus.Failed }
            : new IssueStudentCodeResult { Status = IssueStudentCodeStatus.Success, Code = issued.Code };
    }

    public async Task<AppVersionInfo?> GetAppVersionAsync(string appType)
    {
        using var response = await SendAsync(http => http.GetAsync($"api/app-version/{Uri.EscapeDataString(appType)}"));
        return response is { IsSuccessStatusCode: true } ? await ReadAsync<AppVersionInfo>(response) : null;
    }

    public async Task<int?> GetContentVersionAsync()
    {
        using var response = await SendAsync(http => http.GetAsync("api/content/version"));
        return response is { IsSuccessStatusCode: true } ? (await ReadAsync<ContentVersion>(response))?.Version : null;
    }

    public async Task<bool> DownloadContentAsync(string targetPath)
    {
        using var response = await SendAsync(http => http.GetAsync("api/content/download", HttpCompletionOption.ResponseHeadersRead));
        if (response is not { IsSuccessStatusCode: true })
            return false;
        try
        {
            await using var file = File.Create(targetPath);
            await response.Content.CopyToAsync(file);
            return true;
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>주소가 없거나, 닿지 않거나, 시간이 초과되면 null.</summary>
    private async Task<HttpResponseMessage?> SendAsync(Func<HttpClient, Task<HttpResponseMessage>> send)
    {
        if (_http is null) return null;
        try
        {
            return await send(_http);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response) where T : class
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>();
        }
        catch (Exception ex) when (ex is global::System.Text.Json.JsonException or NotSupportedException)
        {
            return null;
        }
    }

    private class ContentVersion
    {
        public int Version { get; set; }
    }
}
