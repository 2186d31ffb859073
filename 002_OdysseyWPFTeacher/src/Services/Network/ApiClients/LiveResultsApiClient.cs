/*
 * Fetches recent study results and the per-item answer logs behind each result from the server's
 * REST endpoints, with one method per endpoint. Each method follows the same path: it calls
 * GetAsync on the injected IApiService, deserializes the response body into private DTO classes
 * that mirror the server JSON, and copies each DTO into a public model type from the Common
 * models. The log methods take a ResultId, such as one returned by GetAllRecentResultsAsync, and
 * build it into the URL path. No state is kept between calls except the injected service and one
 * shared serializer options instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Odyssey.WPF.Common.Models.Exam;
using Odyssey.WPF.Common.Models.Log;
using Odyssey.WPF.Common.Models.Result;
using Odyssey.WPF.Common.Services.Network;

namespace Odyssey.WPF.Teacher.Services.Network.ApiClients;

/// <summary>
/// An instance holds only the injected service. Each call sends a new request with no caching, so
/// repeated calls always reflect the server's current data.
/// </summary>
public class LiveResultsApiClient
{
    private readonly IApiService _api;

    public LiveResultsApiClient(IApiService api)
    {
        _api = api;
    }

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON names such as resultId bind to the PascalCase
    /// DTO properties; without it those properties would keep their defaults. The field is static
    /// so every call reuses one options instance, on which System.Text.Json caches type metadata.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    // /api/results/recent 응답 DTO
    private class LiveResultDto
    {
        /// <summary>
        /// For non-nullable value-type properties like this one, a JSON null makes deserialization
        /// throw JsonException, while a missing field just leaves the default of 0.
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
        /// <summary>
        /// The completion time stays the raw string the server sent and is passed through unparsed.
        /// </summary>
        public string CompletedAt { get; set; } = "";
        /// <summary>
        /// ClassId is the only nullable number in this DTO, so a JSON null for it is accepted and
        /// reaches LiveResultItem as null.
        /// </summary>
        public int? ClassId { get; set; }
        public string ClassName { get; set; } = "";
    }

    // ===== 최근 학습 결과 목록 =====
    public async Task<List<LiveResultItem>> GetAllRecentResultsAsync(int limit = 50)
    {
        // limit is written into the query string without any range check, so 0 or a negative value
        // reaches the server as given. With no argument, the request asks for 50.
        var json = await _api.GetAsync($"/api/results/recent?limit={limit}");
        // A body that is literally null deserializes to null and becomes an empty list here.
        // Malformed JSON throws JsonException, which propagates to the caller.
        var dtos = JsonSerializer.Deserialize<List<LiveResultDto>>(json, JsonOpts) ?? new List<LiveResultDto>();
        // The copy is field-for-field with no filtering or sorting, so the items keep the order
        // the server returned.
        return dtos.Select(d => new LiveResultItem
        {
            ResultId     = d.ResultId,
            StudentId    = d.StudentId,
            StudentName  = d.StudentName,
            Module       = d.Module,
            Level        = d.Level,
            UnitNo       = d.UnitNo,
            ScoreFirst   = d.ScoreFirst,
            ScoreFinal   = d.ScoreFinal,
            TotalCount   = d.TotalCount,
            CorrectCount = d.CorrectCount,
            SessionType  = d.SessionType,
            CompletedAt  = d.CompletedAt,
            ClassId      = d.ClassId,
            ClassName    = d.ClassName,
        }).ToList();
    }

    // ===== 영단어 단어별 상세 로그 =====
    private class WordLogDto
    {
        public long LogId { get; set; }
        public long ResultId { get; set; }
        public int StudentId { get; set; }
        public int WordId { get; set; }
        public string QuestionType { get; set; } = "";
        public string CorrectAnswer { get; set; } = "";
        public string StudentAnswer { get; set; } = "";
        /// <summary>
        /// IsCorrect and IsNewWord arrive as integers and become bools through != 0 below: 0 gives
        /// false, 1 gives true, and any other nonzero value, such as 2, also gives true.
        /// </summary>
        public int IsCorrect { get; set; }
        public int IsNewWord { get; set; }
        public int ExamStep { get; set; }
        public string AnsweredAt { get; set; } = "";
    }

    public async Task<List<WordLogEntry>> GetWordLogsByResultIdAsync(long resultId)
    {
        var json = await _api.GetAsync($"/api/wordresults/{resultId}/logs");
        var dtos = JsonSerializer.Deserialize<List<WordLogDto>>(json, JsonOpts) ?? new List<WordLogDto>();
        // The same null-body fallback as the recent-results call applies, so an empty or null log
        // set yields an empty list rather than null.
        return dtos.Select(d => new WordLogEntry
        {
            LogId         = d.LogId,
            ResultId      = d.ResultId,
            StudentId     = d.StudentId,
            WordId        = d.WordId,
            QuestionType  = d.QuestionType,
            CorrectAnswer = d.CorrectAnswer,
            StudentAnswer = d.StudentAnswer,
            IsCorrect     = d.IsCorrect != 0,
            IsNewWord     = d.IsNewWord != 0,
            ExamStep      = d.ExamStep,
            AnsweredAt    = d.AnsweredAt,
        }).ToList();
    }

    // ===== 문법 상세 로그 =====
    private class GrammarLogDto
    {
        public long LogId { get; set; }
        public long ResultId { get; set; }
        public int StudentId { get; set; }
        public int GrammarId { get; set; }
        public int ExamStep { get; set; }
        public int IsCorrect { get; set; }
        /// <summary>
        /// StudentAnswer is nullable here and is coalesced to "" during mapping. GrammarLogEntry
        /// therefore gets an empty string when the server sends null for it.
        /// </summary>
        public string? StudentAnswer { get; set; }
        public string AnsweredAt { get; set; } = "";
    }

    public async Task<List<GrammarLogEntry>> GetGrammarLogsByResultIdAsync(long resultId)
    {
        var json = await _api.GetAsync($"/api/grammarresults/{resultId}/logs");
        var dtos = JsonSerializer.Deserialize<List<GrammarLogDto>>(json, JsonOpts) ?? new List<GrammarLogDto>();
        return dtos.Select(d => new GrammarLogEntry
        {
            LogId         = d.LogId,
            ResultId      = d.ResultId,
            GrammarId     = d.GrammarId,
            ExamStep      = d.ExamStep,
            IsCorrect     = d.IsCorrect != 0,
            StudentAnswer = d.StudentAnswer ?? "",
            AnsweredAt    = d.AnsweredAt,
        }).ToList();
    }

    // ===== 구문 상세 로그 (청크 포함) =====
    private class SyntaxLogDto
    {
        public long LogId { get; set; }
        public long ResultId { get; set; }
        public int StudentId { get; set; }
        public int SentenceId { get; set; }
        public string ListType { get; set; } = "";
        public int StepType { get; set; }
        public string TagCode { get; set; } = "";
        public int IsCorrect { get; set; }
        public double SyntaxScore { get; set; }
        public double KorScore { get; set; }
        public double SentenceScore { get; set; }
        public string AnsweredAt { get; set; } = "";
        /// <summary>
        /// Chunks may be null or absent in the JSON. The mapping replaces that with an empty list,
        /// so every SyntaxLogDetail ends up with a non-null Chunks list.
        /// </summary>
        public List<SyntaxLogChunkDto>? Chunks { get; set; }
    }

    private class SyntaxLogChunkDto
    {
        public int ChunkIdx { get; set; }
        public string StudentChunkWords { get; set; } = "";
        /// <summary>
        /// SyntaxCorrect and KorCorrect are plain ints, so they always map to true or false through
        /// != 0. A JSON null for either one throws instead.
        /// </summary>
        public int SyntaxCorrect { get; set; }
        public string? StudentKorInput { get; set; }
        public int KorCorrect { get; set; }
        public double KorScore { get; set; }
        public string ChunkCode { get; set; } = "";
    }

    public async Task<List<SyntaxLogDetail>> GetSyntaxLogDetailsByResultIdAsync(long resultId)
    {
        var json = await _api.GetAsync($"/api/syntaxresults/{resultId}/logs");
        var dtos = JsonSerializer.Deserialize<List<SyntaxLogDto>>(json, JsonOpts) ?? new List<SyntaxLogDto>();
        // Each log is mapped together with its nested chunks, so one request returns the whole
        // sentence-and-chunk tree for the result.
        return dtos.Select(d => new SyntaxLogDetail
        {
            LogId         = d.LogId,
            SentenceId    = d.SentenceId,
            ListType      = d.ListType,
            StepType      = d.StepType,
            TagCode       = d.TagCode,
            IsCorrect     = d.IsCorrect != 0,
            SyntaxScore   = d.SyntaxScore,
            KorScore      = d.KorScore,
            SentenceScore = d.SentenceScore,
            Chunks        = (d.Chunks ?? new()).Select(c => new SyntaxLogChunkDetail
            {
                ChunkIdx         = c.ChunkIdx,
                ChunkCode        = c.ChunkCode,
                StudentChunkWords = c.StudentChunkWords,
                SyntaxCorrect    = c.SyntaxCorrect != 0,
                StudentKorInput  = c.StudentKorInput,
                KorCorrect       = c.KorCorrect != 0,
                KorScore         = c.KorScore,
            }).ToList(),
        }).ToList();
    }

    // ===== 독해 상세 로그 (청크 포함) =====
    private class ReadingLogDto
    {
        public long LogId { get; set; }
        public long ResultId { get; set; }
        public string StepType { get; set; } = "";
        public int ItemId { get; set; }
        public string? StudentInput { get; set; }
        public int IsCorrect { get; set; }
        public double Score { get; set; }
        /// <summary>
        /// The attribute binds the server's answeredAt field to CreatedDt. Without it the
        /// serializer would look for a createdDt field, and CreatedDt would stay "".
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("answeredAt")]
        public string CreatedDt { get; set; } = "";
        public List<ReadingLogChunkDto>? Chunks { get; set; }
    }

    private class ReadingLogChunkDto
    {
        public int ChunkIdx { get; set; }
        public string? ChunkCode { get; set; }
        public string? StudentChunkWords { get; set; }
        /// <summary>
        /// SyntaxCorrect is int?, so it maps to bool? with three states: null stays null, 0 gives
        /// false, and any nonzero value gives true. KorCorrect below is a plain int and always
        /// becomes true or false.
        /// </summary>
        public int? SyntaxCorrect { get; set; }
        public string? StudentKorInput { get; set; }
        public int KorCorrect { get; set; }
        public double KorScore { get; set; }
        /// <summary>
        /// GradeStep is copied through as the raw string.
        /// </summary>
        public string GradeStep { get; set; } = "";
    }

    public async Task<List<ReadingLogDetail>> GetReadingLogDetailsByResultIdAsync(long resultId)
    {
        var json = await _api.GetAsync($"/api/readingresults/{resultId}/logs");
        var dtos = JsonSerializer.Deserialize<List<ReadingLogDto>>(json, JsonOpts) ?? new List<ReadingLogDto>();
        // Chunks follow the same rule as in the syntax logs: null or missing becomes an empty
        // list.
        return dtos.Select(d => new ReadingLogDetail
        {
            LogId        = d.LogId,
            ResultId     = d.ResultId,
            StepType     = d.StepType,
            ItemId       = d.ItemId,
            StudentInput = d.StudentInput,
            IsCorrect    = d.IsCorrect != 0,
            Score        = d.Score,
            CreatedDt    = d.CreatedDt,
            Chunks       = (d.Chunks ?? new()).Select(c => new ReadingLogChunkDetail
            {
                ChunkIdx         = c.ChunkIdx,
                ChunkCode        = c.ChunkCode,
                StudentChunkWords = c.StudentChunkWords,
                SyntaxCorrect    = c.SyntaxCorrect.HasValue ? c.SyntaxCorrect.Value != 0 : null,
                StudentKorInput  = c.StudentKorInput,
                KorCorrect       = c.KorCorrect != 0,
                KorScore         = c.KorScore,
                GradeStep        = c.GradeStep,
            }).ToList(),
        }).ToList();
    }

    // ===== 스피킹 상세 로그 =====
    private class SpeakingLogDto
    {
        public long LogId { get; set; }
        public long ResultId { get; set; }
        public int StudentId { get; set; }
        public int SentenceId { get; set; }
        public string Step { get; set; } = "";
        public string? RecognizedText { get; set; }
        /// <summary>
        /// MatchRate, IsCorrect and the two mastery values are all nullable, so a JSON null for any
        /// of them is accepted. Each one stays null in SpeakingLogEntry.
        /// </summary>
        public int? MatchRate { get; set; }
        public int? IsCorrect { get; set; }
        public int? MasteryBefore { get; set; }
        public int? MasteryAfter { get; set; }
    }

    public async Task<List<SpeakingLogEntry>> GetSpeakingLogsByResultIdAsync(long resultId)
    {
        var json = await _api.GetAsync($"/api/speakingresults/{resultId}/logs");
        var dtos = JsonSerializer.Deserialize<List<SpeakingLogDto>>(json, JsonOpts) ?? new List<SpeakingLogDto>();
        // IsCorrect keeps three states: null stays null, 0 gives false, and a nonzero value gives
        // true. The other nullable ints are copied unchanged.
        return dtos.Select(d => new SpeakingLogEntry
        {
            SentenceId     = d.SentenceId,
            Step           = d.Step,
            RecognizedText = d.RecognizedText,
            MatchRate      = d.MatchRate,
            IsCorrect      = d.IsCorrect.HasValue ? d.IsCorrect.Value != 0 : (bool?)null,
            MasteryBefore  = d.MasteryBefore,
            MasteryAfter   = d.MasteryAfter,
        }).ToList();
    }

    // ===== 리스닝 상세 로그 =====
    private class ListeningLogBundleDto
    {
        /// <summary>
        /// The listening endpoint returns an object that wraps the log array under testLogs, not a
        /// bare array. That is why this method deserializes a bundle first.
        /// </summary>
        public List<ListeningTestLogResponseDto>? TestLogs { get; set; }
    }

    private class ListeningTestLogResponseDto
    {
        public long LogId { get; set; }
        public long ResultId { get; set; }
        public int StudentId { get; set; }
        public int ListId { get; set; }
        public int QueNo { get; set; }
        public int ExamStep { get; set; }
        public string? StudentAnswer { get; set; }
        public int IsCorrect { get; set; }
        public string AnsweredAt { get; set; } = "";
    }

    public async Task<List<ListeningLogEntry>> GetListeningLogsByResultIdAsync(long resultId)
    {
        var json = await _api.GetAsync($"/api/listeningresults/{resultId}/logs");
        // There are two null fallbacks in a row. A null body gives an empty bundle, and a null or
        // missing testLogs gives an empty list, so the method returns an empty list in both cases.
        var bundle = JsonSerializer.Deserialize<ListeningLogBundleDto>(json, JsonOpts) ?? new ListeningLogBundleDto();
        var dtos = bundle.TestLogs ?? new List<ListeningTestLogResponseDto>();
        return dtos.Select(d => new ListeningLogEntry
        {
            LogId         = d.LogId,
            ResultId      = d.ResultId,
            StudentId     = d.StudentId,
            ListId        = d.ListId,
            QueNo         = d.QueNo,
            ExamStep      = d.ExamStep,
            StudentAnswer = d.StudentAnswer,
            IsCorrect     = d.IsCorrect != 0,
            AnsweredAt    = d.AnsweredAt,
        }).ToList();
    }

    // ===== 라이팅 상세 로그 (write + speaking) =====
    private class WritingLogBundleDto
    {
        /// <summary>
        /// The writing endpoint returns two arrays in one object. Each one is handled separately,
        /// and either may be null or missing.
        /// </summary>
        public List<WritingLogResponseDto>? WriteLogs { get; set; }
        public List<WritingLogSpeakingResponseDto>? SpeakLogs { get; set; }
    }

    private class WritingLogResponseDto
    {
        public int StudentId { get; set; }
        public int SentenceId { get; set; }
        public int ExamStep { get; set; }
        /// <summary>
        /// Unlike the other log types, IsCorrect is not converted to bool here. The integer goes
        /// into WritingLogEntry as received.
        /// </summary>
        public int IsCorrect { get; set; }
        public int Score { get; set; }
        public string GradingSource { get; set; } = "";
        public string? StudentAnswer { get; set; }
        public string AnsweredAt { get; set; } = "";
    }

    private class WritingLogSpeakingResponseDto
    {
        public int StudentId { get; set; }
        public int SentenceId { get; set; }
        public int ExamStep { get; set; }
        public int IsCorrect { get; set; }
        public int Score { get; set; }
        /// <summary>
        /// RecognizedText and MatchRate are nullable, so a JSON null for them passes through as
        /// null. Score and IsCorrect must be numbers, or deserialization throws.
        /// </summary>
        public string? RecognizedText { get; set; }
        public int? MatchRate { get; set; }
        public string AnsweredAt { get; set; } = "";
    }

    /// <summary>
    /// The method returns both lists as a named tuple from one request. Callers read
    /// result.WriteLogs and result.SpeakLogs.
    /// </summary>
    public async Task<(List<WritingLogEntry> WriteLogs, List<WritingLogSpeakingEntry> SpeakLogs)> GetWritingLogsByResultIdAsync(long resultId)
    {
        var json = await _api.GetAsync($"/api/writingresults/{resultId}/logs");
        var bundle = JsonSerializer.Deserialize<WritingLogBundleDto>(json, JsonOpts) ?? new WritingLogBundleDto();

        // A null or missing writeLogs array becomes an empty list, and the fields are copied
        // without conversion.
        var writeLogs = (bundle.WriteLogs ?? new List<WritingLogResponseDto>()).Select(d => new WritingLogEntry
        {
            StudentId     = d.StudentId,
            SentenceId    = d.SentenceId,
            ExamStep      = d.ExamStep,
            IsCorrect     = d.IsCorrect,
            Score         = d.Score,
            GradingSource = d.GradingSource,
            StudentAnswer = d.StudentAnswer,
            AnsweredAt    = d.AnsweredAt,
        }).ToList();

        // The speaking list is built the same way, independently of writeLogs. One list can be
        // empty while the other has entries.
        var speakLogs = (bundle.SpeakLogs ?? new List<WritingLogSpeakingResponseDto>()).Select(d => new WritingLogSpeakingEntry
        {
            StudentId      = d.StudentId,
            SentenceId     = d.SentenceId,
            ExamStep       = d.ExamStep,
            IsCorrect      = d.IsCorrect,
            Score          = d.Score,
            RecognizedText = d.RecognizedText,
            MatchRate      = d.MatchRate,
            AnsweredAt     = d.AnsweredAt,
        }).ToList();

        return (writeLogs, speakLogs);
    }
}
