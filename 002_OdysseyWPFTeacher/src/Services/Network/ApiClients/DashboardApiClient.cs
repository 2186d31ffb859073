/*
 * Loads the two dashboard lists, today's live results and the students who need attention. Each
 * method gets the response body as a string from _api.GetAsync, deserializes it into a private DTO
 * list and maps every entry to a domain item. A literal null body becomes an empty list. No status
 * codes are checked here, so failure handling rests with IApiService.GetAsync.
 */
using System.Text.Json;
using Odyssey.WPF.Common.Models.Domain;
using Odyssey.WPF.Common.Models.Result;
using Odyssey.WPF.Common.Services.Network;

namespace Odyssey.WPF.Teacher.Services.Network.ApiClients;

/// <summary>
/// 대시보드 API 클라이언트
///
/// - 오늘 실시간 결과 조회 (GET /api/results/today)
/// - 학습 관리 필요 학생 조회 (GET /api/results/attention)
/// </summary>
public class DashboardApiClient
{
    private readonly IApiService _api;

    public DashboardApiClient(IApiService api)
    {
        _api = api;
    }

    /// <summary>오늘 실시간 결과 조회</summary>
    public async Task<List<LiveResultItem>> GetTodayResultsAsync()
    {
        var json = await _api.GetAsync("/api/results/today");
        // A literal null body gives an empty list. An empty or malformed string makes Deserialize
        // throw JsonException, which propagates to the caller.
        var dtos = JsonSerializer.Deserialize<List<LiveResultDto>>(json, JsonOpts)
                   ?? new List<LiveResultDto>();

        // A field-for-field copy; a new column needs a DTO property and a line in this
        // initializer.
        return dtos.Select(d => new LiveResultItem
        {
            ResultId = d.ResultId,
            StudentId = d.StudentId,
            StudentName = d.StudentName,
            Module = d.Module,
            Level = d.Level,
            UnitNo = d.UnitNo,
            ScoreFirst = d.ScoreFirst,
            ScoreFinal = d.ScoreFinal,
            TotalCount = d.TotalCount,
            CorrectCount = d.CorrectCount,
            SessionType = d.SessionType,
            CompletedAt = d.CompletedAt
        }).ToList();
    }

    /// <summary>
    /// 관리 필요 학생 조회 (최근 시험 점수 < AttentionScoreThreshold)
    /// </summary>
    public async Task<List<AttentionStudent>> GetAttentionStudentsAsync()
    {
        var json = await _api.GetAsync("/api/results/attention");
        // Same null-to-empty rule as GetTodayResultsAsync.
        var dtos = JsonSerializer.Deserialize<List<AttentionStudentDto>>(json, JsonOpts)
                   ?? new List<AttentionStudentDto>();

        return dtos.Select(d => new AttentionStudent
        {
            StudentId = d.StudentId,
            StudentName = d.StudentName,
            RecentScore = d.RecentScore,
            LastCompletedAt = d.LastCompletedAt,
            Reason = d.Reason
        }).ToList();
    }

    /// <summary>
    /// Case-insensitive binding lets camelCase server fields fill the PascalCase DTO properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// 오늘 실시간 결과 DTO
    /// </summary>
    private class LiveResultDto
    {
        /// <summary>
        /// A long, unlike the int IDs elsewhere, so LiveResultItem.ResultId must accept a long.
        /// </summary>
        public long ResultId { get; set; }
        public int StudentId { get; set; }
        public string StudentName { get; set; } = "";
        public string Module { get; set; } = "";
        public int Level { get; set; }
        public int UnitNo { get; set; }
        public int ScoreFirst { get; set; }
        public int ScoreFinal { get; set; }
        public int TotalCount { get; set; }
        public int CorrectCount { get; set; }
        public string SessionType { get; set; } = "";
        public string CompletedAt { get; set; } = "";
    }

    /// <summary>
    /// 관리 필요 학생 DTO
    /// </summary>
    private class AttentionStudentDto
    {
        public int StudentId { get; set; }
        public string StudentName { get; set; } = "";
        public int RecentScore { get; set; }
        public string LastCompletedAt { get; set; } = "";
        public string Reason { get; set; } = "";
    }
}
