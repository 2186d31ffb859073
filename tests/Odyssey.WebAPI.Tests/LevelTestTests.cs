/*
 * Checks that the level-test grading endpoints score word, grammar and reading answers and then
 * serve those scores again. The same requests are replayed against a second host built from the
 * fixture's factory with the grading address overridden. That host must return identical scores,
 * while a word never graded before reports success false.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using static Odyssey.WebAPI.Tests.ServerFixture;

namespace Odyssey.WebAPI.Tests;

[Collection("server")]
public class LevelTestTests
{
    private readonly ServerFixture _server;

    public LevelTestTests(ServerFixture server) => _server = server;

    /// <summary>
    /// Builds a level-test submission body with one word log and one grammar log. The reading final
    /// level is sent as an explicit JSON null, and startedAt and completedAt use different
    /// date-time layouts, one with a T separator and one with a space.
    /// </summary>
    internal static object Submission(string code) => new
    {
        academyCode = "TEST", submissionCode = code, studentName = "Park", grade = "M1",
        studyPeriod = "1y", selfLevel = "mid", startLevel = 3,
        wordFinalLevel = 4, grammarFinalLevel = 3, readingFinalLevel = (int?)null,
        startedAt = "2026-12-14T10:00:00", completedAt = "2026-12-14 10:30:00",
        logs = new object[]
        {
            new { phase = "WORD", level = 3, batchNo = 1, questionId = 11, studentAnswer = "사과", isCorrect = true, timeSpentSec = 4, answeredAt = "2026-12-14T10:01:00" },
            new { phase = "GRAMMAR", level = 3, batchNo = 1, questionId = 21, studentAnswer = "is", isCorrect = false, timeSpentSec = 9, answeredAt = "2026-12-14T10:10:00" }
        }
    };

    [Fact]
    public async Task Level_test_answers_are_graded_by_the_central_ai_then_served_from_the_learned_cache()
    {
        var client = _server.Anonymous();
        var word = new { wordId = 501, englishWord = "apple", primaryMeaning = "사과", studentAnswer = "사과" };
        var grammar = new { grammarId = 601, questionType = "SHORT", direction = "빈칸", questionText = "He ___ a boy.", primaryAnswer = "is", studentAnswer = "are" };
        var reading = new { readingId = 701, sentence = "I run.", primaryTranslation = "나는 달린다.", studentAnswer = "나는 달린다." };

        // The expected scores follow exact matching. The word and reading answers equal their
        // reference texts and score 100, while the grammar answer "are" differs from "is" and
        // scores 0.
        Assert.Equal(100, (await JsonAsync(await client.PostAsJsonAsync("/api/level-test/grade-word", word))).GetProperty("score").GetInt32());
        Assert.Equal(0, (await JsonAsync(await client.PostAsJsonAsync("/api/level-test/grade-grammar", grammar))).GetProperty("score").GetInt32());
        Assert.Equal(100, (await JsonAsync(await client.PostAsJsonAsync("/api/level-test/grade-reading", reading))).GetProperty("score").GetInt32());

        // Same answers against a server whose central AI is unreachable: only the cache can answer.
        using var offline = _server.Factory.WithWebHostBuilder(b => b.UseSetting("CentralAi:BaseUrl", "http://127.0.0.1:9"));
        // WithWebHostBuilder creates a separate host that differs only in the CentralAi:BaseUrl
        // setting, and the using disposes it at the end of the test. Any score it returns for the
        // earlier answers must come from what the first calls stored.
        var cachedClient = offline.CreateClient();
        var cached = await JsonAsync(await cachedClient.PostAsJsonAsync("/api/level-test/grade-word", word));
        Assert.True(cached.GetProperty("success").GetBoolean());
        Assert.Equal(100, cached.GetProperty("score").GetInt32());
        Assert.Equal(0, (await JsonAsync(await cachedClient.PostAsJsonAsync("/api/level-test/grade-grammar", grammar))).GetProperty("score").GetInt32());
        Assert.Equal(100, (await JsonAsync(await cachedClient.PostAsJsonAsync("/api/level-test/grade-reading", reading))).GetProperty("score").GetInt32());

        // Word 502 was never graded through the reachable host, so nothing is stored for it and
        // the reply reports failure instead of a score.
        var miss = await JsonAsync(await cachedClient.PostAsJsonAsync("/api/level-test/grade-word", new { wordId = 502, englishWord = "pear", primaryMeaning = "배", studentAnswer = "배" }));
        Assert.False(miss.GetProperty("success").GetBoolean());
    }
}
