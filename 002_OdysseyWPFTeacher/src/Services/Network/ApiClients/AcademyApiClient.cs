/*
 * Reads and saves the academy settings, converting between a private wire DTO and the shared
 * AcademyInfo model. GetSettingsAsync turns any unsuccessful response or a null body into null, so
 * the settings screen keeps the values it already shows. UpdateSettingsAsync builds the DTO, using
 * the logged-in academy code when the caller's code is blank, and turns failures into
 * ApiResult.Fail with text from ExtractMessageAsync. Both methods share the case-insensitive
 * JsonOpts.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Odyssey.WPF.Common.Models.Domain;
using Odyssey.WPF.Common.Services.App;
using Odyssey.WPF.Common.Services.Network;

namespace Odyssey.WPF.Teacher.Services.Network.ApiClients;

/// <summary>
/// Academy Settings API 클라이언트
/// GET/PUT /api/academy/settings — 설정 화면(SettingsView)의 미니서버/운영 섹션 담당
/// </summary>
public class AcademyApiClient
{
    private readonly IApiService _api;
    /// <summary>
    /// Read only in UpdateSettingsAsync, as the fallback academy code.
    /// </summary>
    private readonly AcademyContext _academyContext;

    public AcademyApiClient(IApiService api, AcademyContext academyContext)
    {
        _api = api;
        _academyContext = academyContext;
    }

    /// <summary>
    /// 설정 조회.
    /// 설정이 없거나 조회에 실패하면 null 반환
    /// </summary>
    public async Task<AcademyInfo?> GetSettingsAsync()
    {
        var response = await _api.GetRawAsync("/api/academy/settings");
        // Not-found and every other failure both return null, so a caller cannot tell a missing
        // record from a failed load.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        // 500/기타 실패 오류 페이로드 오인 방지 — 로드 실패로 처리 (화면이 기존 값 보존)
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var json = await response.Content.ReadAsStringAsync();
        // A JSON body of literal null gives a null dto. A malformed body makes Deserialize throw
        // JsonException, and nothing here catches it.
        var dto = JsonSerializer.Deserialize<AcademyDto>(json, JsonOpts);
        if (dto is null)
        {
            return null;
        }

        return ToInfo(dto);
    }

    /// <summary>
    /// 설정 저장
    /// </summary>
    public async Task<ApiResult> UpdateSettingsAsync(AcademyInfo info)
    {
        var request = new AcademyDto
        {
            // 학원 코드가 비어 있으면 로그인한 학원 코드를 명시적으로 전달
            AcademyCode = string.IsNullOrWhiteSpace(info.AcademyCode)
                ? _academyContext.Code
                : info.AcademyCode,
            AcademyName = info.AcademyName,
            MiniServerIp = info.MiniServerIp,
            MiniServerSecret = info.MiniServerSecret,
            DailyWordCount = info.DailyWordCount,
            BackupTime = info.BackupTime,
            AttentionScoreThreshold = info.AttentionScoreThreshold,
            WeeklyClassCount = info.WeeklyClassCount
        };

        var response = await _api.PutRawAsync("/api/academy/settings", request);
        if (response.IsSuccessStatusCode)
        {
            return ApiResult.Success();
        }

        var message = await ExtractMessageAsync(response);
        return ApiResult.Fail(message);
    }

    /// <summary>
    /// Copies the fields one by one. A new setting has to be added to AcademyDto, to this mapping
    /// and to the request built in UpdateSettingsAsync.
    /// </summary>
    private static AcademyInfo ToInfo(AcademyDto d) => new()
    {
        AcademyCode = d.AcademyCode,
        AcademyName = d.AcademyName,
        MiniServerIp = d.MiniServerIp,
        MiniServerSecret = d.MiniServerSecret,
        DailyWordCount = d.DailyWordCount,
        BackupTime = d.BackupTime,
        AttentionScoreThreshold = d.AttentionScoreThreshold,
        WeeklyClassCount = d.WeeklyClassCount
    };

    /// <summary>
    /// Falls back in this order: empty body gives "서버 오류 (code)"; a JSON Message wins; otherwise
    /// the raw body is appended. For example, 400 with {"error":"x"} gives "서버 오류 (400):
    /// {"error":"x"}". A non-JSON body throws inside Deserialize and lands in the catch.
    /// </summary>
    private static async Task<string> ExtractMessageAsync(HttpResponseMessage resp)
    {
        try
        {
            var json = await resp.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(json))
            {
                return $"서버 오류 ({(int)resp.StatusCode})";
            }

            var dto = JsonSerializer.Deserialize<ErrorDto>(json, JsonOpts);
            if (!string.IsNullOrWhiteSpace(dto?.Message))
            {
                return dto.Message!;
            }

            return $"서버 오류 ({(int)resp.StatusCode}): {json}";
        }
        catch
        {
            return $"서버 오류 ({(int)resp.StatusCode})";
        }
    }

    /// <summary>
    /// Case-insensitive matching lets a server field such as "academyCode" bind to AcademyCode.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// One shape serves both the GET response and the PUT request. Properties missing from the JSON
    /// keep their defaults of "" or 0.
    /// </summary>
    private class AcademyDto
    {
        public string AcademyCode { get; set; } = "";
        public string AcademyName { get; set; } = "";
        public string? MiniServerIp { get; set; }
        public string? MiniServerSecret { get; set; }
        public int DailyWordCount { get; set; }
        public string? BackupTime { get; set; }
        public int AttentionScoreThreshold { get; set; }
        public int WeeklyClassCount { get; set; }
    }

    private class ErrorDto
    {
        public string? Message { get; set; }
    }
}
