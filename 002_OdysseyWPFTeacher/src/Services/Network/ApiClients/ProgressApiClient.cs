/*
 * Reads a student's per-module progress rows from the mini server and reshapes them for the
 * teacher UI. Both public methods go through FetchUserLocsAsync, which GETs the userlocs endpoint
 * and deserializes into a private DTO. GetAllUserLocsAsync maps every row to a summary, and
 * GetWordUserLocAsync picks the WORD row and parses its date. Every call issues its own request,
 * and nothing is cached.
 */
using System.Text.Json;

using Odyssey.WPF.Common.Models.Domain;
using Odyssey.WPF.Common.Services.Network;

namespace Odyssey.WPF.Teacher.Services.Network.ApiClients
{
    /// <summary>
    /// 선생님 UserLoc(진행) 조회. 미니서버 /api/students/{id}/userlocs 호출.
    /// 미니서버가 mdl_nm 을 일반장 식별자 그대로 내려보내 분기가 필요 없다.
    /// </summary>
    public class ProgressApiClient
    {
        private readonly IApiService _api;

        public ProgressApiClient(IApiService api)
        {
            _api = api;
        }

        /// <summary>모드 전환 ComboBox용 전체 모듈 요약.</summary>
        public async Task<List<UserLocSummary>> GetAllUserLocsAsync(int studentId)
        {
            var dtos = await FetchUserLocsAsync(studentId);
            return dtos.Select(d => new UserLocSummary
            {
                LocId = d.LocId,
                ModuleName = d.ModuleName,
                CurrentLevel = d.CurrentLevel,
                CurrentWordNo = d.CurrentWordNo,
                StudyPhase = d.StudyPhase,
                PrepStartDate = d.PrepStartDate,
                UpdatedAt = d.UpdatedAt,
            }).ToList();
        }

        /// <summary>레벨·단위 수정 시트의 WORD 모듈 값.</summary>
        public async Task<WordUserLoc?> GetWordUserLocAsync(int studentId)
        {
            var dtos = await FetchUserLocsAsync(studentId);
            // The match is exact and case-sensitive. If several rows are named WORD the first
            // wins, and with none the method returns null.
            var word = dtos.FirstOrDefault(d => d.ModuleName == "WORD");
            if (word == null)
            {
                return null;
            }

            // A null StudyPhase falls back to "daily", and the date string goes through
            // ParseNullableDate.
            return new WordUserLoc
            {
                LocId = word.LocId,
                StudentId = studentId,
                CurrentLevel = word.CurrentLevel,
                CurrentWordNo = word.CurrentWordNo,
                DailyWordCount = word.DailyWordCount,
                StudyPhase = word.StudyPhase ?? "daily",
                PrepStartDate = ParseNullableDate(word.PrepStartDate),
            };
        }

        private static DateTime? ParseNullableDate(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            // TryParse follows the current culture, and an unparseable string gives null instead
            // of throwing.
            return DateTime.TryParse(value, out var dt) ? dt : null;
        }

        private async Task<List<UserLocDto>> FetchUserLocsAsync(int studentId)
        {
            var json = await _api.GetAsync(
                $"/api/students/{studentId}/userlocs");
            // A JSON null body becomes an empty list, but malformed JSON throws JsonException to
            // the caller.
            return JsonSerializer.Deserialize<List<UserLocDto>>(json, JsonOpts)
                   ?? new List<UserLocDto>();
        }

        private static readonly JsonSerializerOptions JsonOpts =
            new() { PropertyNameCaseInsensitive = true };

        private class UserLocDto
        {
            public long LocId { get; set; }
            public string ModuleName { get; set; } = "";
            public int CurrentLevel { get; set; }
            public int CurrentUnitId { get; set; }
            public int CurrentWordNo { get; set; }
            public int DailyWordCount { get; set; }
            public string? StudyPhase { get; set; }
            public string? PrepStartDate { get; set; }
            public string? UpdatedAt { get; set; }
        }
    }
}
