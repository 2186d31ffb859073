/*
 * Exercises the teacher app's API clients and services, as built by TeacherApp, against the shared
 * server, one test per feature: login, dashboard, classes, students, results, live logs,
 * diagnosis, notifications and academy settings. Most tests start from TeacherApp.LoginAsync and
 * create a student with a code of their own. They then seed results anonymously through
 * PostResultAsync. Where no endpoint makes a state, a test writes to the server's database with
 * ExecuteSqlAsync or calls a server service from a scope of the factory. Because the server is
 * shared across the collection, the assertions find each test's rows by id or code instead of
 * counting everything.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Odyssey.WebAPI.Models.Diagnosis;
using Odyssey.WebAPI.Services.Diagnosis;
using Odyssey.WPF.Common.Models.Notification;
using Odyssey.WPF.Common.Models.Realtime;
using Odyssey.WPF.Common.Services.App;
using Odyssey.WPF.Common.Services.Auth;
using Odyssey.WPF.Common.Services.Database;
using Odyssey.WPF.Teacher.Services.Network.ApiClients;
using Odyssey.WPF.Teacher.Services.Notifications;
using static Odyssey.WebAPI.Tests.ServerFixture;

namespace Odyssey.WebAPI.Tests;

/// <summary>The teacher app's jobs, through its own clients as the view models call them.</summary>
[Collection("server")]
public class TeacherAppTests
{
    private readonly ServerFixture _server;

    public TeacherAppTests(ServerFixture server) => _server = server;

    /// <summary>
    /// The URL is built by appending "result" to the module, so "word" posts to /api/wordresult.
    /// Only the success status is checked. Values read back later, such as final score 50, first
    /// score 40, level 2 and unit 3, come from ResultTests.Body.
    /// </summary>
    private async Task PostResultAsync(string module, int studentId) =>
        Assert.True((await _server.Anonymous().PostAsJsonAsync($"/api/{module}result", ResultTests.Body(module, studentId))).IsSuccessStatusCode);

    [Fact]
    public async Task T1_login_fills_the_session_academy_and_realtime_codes_and_an_unknown_code_is_refused()
    {
        // The app is built by hand instead of through LoginAsync so that a wrong code can be tried
        // first. The data database is still initialized before any login.
        await using var app = new TeacherApp(_server);
        await app.Get<DataDatabaseService>().InitializeAsync();
        var auth = app.Get<ITeacherAuthService>();

        // An unknown code fails with the server's message and leaves the session logged out.
        var wrong = await auth.LoginAsync("T-NONE");
        Assert.False(wrong.Success);
        Assert.Equal("등록되지 않은 코드입니다.", wrong.ErrorMessage);
        Assert.False(app.Get<SessionService>().IsLoggedIn);

        var ok = await auth.LoginAsync("admin");
        Assert.True(ok.Success, ok.ErrorMessage);
        Assert.Equal("admin", ok.Teacher.Role);
        Assert.Equal("admin", app.Get<SessionService>().UserCode);
        Assert.Equal("TEST", app.Get<AcademyContext>().Code);
        var options = app.Get<SignalRConnectionOptions>();
        // The options object is the singleton registered with empty codes, so this tuple shows
        // that login wrote both codes into it.
        Assert.Equal(("TEST", "admin"), (options.AcademyCode, options.UserCode));
    }

    [Fact]
    public async Task T2_dashboard_lists_today_results_and_students_needing_attention()
    {
        await using var app = await TeacherApp.LoginAsync(_server);
        var id = await app.AddStudentAsync("S-T2");
        await PostResultAsync("word", id);

        var dashboard = app.Get<DashboardApiClient>();
        var today = (await dashboard.GetTodayResultsAsync()).Single(r => r.StudentId == id);
        Assert.Equal(("WORD", 50, "Student S-T2"), (today.Module, today.ScoreFinal, today.StudentName));
        var attention = (await dashboard.GetAttentionStudentsAsync()).Single(a => a.StudentId == id);
        // RecentScore is 40, equal to the first score of the posted result, while the today list
        // shows its final score of 50.
        Assert.Equal(40, attention.RecentScore);
        Assert.NotEmpty(attention.LastCompletedAt);
    }

    [Fact]
    public async Task T3_classes_are_created_renamed_reordered_and_deleted_moving_students_to_unassigned()
    {
        await using var app = await TeacherApp.LoginAsync(_server);
        var classes = app.Get<ClassApiClient>();
        // The server names each class with a fixed prefix rather than after the schedule string
        // passed in. The last-schedule check accepts either of the two strings just used.
        var first = (await classes.CreateAsync("135")).Value!;
        var second = (await classes.CreateAsync("24")).Value!;
        Assert.StartsWith("클래스 ", first.Name);
        Assert.False(first.IsSystem);
        Assert.Contains(await classes.GetLastScheduleAsync(), new[] { "135", "24" });

        var id = await app.AddStudentAsync("S-T3");
        Assert.True((await classes.MoveStudentAsync(id, first.ClassId)).IsSuccess);
        // The class's days are changed to 1357 after the student has moved in. The login check
        // below shows every module row of that student now carries those days.
        Assert.True((await classes.UpdateAsync(first.ClassId, "Morning", "1357")).IsSuccess);
        // A class's days reach its students' module rows, which the student app reads at login.
        var login = await JsonAsync(await _server.Anonymous().PostAsJsonAsync("/api/auth/login", new { studentCode = "S-T3" }));
        Assert.All(login.GetProperty("userLocs").EnumerateArray(), l => Assert.Equal("1357", l.GetProperty("scheduleDays").GetString()));
        // The reorder list leaves out the system class, yet GetAllAsync still returns it first,
        // ahead of the reordered pair.
        Assert.True((await classes.ReorderAsync(new[] { second.ClassId, first.ClassId })).IsSuccess);

        var all = await classes.GetAllAsync();
        Assert.True(all[0].IsSystem);
        Assert.Equal("Morning", all.Single(c => c.ClassId == first.ClassId).Name);
        Assert.True(all.FindIndex(c => c.ClassId == second.ClassId) < all.FindIndex(c => c.ClassId == first.ClassId));

        Assert.True((await classes.DeleteAsync(first.ClassId)).IsSuccess);
        var students = await app.Get<StudentApiClient>().GetAllStudentsAsync();
        // After its class is deleted the student belongs to the system class, all[0]. Deleting the
        // system class itself is refused with a message.
        Assert.Equal(all[0].ClassId, students.Single(s => s.StudentId == id).ClassId);
        var system = await classes.DeleteAsync(all[0].ClassId);
        Assert.Equal("시스템 반(미배정)은 삭제할 수 없습니다.", system.Message);
    }

    [Fact]
    public async Task T4_students_are_added_edited_withdrawn_restored_and_their_modules_set()
    {
        await using var app = await TeacherApp.LoginAsync(_server);
        var students = app.Get<StudentApiClient>();
        var id = await app.AddStudentAsync("S-T4");
        await app.AddStudentAsync("S-T4-OTHER");

        // Saving the student's own unchanged code succeeds. Taking another live student's code
        // fails with a message naming that code.
        Assert.True((await students.UpdateStudentAsync(id, "Edited", "S-T4", 4)).IsSuccess);
        var edited = (await students.GetAllStudentsAsync()).Single(s => s.StudentId == id);
        Assert.Equal(("Edited", 4), (edited.Name, edited.Level));
        var duplicate = await students.UpdateStudentAsync(id, "Edited", "S-T4-OTHER", 4);
        Assert.Equal("학생 코드 'S-T4-OTHER' 는 이미 사용 중입니다.", duplicate.Message);

        // Deactivation is soft: the student leaves the active list and shows up among the deleted.
        // Restore can then give a new code and set every module to level 5.
        Assert.True((await students.DeactivateStudentAsync(id)).IsSuccess);
        Assert.DoesNotContain(await students.GetAllStudentsAsync(), s => s.StudentId == id);
        Assert.Contains(await students.GetDeletedStudentsAsync(), s => s.StudentId == id);
        var restored = await students.RestoreStudentAsync(id, "Back", "S-T4-BACK",
            Modules.ToDictionary(m => m, _ => 5), Modules.ToDictionary(m => m, _ => 1));
        Assert.True(restored.IsSuccess, restored.Message);
        Assert.Equal("S-T4-BACK", (await students.GetAllStudentsAsync()).Single(s => s.StudentId == id).StudentCode);

        // Arguments three and four set the level and study flag: GRAMMAR becomes level 7 with
        // study 0. The read back shows homework 0 and pace 1 after a call that names no pace.
        Assert.True((await students.UpdateUserLocAsync(id, "GRAMMAR", 7, 0)).IsSuccess);
        var locs = await students.GetUserLocsAsync(id);
        // There are nine rows, one per entry in Modules. Pace 5 is refused with a range message,
        // and a module with no row fails with a message naming the id and module.
        Assert.Equal(9, locs.Count);
        Assert.Equal(5, locs.Single(l => l.ModuleName == "WORD").CurrentLevel);
        var grammar = locs.Single(l => l.ModuleName == "GRAMMAR");
        Assert.Equal((7, 0, 0, 1), (grammar.CurrentLevel, grammar.IsStudy, grammar.IsHomework, grammar.Pace));
        Assert.Equal("Pace 는 1~4 사이여야 합니다.", (await students.UpdateUserLocAsync(id, "WORD", 1, 1, pace: 5)).Message);
        Assert.Equal($"학생 id={id} 의 모듈 'DANCE' 행이 없습니다.", (await students.UpdateUserLocAsync(id, "DANCE", 1, 1)).Message);
    }

    [Fact]
    public async Task T5_workspace_reads_the_recorded_result_the_module_rows_and_word_mastery()
    {
        await using var app = await TeacherApp.LoginAsync(_server);
        var id = await app.AddStudentAsync("S-T5");
        await PostResultAsync("word", id);

        // Assert.Single requires that this student has exactly one word result within the limit of
        // 50.
        var result = Assert.Single(await app.Get<ResultsApiClient>().GetWordResultsAsync(id, limit: 50));
        Assert.Equal((2, 3, 50, 40), (result.Level, result.UnitNo, result.ScoreFinal, result.ScoreFirst));
        Assert.Equal("STUDY", result.SessionType);

        var progress = app.Get<ProgressApiClient>();
        Assert.Equal(9, (await progress.GetAllUserLocsAsync(id)).Count);
        Assert.Equal(3, (await progress.GetWordUserLocAsync(id))!.CurrentLevel);

        var mastery = await app.Get<MasteryApiClient>().GetWordMasteryAsync(id);
        // Mastery is read at levels 0 to 4. Only index 2 holds 1, the same index as the result's
        // level 2.
        Assert.Equal(new[] { 0, 0, 1, 0, 0 }, Enumerable.Range(0, 5).Select(level => mastery[level]));
    }

    [Fact]
    public async Task T6_live_results_list_each_module_and_its_logs_as_the_detail_panel_reads_them()
    {
        await using var app = await TeacherApp.LoginAsync(_server);
        var id = await app.AddStudentAsync("S-T6");
        // Seven modules are posted. PHONICS and READING2 get no result, so they are absent from
        // the key check below.
        foreach (var module in new[] { "word", "grammar", "syntax", "reading", "speaking", "listening", "writing" })
            await PostResultAsync(module, id);

        var live = app.Get<LiveResultsApiClient>();
        var mine = (await live.GetAllRecentResultsAsync(50)).Where(r => r.StudentId == id).ToList();
        Assert.All(mine, r => Assert.NotEmpty(r.ClassName));
        // ToDictionary throws on a repeated module, so this line also proves that the student has
        // one recent result per module.
        var ids = mine.ToDictionary(r => r.Module, r => r.ResultId);
        Assert.Equal(new[] { "GRAMMAR", "LISTENING", "READING", "SPEAKING", "SYNTAX", "WORD", "WRITING" }, ids.Keys.Order());

        // Sorted, false comes before true. Each posted body's logs hold one wrong and one right
        // answer, and each module is checked after ordering. Speaking needs a bool? array, and
        // writing reports its flags as 0 and 1 plus one speak log with a match rate of 95.
        var rightAndWrong = new[] { false, true };
        Assert.Equal(rightAndWrong, (await live.GetWordLogsByResultIdAsync(ids["WORD"])).Select(l => l.IsCorrect).Order());
        Assert.Equal(rightAndWrong, (await live.GetGrammarLogsByResultIdAsync(ids["GRAMMAR"])).Select(l => l.IsCorrect).Order());
        var syntax = await live.GetSyntaxLogDetailsByResultIdAsync(ids["SYNTAX"]);
        Assert.Equal(rightAndWrong, syntax.Select(l => Assert.Single(l.Chunks).KorCorrect).Order());
        var reading = await live.GetReadingLogDetailsByResultIdAsync(ids["READING"]);
        Assert.Equal(rightAndWrong, reading.Select(l => l.IsCorrect).Order());
        Assert.All(reading, l => Assert.Equal("GPT_1", Assert.Single(l.Chunks).GradeStep));
        Assert.Equal(new bool?[] { false, true }, (await live.GetSpeakingLogsByResultIdAsync(ids["SPEAKING"])).Select(l => l.IsCorrect).Order());
        Assert.Equal(rightAndWrong, (await live.GetListeningLogsByResultIdAsync(ids["LISTENING"])).Select(l => l.IsCorrect).Order());
        var (writeLogs, speakLogs) = await live.GetWritingLogsByResultIdAsync(ids["WRITING"]);
        Assert.Equal(new[] { 0, 1 }, writeLogs.Select(l => l.IsCorrect).Order());
        Assert.Equal(95, Assert.Single(speakLogs).MatchRate);
    }

    [Fact]
    public async Task T7_diagnosis_page_reads_cards_today_modules_and_pending_rows()
    {
        await using var app = await TeacherApp.LoginAsync(_server);
        var id = await app.AddStudentAsync("S-T7");
        await PostResultAsync("word", id);
        await _server.ExecuteSqlAsync("UPDATE DATA_USER_LOC SET schedule_days = '1234567' WHERE student_id = @id", new { id });
        // IDiagnosisService is resolved from a scope of the server's own provider, and the using
        // disposes that scope after the call. Result id 9701 and score 40 are read back from the
        // pending row below, with 9701L matching its long ResultId.
        using (var scope = _server.Factory.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IDiagnosisService>()
                .TriggerDiagnosisAsync(9701, "WORD", id, 40, "MEANING", "T7-pattern", new List<WrongItemDto>());

        var diagnosis = app.Get<DiagnosisApiClient>();
        Assert.True((await diagnosis.GetStudentsWithCardAsync("TEST")).Single(c => c.StudentId == id).ClassId > 0);
        var modules = await diagnosis.GetTodayModulesAsync(id);
        var word = modules.Single(m => m.Module == "WORD");
        // WORD reports best score 50, level 2 and unit 3 from the posted result. READING, with
        // nothing posted, reports NotStarted.
        Assert.Equal((50, 2, 3), (word.BestScore, word.Level, word.UnitNo));
        Assert.Equal("NotStarted", modules.Single(m => m.Module == "READING").Status);
        var pending = (await diagnosis.GetPendingForAcademyAsync("TEST")).Single(p => p.StudentId == id);
        Assert.Equal((9701L, 40, "Student S-T7"), (pending.ResultId, pending.Score, pending.StudentName));
        // The student's own pending list holds exactly one row, the same one the academy list
        // returned.
        Assert.Equal(pending.PendingId, Assert.Single(await diagnosis.GetPendingForStudentAsync(id)).PendingId);
    }

    [Fact]
    public async Task T8_a_submitted_level_test_reaches_the_notification_center_and_is_reviewed()
    {
        await using var app = await TeacherApp.LoginAsync(_server);
        var center = app.Get<NotificationCenterService>();
        NotificationItem? added = null;
        // The ??= keeps the first notification raised, so later ones do not overwrite it.
        center.NotificationAdded += n => added ??= n;

        var submitted = await JsonAsync(await _server.Anonymous().PostAsJsonAsync("/api/level-test/submit", LevelTestTests.Submission("LT-T8")));
        var submissionId = submitted.GetProperty("submission_id").GetInt32();
        // A second identical submission returns the same submission_id instead of creating
        // another.
        var again = await JsonAsync(await _server.Anonymous().PostAsJsonAsync("/api/level-test/submit", LevelTestTests.Submission("LT-T8")));
        Assert.Equal(submissionId, again.GetProperty("submission_id").GetInt32());
        // The sound plays after the item is listed and handed on.
        await app.Sound.Played.WaitAsync(TimeSpan.FromSeconds(10));
        var item = added!;
        Assert.Equal("LEVEL_TEST_COMPLETED", item.Type);
        Assert.Equal(submissionId, JsonDocument.Parse(item.Payload!).RootElement.GetProperty("submissionId").GetInt32());

        var notifications = app.Get<NotificationApiClient>();
        // The unread count is taken before marking. Marking lowers it by one, and the server then
        // lists the item among the read. Deleting removes it from both the local snapshot and the
        // server's list.
        var unread = center.UnreadCount;
        await center.MarkAsReadAsync(item.NotificationId);
        Assert.Equal(unread - 1, center.UnreadCount);
        Assert.Contains(await notifications.GetPendingAsync("TEST", "teacher", "admin", isRead: true), n => n.NotificationId == item.NotificationId);
        await center.DeleteAsync(item.NotificationId);
        Assert.DoesNotContain(center.GetSnapshot(), n => n.NotificationId == item.NotificationId);
        Assert.DoesNotContain(await notifications.GetPendingAsync("TEST", "teacher", "admin", isRead: true), n => n.NotificationId == item.NotificationId);

        var review = app.Get<LevelTestReviewApiClient>();
        var detail = await review.GetDetailAsync(submissionId);
        // The header and logs come from LevelTestTests.Submission. Once reviewed, the submission
        // leaves the pending list, and an unknown id returns a message naming that id.
        Assert.Equal(("Park", 4, 0), (detail.Header.StudentName, detail.Header.WordFinalLevel, detail.Header.ReadingFinalLevel));
        Assert.Equal(new DateTime(2026, 12, 14, 10, 30, 0), detail.Header.CompletedAt);
        Assert.Equal(new[] { true, false }, detail.Logs.Select(l => l.IsCorrect));
        Assert.True((await review.SubmitReviewAsync(submissionId, 4, 3, 2)).IsSuccess);
        Assert.DoesNotContain(await review.GetPendingAsync(), p => p.SubmissionId == submissionId);
        Assert.Equal("submissionId=999999 not found", (await review.SubmitReviewAsync(999999, 1, 1, 1)).Message);
    }

    [Fact]
    public async Task T8_a_notification_pushed_while_the_center_loads_its_list_is_kept()
    {
        // RunContinuationsAsynchronously keeps TrySetResult in the event handler from running the
        // waiting step inline on the thread that raises the event.
        var pushed = new TaskCompletionSource<NotificationItem>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The wrapper submits a level test after the server has answered the center's list
        // request, then waits for the push, all before the app reads that reply. The push
        // therefore arrives while the load is in flight, and the test checks that the loaded list
        // does not drop it.
        await using var app = new TeacherApp(_server, api => new TeacherApp.StepAfterNotificationList(api, async () =>
        {
            await _server.Anonymous().PostAsJsonAsync("/api/level-test/submit", LevelTestTests.Submission("LT-T8-LOAD"));
            await pushed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }));
        var center = app.Get<NotificationCenterService>();
        // The handler is attached before login, so a push that arrives during login is still
        // caught.
        center.NotificationAdded += n => pushed.TrySetResult(n);
        await app.Get<DataDatabaseService>().InitializeAsync();
        Assert.True((await app.Get<ITeacherAuthService>().LoginAsync("admin")).Success);

        var item = await pushed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains(center.GetSnapshot(), n => n.NotificationId == item.NotificationId);
    }

    [Fact]
    public async Task T9_academy_settings_are_read_and_saved()
    {
        await using var app = await TeacherApp.LoginAsync(_server);
        var academy = app.Get<AcademyApiClient>();
        var settings = (await academy.GetSettingsAsync())!;
        Assert.Equal("TEST", settings.AcademyCode);

        settings.AcademyName = "Odyssey Teacher";
        settings.DailyWordCount = 25;
        settings.WeeklyClassCount = 3;
        // AcademyName, DailyWordCount and WeeklyClassCount are changed on the object just read,
        // saved, and then read back fresh to compare.
        Assert.True((await academy.UpdateSettingsAsync(settings)).IsSuccess);
        var back = (await academy.GetSettingsAsync())!;
        Assert.Equal(("Odyssey Teacher", 25, 3), (back.AcademyName, back.DailyWordCount, back.WeeklyClassCount));

        back.WeeklyClassCount = -1;
        // A negative weekly class count is refused, and the message comes from the update result
        // rather than from an exception.
        Assert.Equal("WeeklyClassCount 는 0 이상이어야 합니다.", (await academy.UpdateSettingsAsync(back)).Message);
    }
}
