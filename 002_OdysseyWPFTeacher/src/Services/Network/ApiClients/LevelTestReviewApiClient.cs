/*
 * Lists level-test submissions awaiting review, loads one submission's header and per-question
 * answer log, and submits the teacher-confirmed word, grammar and reading levels, all through the
 * injected IApiService. Reads follow one pattern: GET JSON, deserialize it with case-insensitive
 * names into private DTOs, then copy the values into shared result models. The pending list is
 * scoped by the academy code, which is read from AcademyContext at call time rather than at
 * construction. Submission returns an ApiResult, and on failure ExtractMessageAsync builds its
 * message from the error response.
 */
using System.Text.Json;
using Odyssey.WPF.Common.Models.Result;
using Odyssey.WPF.Common.Services.App;
using Odyssey.WPF.Common.Services.Network;

namespace Odyssey.WPF.Teacher.Services.Network.ApiClients;

public class LevelTestReviewApiClient
{
    private readonly IApiService _api;
    private readonly AcademyContext _academyContext;

    public LevelTestReviewApiClient(IApiService api, AcademyContext academyContext)
    {
        _api = api;
        _academyContext = academyContext;
    }

    public async Task<List<LevelTestPendingItem>> GetPendingAsync()
    {
        var json = await _api.GetAsync($"/api/level-test/pending?academyCode={_academyContext.Code}");
        // A JSON null body yields an empty list. A CompletedAt value that System.Text.Json cannot
        // parse as a date makes the whole call throw JsonException.
        var dtos = JsonSerializer.Deserialize<List<LevelTestPendingItemDto>>(json, JsonOpts)
                   ?? new List<LevelTestPendingItemDto>();
        return dtos.Select(d => new LevelTestPendingItem
        {
            SubmissionId        = d.SubmissionId,
            SubmissionCode      = d.SubmissionCode,
            StudentName         = d.StudentName,
            Grade               = d.Grade,
            CompletedAt         = d.CompletedAt,
            WordFinalLevel      = d.WordFinalLevel,
            GrammarFinalLevel   = d.GrammarFinalLevel,
            ReadingFinalLevel   = d.ReadingFinalLevel,
        }).ToList();
    }

    public async Task<LevelTestDetail> GetDetailAsync(int submissionId)
    {
        var json = await _api.GetAsync($"/api/level-test/{submissionId}/detail");
        // A null body falls back to a fresh DTO whose Header is a default header and whose Logs is
        // an empty list. The method then returns a detail with zero IDs, empty strings and no log
        // rows instead of null.
        var dto  = JsonSerializer.Deserialize<LevelTestDetailDto>(json, JsonOpts)
                   ?? new LevelTestDetailDto();
        // Log rows keep the order of the server's array, because Select preserves sequence, with
        // one model item per answered question.
        return new LevelTestDetail
        {
            Header = new LevelTestDetailHeader
            {
                SubmissionId      = dto.Header.SubmissionId,
                SubmissionCode    = dto.Header.SubmissionCode,
                StudentName       = dto.Header.StudentName,
                Grade             = dto.Header.Grade,
                StudyPeriod       = dto.Header.StudyPeriod,
                SelfLevel         = dto.Header.SelfLevel,
                StartLevel        = dto.Header.StartLevel,
                WordFinalLevel    = dto.Header.WordFinalLevel,
                GrammarFinalLevel = dto.Header.GrammarFinalLevel,
                ReadingFinalLevel = dto.Header.ReadingFinalLevel,
                StartedAt         = dto.Header.StartedAt,
                CompletedAt       = dto.Header.CompletedAt,
            },
            Logs = dto.Logs.Select(l => new LevelTestDetailLogItem
            {
                Phase        = l.Phase,
                Level        = l.Level,
                BatchNo      = l.BatchNo,
                QuestionId   = l.QuestionId,
                QuestionText = l.QuestionText,
                CorrectAnswer = l.CorrectAnswer,
                StudentAnswer = l.StudentAnswer,
                IsCorrect    = l.IsCorrect,
                TimeSpentSec = l.TimeSpentSec,
                AnsweredAt   = l.AnsweredAt,
            }).ToList(),
        };
    }

    public async Task<ApiResult> SubmitReviewAsync(int submissionId,
        int wordConfirmedLevel, int grammarConfirmedLevel, int readingConfirmedLevel)
    {
        // The body's property names come straight from the parameter names, giving
        // wordConfirmedLevel, grammarConfirmedLevel and readingConfirmedLevel.
        var body = new
        {
            wordConfirmedLevel,
            grammarConfirmedLevel,
            readingConfirmedLevel,
        };
        var resp = await _api.PutRawAsync($"/api/level-test/{submissionId}/review", body);
        // Any status from 200 to 299 counts as success, and no body is read in that case.
        if (resp.IsSuccessStatusCode) return ApiResult.Success();
        var msg = await ExtractMessageAsync(resp);
        return ApiResult.Fail(msg);
    }

    /// <summary>
    /// Turns a failed response into one message string. A body like {"message":"x"} gives x. A JSON
    /// body without a message, such as {"error":"x"} with status 400, gives the fallback text with
    /// (400) and the raw body appended. An empty body, or one that fails to parse, gives only the
    /// fallback text with the numeric status.
    /// </summary>
    private static async Task<string> ExtractMessageAsync(HttpResponseMessage resp)
    {
        try
        {
            var raw  = await resp.Content.ReadAsStringAsync();
            // Whitespace-only bodies are treated like empty ones, so they never reach the
            // deserializer.
            if (string.IsNullOrWhiteSpace(raw)) return $"서버 오류 ({(int)resp.StatusCode})";
            var dto  = JsonSerializer.Deserialize<ErrorDto>(raw, JsonOpts);
            // The JSON literal null deserializes to a null dto; the null-conditional check sends
            // that case to the raw-body fallback.
            if (!string.IsNullOrWhiteSpace(dto?.Message)) return dto.Message!;
            return $"서버 오류 ({(int)resp.StatusCode}): {raw}";
        }
        catch
        {
            // Covers failures from both reading the content and parsing non-JSON text, so a
            // failure response always produces a message instead of an exception.
            return $"서버 오류 ({(int)resp.StatusCode})";
        }
    }

    /// <summary>
    /// Shared by every deserialization here, so camelCase server fields bind to these PascalCase
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts =
        new() { PropertyNameCaseInsensitive = true };
    private class LevelTestPendingItemDto
    {
        public int SubmissionId { get; set; }
        public string SubmissionCode { get; set; } = "";
        public string StudentName { get; set; } = "";
        public string Grade { get; set; } = "";
        public DateTime CompletedAt { get; set; }
        public int WordFinalLevel { get; set; }
        public int GrammarFinalLevel { get; set; }
        public int ReadingFinalLevel { get; set; }
    }

    private class LevelTestDetailDto
    {
        /// <summary>
        /// Both members are initialized so that the null-body fallback in GetDetailAsync can
        /// dereference them safely. An explicit null for header or logs in the JSON would still be
        /// assigned.
        /// </summary>
        public LevelTestDetailHeaderDto Header { get; set; } = new();
        public List<LevelTestDetailLogDto> Logs { get; set; } = new();
    }

    private class LevelTestDetailHeaderDto
    {
        public int SubmissionId { get; set; }
        public string SubmissionCode { get; set; } = "";
        public string StudentName { get; set; } = "";
        public string Grade { get; set; } = "";
        public string StudyPeriod { get; set; } = "";
        public string SelfLevel { get; set; } = "";
        public int StartLevel { get; set; }
        public int WordFinalLevel { get; set; }
        public int GrammarFinalLevel { get; set; }
        public int ReadingFinalLevel { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime CompletedAt { get; set; }
    }

    private class LevelTestDetailLogDto
    {
        public string Phase { get; set; } = "";
        public int Level { get; set; }
        public int BatchNo { get; set; }
        public int QuestionId { get; set; }
        /// <summary>
        /// QuestionText and CorrectAnswer are nullable and pass through as null when the server has
        /// none.
        /// </summary>
        public string? QuestionText { get; set; }
        public string? CorrectAnswer { get; set; }
        public string StudentAnswer { get; set; } = "";
        public bool IsCorrect { get; set; }
        /// <summary>
        /// Nullable, so a log row without timing carries null rather than zero into the model.
        /// </summary>
        public int? TimeSpentSec { get; set; }
        public DateTime AnsweredAt { get; set; }
    }

    /// <summary>
    /// Only a message field is read from error bodies, and any other fields in the error JSON are
    /// ignored.
    /// </summary>
    private class ErrorDto
    {
        public string? Message { get; set; }
    }
}
