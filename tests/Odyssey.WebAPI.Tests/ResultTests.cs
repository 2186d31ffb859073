/*
 * Posts study results for seven modules and reads them back, then checks the teacher-facing views
 * built from those results and the learning-session lifecycle. Body builds each module's request
 * with one correct and one wrong log item. Correctness pulls the isCorrect flags out of whatever
 * shape that module's log endpoint returns. Every test creates its own students with distinct
 * codes in the shared database, so each read filters by studentId.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using static Odyssey.WebAPI.Tests.ServerFixture;

namespace Odyssey.WebAPI.Tests;

[Collection("server")]
public class ResultTests
{
    /// <summary>
    /// Formatted once when the type initializes and reused for every completedAt and answeredAt.
    /// This lets the reading check compare the stored value back as the identical string.
    /// </summary>
    private static readonly string Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    private readonly ServerFixture _server;

    public ResultTests(ServerFixture server) => _server = server;

    /// <summary>A result body for the module, with one right and one wrong log item.</summary>
    internal static object Body(string module, int s) => module switch
    {
        "word" => new
        {
            studentId = s, level = 2, unitNo = 3, totalCount = 2, correctCount = 1, scoreFinal = 50, scoreFirst = 40,
            sessionType = "STUDY", completedAt = Now, inning = 1,
            logs = new[] { 1, 0 }.Select(c => new { studentId = s, wordId = 10 + c, questionType = "MEANING", correctAnswer = "a", studentAnswer = c == 1 ? "a" : "b", isCorrect = c, score = c * 100, isNewWord = 1, examStep = 1, answeredAt = Now }),
            statuses = new[] { new { studentId = s, wordId = 11, masteryLevel = 2, wrongCount = 0, correctStreak = 1, totalExposedCount = 1, inErrorPool = 0, errorWeight = 0, finalExposed = 0, nextReviewDate = Now } }
        },
        "grammar" => new
        {
            studentId = s, unitNo = 3, scoreFirst = 50, scoreFinal = 50, totalCount = 2, correctCount = 1, completedAt = Now,
            logs = new[] { 1, 0 }.Select(c => new { studentId = s, grammarId = 20 + c, examStep = 1, isCorrect = c, studentAnswer = "is", answeredAt = Now }),
            masteries = new[] { new { studentId = s, tagCode = "BE", mastery = 2, nextReviewUnit = 5 } }
        },
        "syntax" => new
        {
            studentId = s, unitNo = 3, scoreFirst = 50, scoreFinal = 50, totalCount = 2, correctCount = 1, completedAt = Now,
            logs = new[] { 1, 0 }.Select(c => new
            {
                studentId = s, sentenceId = 30 + c, listType = "-", stepType = 1, tagCode = "S1", isCorrect = c,
                syntaxScore = c * 1.0, korScore = c * 1.0, sentenceScore = c * 1.0, answeredAt = Now,
                chunks = new[] { new { chunkIdx = 0, chunkCode = "S", studentChunkWords = "I", syntaxCorrect = c, studentKorInput = "나는", korCorrect = c, korScore = c * 100.0, gradeStep = "CACHE", answeredAt = Now } }
            }),
            masteries = new[] { new { studentId = s, tagCode = "S1", mastery = 1, nextReviewUnit = 4 } }
        },
        "reading" => new
        {
            studentId = s, courseId = 1, unitNo = 3, step1Score = 80, scoreFinal = 50, completedAt = Now,
            logs = new[] { 1, 0 }.Select(c => new
            {
                stepType = "KOR_EXAM", itemId = 40 + c, studentInput = "x", isCorrect = c, score = c * 100.0, answeredAt = Now,
                chunks = new[] { new { chunkIdx = 0, chunkCode = "S", korCorrect = c, korScore = c * 100.0, gradeStep = "GPT_1", answeredAt = Now } }
            })
        },
        "speaking" => new
        {
            studentId = s, unitNo = 3, level = 2, step1Count = 2, step2Count = 2, step3Total = 2, step3Correct = 1, scoreFinal = 50,
            startedAt = Now, completedAt = Now,
            logs = new[] { 1, 0 }.Select(c => new { sentenceId = 50 + c, step = "step3", recognizedText = "hi", matchRate = c * 90, isCorrect = c, answeredAt = Now })
        },
        "listening" => new
        {
            studentId = s, unitNo = 3, step1Passed = 1, totalCount = 2, correctCount = 1, scoreFirst = 50, scoreFinal = 50, startedAt = Now, completedAt = Now,
            testLogs = new[] { 1, 0 }.Select(c => new { studentId = s, listId = 1, queNo = 2 - c, examStep = 1, studentAnswer = "a", isCorrect = c, answeredAt = Now }),
            dictationLogs = new[] { new { studentId = s, sentenceId = 61, attemptCount = 2, isCorrect = 0, studentInput = "hello", answeredAt = Now } }
        },
        _ => new
        {
            studentId = s, unitNo = 3, step1Passed = 1, writeTotalCount = 2, writeCorrectCount = 1, writeScoreFirst = 50, writeScoreFinal = 50,
            speakTotalCount = 1, speakCorrectCount = 1, speakScoreFinal = 100, startedAt = Now, completedAt = Now,
            writeLogs = new[] { 1, 0 }.Select(c => new { studentId = s, sentenceId = 70 + c, examStep = 1, studentAnswer = "I am", isCorrect = c, score = c * 100, gradingSource = "ORIGIN", answeredAt = Now }),
            speakLogs = new[] { new { studentId = s, sentenceId = 70, examStep = 2, recognizedText = "I am", matchRate = 95, isCorrect = 1, score = 100, answeredAt = Now } }
        }
    };

    /// <summary>
    /// The listening and writing log endpoints return an object with named arrays, so testLogs and
    /// writeLogs are read from it. Every other module returns the log array directly. "writing"
    /// matches the fallback branch of Body.
    /// </summary>
    private static IEnumerable<int> Correctness(JsonElement logs, string module) => module switch
    {
        "listening" => logs.GetProperty("testLogs").EnumerateArray().Select(l => l.GetProperty("isCorrect").GetInt32()),
        "writing" => logs.GetProperty("writeLogs").EnumerateArray().Select(l => l.GetProperty("isCorrect").GetInt32()),
        _ => logs.EnumerateArray().Select(l => l.GetProperty("isCorrect").GetInt32())
    };

    /// <summary>
    /// Each module name is spliced into "/api/{module}result" for the post and the list, and into
    /// "/api/{module}results/{id}/logs" for the logs.
    /// </summary>
    [Theory]
    [InlineData("word")]
    [InlineData("grammar")]
    [InlineData("syntax")]
    [InlineData("reading")]
    [InlineData("speaking")]
    [InlineData("listening")]
    [InlineData("writing")]
    public async Task A_study_result_is_recorded_and_read_back_with_its_logs(string module)
    {
        var client = _server.Anonymous();
        // The per-module code, for example "S-RES-word", keeps the seven runs from colliding in
        // the shared database. It also guarantees exactly one result for the read below.
        var studentId = await _server.CreateStudentAsync("S-RES-" + module);

        var posted = await client.PostAsJsonAsync($"/api/{module}result", Body(module, studentId));
        Assert.Equal(HttpStatusCode.OK, posted.StatusCode);

        var results = await JsonAsync(await client.GetAsync($"/api/{module}result/{studentId}"));
        Assert.Equal(1, results.GetArrayLength());
        // The result id is looked up in the recent-results feed, so this student's row has to be
        // among the 500 returned. Single throws if it is missing.
        var resultId = (await JsonAsync(await _server.Anonymous().GetAsync("/api/results/recent?limit=500")))
            .EnumerateArray().Single(r => r.GetProperty("studentId").GetInt32() == studentId).GetProperty("resultId").GetInt64();

        var logs = await JsonAsync(await client.GetAsync($"/api/{module}results/{resultId}/logs"));
        // Sorting the flags makes the check independent of the order the server returns logs. The
        // sequence {0, 1} means both the right item and the wrong item were stored.
        Assert.Equal(new[] { 0, 1 }, Correctness(logs, module).OrderBy(c => c));
        // Only reading logs are compared to Now, which checks that answeredAt goes in and comes
        // out as the same "yyyy-MM-dd HH:mm:ss" text.
        if (module == "reading")
            Assert.All(logs.EnumerateArray(), l => Assert.Equal(Now, l.GetProperty("answeredAt").GetString()));

        // Student 999999 is assumed not to exist, and every module must answer 404 for it.
        var unknown = await client.PostAsJsonAsync($"/api/{module}result", Body(module, 999999));
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task Live_view_history_and_diagnosis_board_show_a_recorded_result()
    {
        var teacher = await _server.TeacherAsync();
        var studentId = await _server.CreateStudentAsync("S-LIVE", teacher);
        await _server.Anonymous().PostAsJsonAsync("/api/wordresult", Body("word", studentId));
        await _server.Anonymous().PostAsJsonAsync("/api/grammarresult", Body("grammar", studentId));
        await _server.Anonymous().PostAsJsonAsync("/api/syntaxresult", Body("syntax", studentId));

        var recent = await JsonAsync(await teacher.GetAsync("/api/results/recent"));
        var mine = recent.EnumerateArray().Where(r => r.GetProperty("studentId").GetInt32() == studentId).ToList();
        // Three posts give three recent entries with uppercase module names. Sorting them removes
        // any dependence on feed order.
        Assert.Equal(new[] { "GRAMMAR", "SYNTAX", "WORD" }, mine.Select(r => r.GetProperty("module").GetString()).OrderBy(m => m));
        // All three entries carry the same student name, so taking the first one is enough.
        Assert.Equal("Student S-LIVE", mine[0].GetProperty("studentName").GetString());
        var today = await JsonAsync(await teacher.GetAsync("/api/results/today"));
        Assert.Contains(today.EnumerateArray(), r => r.GetProperty("studentId").GetInt32() == studentId);
        var attention = await JsonAsync(await teacher.GetAsync("/api/results/attention"));
        // The value 40 is the word body's scoreFirst. The grammar and syntax bodies send 50 for
        // both scores, so 40 can only come from the word result.
        Assert.Equal(40, attention.EnumerateArray().Single(a => a.GetProperty("studentId").GetInt32() == studentId).GetProperty("recentScore").GetInt32());

        Assert.Equal(1, (await JsonAsync(await teacher.GetAsync($"/api/students/{studentId}/wordresults"))).GetArrayLength());
        Assert.Equal(1, (await JsonAsync(await teacher.GetAsync($"/api/students/{studentId}/grammarresults"))).GetArrayLength());
        Assert.Equal(1, (await JsonAsync(await teacher.GetAsync($"/api/students/{studentId}/syntaxresults"))).GetArrayLength());
        var mastery = await JsonAsync(await teacher.GetAsync($"/api/students/{studentId}/mastery/word"));
        // The word body's single status row has masteryLevel 2, so the count of words at mastery 2
        // is 1.
        Assert.Equal(1, mastery.GetProperty("mastery2").GetInt32());

        var cards = await JsonAsync(await teacher.GetAsync("/api/diagnosis/students-with-card?academy_code=TEST"));
        Assert.True(cards.EnumerateArray().Single(c => c.GetProperty("studentId").GetInt32() == studentId).GetProperty("classId").GetInt32() > 0);
        // schedule_days is overwritten in the database before today's modules are read. The module
        // assertions below therefore rest on this value and not on how the student was created.
        await _server.ExecuteSqlAsync("UPDATE DATA_USER_LOC SET schedule_days = '1234567' WHERE student_id = @studentId", new { studentId });
        var modules = await JsonAsync(await teacher.GetAsync($"/api/diagnosis/today-modules/{studentId}"));
        var word = modules.EnumerateArray().Single(m => m.GetProperty("module").GetString() == "WORD");
        // The value 50 is the word body's scoreFinal, which is higher than its scoreFirst of 40.
        Assert.Equal(50, word.GetProperty("bestScore").GetInt32());
        var reading = modules.EnumerateArray().Single(m => m.GetProperty("module").GetString() == "READING");
        // No reading result was posted for this student, so reading reports NotStarted at level 0.
        Assert.Equal("NotStarted", reading.GetProperty("status").GetString());
        Assert.Equal(0, reading.GetProperty("level").GetInt32());
    }

    [Fact]
    public async Task A_learning_session_starts_supersedes_the_open_one_and_ends_only_for_its_owner()
    {
        var id = await _server.CreateStudentAsync("S-SESSION");
        // The second student exists only so that this login's token can be used against someone
        // else's id.
        var other = await _server.CreateStudentAsync("S-SESSION2");
        var student = _server.Anonymous();
        var login = await JsonAsync(await student.PostAsJsonAsync("/api/auth/login", new { studentCode = "S-SESSION" }));
        // The bearer token from the login is attached to every later request made with this
        // client.
        student.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("authToken").GetString());

        var start = new { academyCode = "TEST", studentId = id, moduleName = "WORD" };
        var first = (await JsonAsync(await student.PostAsJsonAsync("/api/learning-session/start", start))).GetProperty("sessionId").GetInt64();
        var second = (await JsonAsync(await student.PostAsJsonAsync("/api/learning-session/start", start))).GetProperty("sessionId").GetInt64();
        // Starting again with the same body yields a new session id. The first session then
        // reports alreadyEnded, so the second start closed it.
        Assert.NotEqual(first, second);

        var superseded = await JsonAsync(await student.PostAsJsonAsync($"/api/learning-session/{first}/end", new { endReason = "completed" }));
        Assert.True(superseded.GetProperty("alreadyEnded").GetBoolean());
        var ended = await JsonAsync(await student.PostAsJsonAsync($"/api/learning-session/{second}/end", new { endReason = "completed" }));
        // A normal end omits alreadyEnded entirely instead of sending false, which is why the
        // absence of the property is tested.
        Assert.False(ended.TryGetProperty("alreadyEnded", out _));

        var foreign = await student.PostAsJsonAsync("/api/learning-session/start", new { academyCode = "TEST", studentId = other, moduleName = "WORD" });
        Assert.Equal(HttpStatusCode.Forbidden, foreign.StatusCode);
        // The unknown endReason "bored" gets 400 even though the second session has already ended,
        // so the reason is validated before any already-ended reply.
        Assert.Equal(HttpStatusCode.BadRequest, (await student.PostAsJsonAsync($"/api/learning-session/{second}/end", new { endReason = "bored" })).StatusCode);
    }
}
