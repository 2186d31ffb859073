/*
 * Calls the grading and diagnosis services straight from the test host's container, then checks
 * the diagnosis queue through the teacher endpoints. The expected grades follow one rule. An
 * answer equal to a reference, ignoring case, scores 100; a writing answer that only contains its
 * reference scores 50; anything else, including an empty answer, scores 0.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Odyssey.WebAPI.Models.Diagnosis;
using Odyssey.WebAPI.Models.Scoring;
using Odyssey.WebAPI.Services.Diagnosis;
using Odyssey.WebAPI.Services.External;
using static Odyssey.WebAPI.Tests.ServerFixture;

namespace Odyssey.WebAPI.Tests;

[Collection("server")]
public class ScoringAndDiagnosisTests
{
    private readonly ServerFixture _server;

    public ScoringAndDiagnosisTests(ServerFixture server) => _server = server;

    [Fact]
    public async Task In_study_graders_score_through_the_central_ai()
    {
        // OpenAiService is resolved from the root provider, while the diagnosis service below is
        // taken from a created scope.
        var ai = _server.Factory.Services.GetRequiredService<OpenAiService>();

        var korean = await ai.GradeAsync(new GradeKoreanRequest
        {
            Senno = 1,
            Chunks = new() { new() { Eng = "the rabbit", Kor = "The Rabbit" }, new() { Eng = "runs", Kor = "" }, new() { Eng = "fast", Kor = "slow" } }
        });
        Assert.True(korean.Success);
        // Tracing each chunk: "The Rabbit" equals "the rabbit" ignoring case and scores 100. The
        // empty answer scores 0, and "slow" against "fast" scores 0.
        Assert.Equal(new[] { 100, 0, 0 }, korean.Scores);

        var writing = await ai.GradeWritingAsync(new GradeWritingRequest { KorText = "나는 소년이다", EngText = "I am a boy", StudentAnswer = "Yes I am a boy" });
        Assert.Equal(50, writing.Score);

        var grammar = await ai.GradeGrammarAsync(new GradeGrammarRequest { Direction = "고르시오", MainAnswer = "is", ExtraAnswers = new() { "was" }, StudentAnswer = "was" });
        // "was" matches only the extra answer, not the main one, and still scores 100, so extra
        // answers count as references.
        Assert.Equal(100, grammar.Score);

        var meaning = await ai.GradeWordMeaningAsync(new GradeWordMeaningRequest { Word = "apple", AnswerMeaning = "사과", StudentAnswer = "배" });
        Assert.True(meaning.Success);
        // Success is true with a score of 0, so a wrong answer still counts as a completed
        // grading.
        Assert.Equal(0, meaning.Score);
    }

    [Fact]
    public async Task Diagnosis_is_queued_for_the_teacher_and_acknowledged_once()
    {
        var teacher = await _server.TeacherAsync();
        var studentId = await _server.CreateStudentAsync("S-DIAG", teacher);
        // The scope is disposed before the HTTP reads, so the queued rows must already be stored
        // when the triggers return.
        using (var scope = _server.Factory.Services.CreateScope())
        {
            var diagnosis = scope.ServiceProvider.GetRequiredService<IDiagnosisService>();
            // Two triggers for the same student, module and pattern queue two pending rows, one
            // with source CACHE and one with GPT. The assertion sorts the sources, so it does not
            // depend on which result gets which.
            await diagnosis.TriggerDiagnosisAsync(9001, "WORD", studentId, 40, "MEANING", "confuses-synonyms", new List<WrongItemDto> { new() });
            await diagnosis.TriggerDiagnosisAsync(9002, "WORD", studentId, 35, "MEANING", "confuses-synonyms", new List<WrongItemDto>());
        }

        var pending = await JsonAsync(await teacher.GetAsync("/api/diagnosis/pending?academy_code=TEST"));
        var mine = pending.EnumerateArray().Where(p => p.GetProperty("studentId").GetInt32() == studentId).ToList();
        Assert.Equal(new[] { "CACHE", "GPT" }, mine.Select(p => p.GetProperty("source").GetString()).OrderBy(s => s));
        // wrongItems comes back as JSON text. Result 9001's single default item appears as "[{}]".
        Assert.Equal("[{}]", mine.Single(p => p.GetProperty("resultId").GetInt64() == 9001).GetProperty("wrongItems").GetString());

        var byStudent = await JsonAsync(await teacher.GetAsync($"/api/diagnosis/pending/{studentId}"));
        Assert.Equal(2, byStudent.GetArrayLength());

        var pendingId = byStudent[0].GetProperty("pendingId").GetInt64();
        Assert.Equal(HttpStatusCode.OK, (await teacher.PostAsJsonAsync($"/api/diagnosis/{pendingId}/acknowledge", new { teacherId = 1 })).StatusCode);
        // The first acknowledge returns 200 and repeating it returns 404. The student's pending
        // count then drops from 2 to 1.
        Assert.Equal(HttpStatusCode.NotFound, (await teacher.PostAsJsonAsync($"/api/diagnosis/{pendingId}/acknowledge", new { teacherId = 1 })).StatusCode);
        Assert.Equal(1, (await JsonAsync(await teacher.GetAsync($"/api/diagnosis/pending/{studentId}"))).GetArrayLength());
    }
}
