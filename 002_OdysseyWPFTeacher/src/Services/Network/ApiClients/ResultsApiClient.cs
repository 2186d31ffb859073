using System.Text.Json;

using Odyssey.WPF.Common.Models.Result;
using Odyssey.WPF.Common.Services.Network;

namespace Odyssey.WPF.Teacher.Services.Network.ApiClients
{
    /// <summary>
    /// 학생 최근 시험 이력(등급 분포용). 로컬 Data DB 미복제 → 미니서버 /api/students/{id}/wordresults.
    ///
    /// 단어는 mdl_cd 로 WORD_CLEARED/WORD_FAILED 가 구분되지만, 시험결과 테이블 전체로 보면
    /// 문법/구문/영작/독해도 합쳐야 "시험한 횟수" 분포가 된다. 해당 테이블은 학생 PC 에서
    /// 자동 생성되므로 서버 측(PostWordResult)에서 단어가 아닌 모든 모듈을 ADVANCED_CLEARED 로
    /// 정규화해 내려보낸다. 단어는 미니서버 WordResult.DetectSessionType 이 코드로 이미 정규화한다.
    /// 따라서 모듈 구분 없이 CLEARED/FAILED 로만 판정해 분포에 합산한다.
    /// </summary>
    public class ResultsApiClient
    {
        private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

        private readonly IApiService _api;

        public ResultsApiClient(IApiService api)
        {
            _api = api;
        }

        public async Task<List<WordResultSummary>> GetWordResultsAsync(int studentId, int limit = 20)
        {
            var json = await _api.GetAsync(
                $"/api/students/{studentId}/wordresults?limit={limit}");
            // A "null" body gives an empty list; malformed JSON throws to the caller.
            var dtos = JsonSerializer.Deserialize<List<StudentWordResultDto>>(json, JsonOpts)
                       ?? new List<StudentWordResultDto>();

            // Module is deserialized but not mapped; per the class note, SessionType alone decides
            // CLEARED/FAILED for the distribution.
            return dtos.Select(d => new WordResultSummary
            {
                ResultId = d.ResultId,
                StudentId = d.StudentId,
                SessionType = d.SessionType,
                Level = d.Level,
                UnitNo = d.UnitNo,
                TotalCount = d.TotalCount,
                CorrectCount = d.CorrectCount,
                ScoreFinal = d.ScoreFinal,
                ScoreFirst = d.ScoreFirst,
                CompletedAt = d.CompletedAt
            }).ToList();
        }

        private class StudentWordResultDto
        {
            public long ResultId { get; set; }
            public int StudentId { get; set; }
            public string Module { get; set; } = "";
            public string SessionType { get; set; } = "";
            public int Level { get; set; }
            public int UnitNo { get; set; }
            public int ScoreFirst { get; set; }
            public int ScoreFinal { get; set; }
            public int TotalCount { get; set; }
            public int CorrectCount { get; set; }
            /// <summary>
            /// CompletedAt stays a raw string here; any date parsing is left to the consumer.
            /// </summary>
            public string CompletedAt { get; set; } = "";
        }
    }
}
