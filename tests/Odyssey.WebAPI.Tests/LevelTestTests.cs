using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Odyssey.WPF.Common.Models.Notification;
using Odyssey.WPF.Common.Models.Realtime;
using Odyssey.WPF.Common.Services.Realtime;
using static Odyssey.WebAPI.Tests.ServerFixture;

namespace Odyssey.WebAPI.Tests;

[Collection("server")]
public class LevelTestTests
{
    private readonly ServerFixture _server;

    public LevelTestTests(ServerFixture server) => _server = server;

    private static object Submission(string code) => new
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
    public async Task Submitted_level_test_is_pushed_to_teachers_and_listed_read_and_deleted()
    {
        var client = _server.Anonymous();
        // The teacher app's realtime client, joined as the app's login does.
        var options = new SignalRConnectionOptions { BaseUrl = _server.BaseUrl, AcademyCode = "TEST", UserType = "teacher", UserCode = "admin" };
        var realtime = new NotificationRealtimeClient(new SignalRConnectionManager(options));
        var pushed = new TaskCompletionSource<NotificationItem>();
        realtime.NotificationReceived += n => pushed.TrySetResult(n);
        await realtime.StartAsync();

        var first = await JsonAsync(await client.PostAsJsonAsync("/api/level-test/submit", Submission("LT-PUSH")));
        var again = await JsonAsync(await client.PostAsJsonAsync("/api/level-test/submit", Submission("LT-PUSH")));
        var submissionId = first.GetProperty("submission_id").GetInt64();
        Assert.Equal(submissionId, again.GetProperty("submission_id").GetInt64());

        var item = await pushed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await realtime.StopAsync();
        Assert.Equal("LEVEL_TEST_COMPLETED", item.Type);
        Assert.False(item.IsRead);
        Assert.Equal(submissionId, JsonDocument.Parse(item.Payload!).RootElement.GetProperty("submissionId").GetInt64());
        var notificationId = item.NotificationId;

        var unread = await JsonAsync(await client.GetAsync("/api/notifications?academyCode=TEST&userType=teacher&userCode=admin"));
        Assert.Contains(unread.EnumerateArray(), n => n.GetProperty("notificationId").GetInt32() == notificationId);

        Assert.True((await client.PatchAsync($"/api/notifications/{notificationId}/read", null)).IsSuccessStatusCode);
        var read = await JsonAsync(await client.GetAsync("/api/notifications?academyCode=TEST&userType=teacher&isRead=true"));
        Assert.True(read.EnumerateArray().Single(n => n.GetProperty("notificationId").GetInt32() == notificationId).GetProperty("isRead").GetBoolean());

        Assert.True((await client.DeleteAsync($"/api/notifications/{notificationId}")).IsSuccessStatusCode);
        var afterDelete = await JsonAsync(await client.GetAsync("/api/notifications?academyCode=TEST&userType=teacher&isRead=true"));
        Assert.DoesNotContain(afterDelete.EnumerateArray(), n => n.GetProperty("notificationId").GetInt32() == notificationId);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/notifications?academyCode=TEST")).StatusCode);
    }

    [Fact]
    public async Task Level_test_answers_are_graded_by_the_central_ai_then_served_from_the_learned_cache()
    {
        var client = _server.Anonymous();
        var word = new { wordId = 501, englishWord = "apple", primaryMeaning = "사과", studentAnswer = "사과" };
        var grammar = new { grammarId = 601, questionType = "SHORT", direction = "빈칸", questionText = "He ___ a boy.", primaryAnswer = "is", studentAnswer = "are" };
        var reading = new { readingId = 701, sentence = "I run.", primaryTranslation = "나는 달린다.", studentAnswer = "나는 달린다." };

        Assert.Equal(100, (await JsonAsync(await client.PostAsJsonAsync("/api/level-test/grade-word", word))).GetProperty("score").GetInt32());
        Assert.Equal(0, (await JsonAsync(await client.PostAsJsonAsync("/api/level-test/grade-grammar", grammar))).GetProperty("score").GetInt32());
        Assert.Equal(100, (await JsonAsync(await client.PostAsJsonAsync("/api/level-test/grade-reading", reading))).GetProperty("score").GetInt32());

        // Same answers against a server whose central AI is unreachable: only the cache can answer.
        using var offline = _server.Factory.WithWebHostBuilder(b => b.UseSetting("CentralAi:BaseUrl", "http://127.0.0.1:9"));
        var cachedClient = offline.CreateClient();
        var cached = await JsonAsync(await cachedClient.PostAsJsonAsync("/api/level-test/grade-word", word));
        Assert.True(cached.GetProperty("success").GetBoolean());
        Assert.Equal(100, cached.GetProperty("score").GetInt32());
        Assert.Equal(0, (await JsonAsync(await cachedClient.PostAsJsonAsync("/api/level-test/grade-grammar", grammar))).GetProperty("score").GetInt32());
        Assert.Equal(100, (await JsonAsync(await cachedClient.PostAsJsonAsync("/api/level-test/grade-reading", reading))).GetProperty("score").GetInt32());

        var miss = await JsonAsync(await cachedClient.PostAsJsonAsync("/api/level-test/grade-word", new { wordId = 502, englishWord = "pear", primaryMeaning = "배", studentAnswer = "배" }));
        Assert.False(miss.GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task Level_test_review_lists_pending_shows_detail_and_confirms_levels()
    {
        var client = _server.Anonymous();
        var id = (await JsonAsync(await client.PostAsJsonAsync("/api/level-test/submit", Submission("LT-REVIEW")))).GetProperty("submission_id").GetInt32();

        // The teacher client reads the final levels as int and the times as DateTime.
        var pending = await JsonAsync(await client.GetAsync("/api/level-test/pending?academyCode=TEST"));
        var item = pending.EnumerateArray().Single(p => p.GetProperty("submissionId").GetInt32() == id);
        Assert.Equal(new DateTime(2026, 12, 14, 10, 30, 0), item.GetProperty("completedAt").GetDateTime());
        Assert.Equal(0, item.GetProperty("readingFinalLevel").GetInt32());

        var detail = await JsonAsync(await client.GetAsync($"/api/level-test/{id}/detail"));
        var header = detail.GetProperty("header");
        Assert.Equal("Park", header.GetProperty("studentName").GetString());
        Assert.Equal(4, header.GetProperty("wordFinalLevel").GetInt32());
        Assert.Equal(0, header.GetProperty("readingFinalLevel").GetInt32());
        Assert.Equal(new DateTime(2026, 12, 14, 10, 0, 0), header.GetProperty("startedAt").GetDateTime());
        var logs = detail.GetProperty("logs").EnumerateArray().ToList();
        logs[0].GetProperty("answeredAt").GetDateTime();
        Assert.True(logs[0].GetProperty("isCorrect").GetBoolean());
        Assert.False(logs[1].GetProperty("isCorrect").GetBoolean());

        var review = await client.PutAsJsonAsync($"/api/level-test/{id}/review", new { wordConfirmedLevel = 4, grammarConfirmedLevel = 3, readingConfirmedLevel = 2 });
        Assert.Equal(HttpStatusCode.OK, review.StatusCode);
        var after = await JsonAsync(await client.GetAsync("/api/level-test/pending?academyCode=TEST"));
        Assert.DoesNotContain(after.EnumerateArray(), p => p.GetProperty("submissionId").GetInt32() == id);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/level-test/999999/detail")).StatusCode);
    }
}
