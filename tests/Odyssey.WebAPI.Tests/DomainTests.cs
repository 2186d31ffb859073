using System.Net;
using System.Net.Http.Json;
using static Odyssey.WebAPI.Tests.ServerFixture;

namespace Odyssey.WebAPI.Tests;

[Collection("server")]
public class DomainTests
{
    private readonly ServerFixture _server;

    public DomainTests(ServerFixture server) => _server = server;

    [Fact]
    public async Task Teacher_login_issues_a_token_and_refuses_an_inactive_teacher()
    {
        var admin = await _server.TeacherAsync();
        await admin.PostAsJsonAsync("/api/teachers", new { academyCode = "TEST", teacherCode = "T-OFF", name = "Off" });
        await _server.ExecuteSqlAsync("UPDATE DATA_TEACHER_INFO SET is_active = 0 WHERE teacher_code = 'T-OFF'");
        var client = _server.Anonymous();

        var ok = await JsonAsync(await client.PostAsJsonAsync("/api/teacher/auth/login", new { teacherCode = "admin" }));
        Assert.Equal("admin", ok.GetProperty("role").GetString());
        Assert.True(ok.GetProperty("isActive").GetBoolean());

        var inactive = await client.PostAsJsonAsync("/api/teacher/auth/login", new { teacherCode = "T-OFF" });
        Assert.Equal(HttpStatusCode.Unauthorized, inactive.StatusCode);
        var unknown = await client.PostAsJsonAsync("/api/teacher/auth/login", new { teacherCode = "T-NONE" });
        Assert.Equal(HttpStatusCode.Unauthorized, unknown.StatusCode);
    }

    [Fact]
    public async Task Academy_settings_are_saved_and_read_back()
    {
        var client = await _server.TeacherAsync();
        var settings = await JsonAsync(await client.GetAsync("/api/academy/settings"));
        Assert.Equal("TEST", settings.GetProperty("academyCode").GetString());

        var put = await client.PutAsJsonAsync("/api/academy/settings", new
        {
            academyCode = "TEST", academyName = "Odyssey Test", miniServerIp = (string?)null,
            dailyWordCount = 25, attentionScoreThreshold = 55, weeklyClassCount = 3
        });
        Assert.Equal(HttpStatusCode.NoContent, put.StatusCode);

        var back = await JsonAsync(await client.GetAsync("/api/academy/settings"));
        Assert.Equal("Odyssey Test", back.GetProperty("academyName").GetString());
        Assert.Equal(25, back.GetProperty("dailyWordCount").GetInt32());
        Assert.Equal(3, back.GetProperty("weeklyClassCount").GetInt32());

        var bad = await client.PutAsJsonAsync("/api/academy/settings", new { academyCode = "TEST", academyName = "x", weeklyClassCount = -1 });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    [Fact]
    public async Task Teacher_accounts_are_created_and_read_back()
    {
        var client = await _server.TeacherAsync();
        var created = await client.PostAsJsonAsync("/api/teachers", new { academyCode = "TEST", teacherCode = "T-NEW", name = "Kim" });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);

        var back = await JsonAsync(await client.GetAsync("/api/teachers/T-NEW"));
        Assert.Equal("teacher", back.GetProperty("role").GetString());
        Assert.True(back.GetProperty("isActive").GetBoolean());
        var all = await JsonAsync(await client.GetAsync("/api/teachers"));
        Assert.Contains(all.EnumerateArray(), t => t.GetProperty("teacherCode").GetString() == "T-NEW");

        var dup = await client.PostAsJsonAsync("/api/teachers", new { academyCode = "TEST", teacherCode = "T-NEW", name = "Kim" });
        Assert.Equal(HttpStatusCode.Conflict, dup.StatusCode);
        var badRole = await client.PostAsJsonAsync("/api/teachers", new { academyCode = "TEST", teacherCode = "T-X", name = "X", role = "owner" });
        Assert.Equal(HttpStatusCode.BadRequest, badRole.StatusCode);
    }

    [Fact]
    public async Task Classes_are_created_renamed_reordered_and_deleted_moving_students_to_unassigned()
    {
        var client = await _server.TeacherAsync();
        var first = await JsonAsync(await client.PostAsJsonAsync("/api/classes", new { scheduleDays = "135" }));
        var second = await JsonAsync(await client.PostAsJsonAsync("/api/classes", new { scheduleDays = "24" }));
        int firstId = first.GetProperty("classId").GetInt32(), secondId = second.GetProperty("classId").GetInt32();
        Assert.StartsWith("클래스 ", first.GetProperty("name").GetString());
        Assert.Equal(0, first.GetProperty("isSystem").GetInt32());

        var last = await JsonAsync(await client.GetAsync("/api/classes/last-schedule"));
        Assert.Contains(last.GetProperty("scheduleDays").GetString(), new[] { "135", "24" });

        var studentId = await _server.CreateStudentAsync("S-CLASS", client);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync($"/api/students/{studentId}/class", new { classId = firstId })).StatusCode);

        var rename = await client.PutAsJsonAsync($"/api/classes/{firstId}", new { name = "Morning", scheduleDays = "1357" });
        Assert.Equal(HttpStatusCode.NoContent, rename.StatusCode);
        var login = await JsonAsync(await client.PostAsJsonAsync("/api/auth/login", new { studentCode = "S-CLASS" }));
        Assert.All(login.GetProperty("userLocs").EnumerateArray(), l => Assert.Equal("1357", l.GetProperty("scheduleDays").GetString()));

        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync("/api/classes/reorder", new { orderedClassIds = new[] { secondId, firstId } })).StatusCode);
        var classes = (await JsonAsync(await client.GetAsync("/api/classes"))).EnumerateArray().ToList();
        Assert.Equal(1, classes[0].GetProperty("isSystem").GetInt32());
        Assert.True(classes.FindIndex(c => c.GetProperty("classId").GetInt32() == secondId)
                  < classes.FindIndex(c => c.GetProperty("classId").GetInt32() == firstId));
        Assert.Equal(1, classes.Single(c => c.GetProperty("classId").GetInt32() == firstId).GetProperty("studentCount").GetInt32());

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/classes/{firstId}")).StatusCode);
        var unassigned = classes[0].GetProperty("classId").GetInt32();
        var student = await JsonAsync(await client.GetAsync($"/api/students/{studentId}"));
        Assert.Equal(unassigned, student.GetProperty("classId").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync($"/api/classes/{unassigned}")).StatusCode);
    }
}
