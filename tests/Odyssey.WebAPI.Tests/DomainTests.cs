/*
 * Tests teacher login and teacher account creation through the API. Admin calls use the
 * authenticated client from TeacherAsync, and logins use an anonymous client. Both tests share the
 * fixture's database, so the teacher codes created here must stay unique across the collection, or
 * the duplicate and login checks change meaning.
 */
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
        // The account is deactivated with direct SQL because the test needs an inactive row. Login
        // must then answer 401, exactly as it does for a code that does not exist.
        await _server.ExecuteSqlAsync("UPDATE DATA_TEACHER_INFO SET is_active = 0 WHERE teacher_code = 'T-OFF'");
        var client = _server.Anonymous();

        // The "admin" code logs in without being created here, so its role admin and active flag
        // come from the fixture's seeded data.
        var ok = await JsonAsync(await client.PostAsJsonAsync("/api/teacher/auth/login", new { teacherCode = "admin" }));
        Assert.Equal("admin", ok.GetProperty("role").GetString());
        Assert.True(ok.GetProperty("isActive").GetBoolean());

        var inactive = await client.PostAsJsonAsync("/api/teacher/auth/login", new { teacherCode = "T-OFF" });
        Assert.Equal(HttpStatusCode.Unauthorized, inactive.StatusCode);
        var unknown = await client.PostAsJsonAsync("/api/teacher/auth/login", new { teacherCode = "T-NONE" });
        Assert.Equal(HttpStatusCode.Unauthorized, unknown.StatusCode);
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

        // Posting an existing teacherCode gives 409. The unknown role "owner" is sent with a fresh
        // code, so its 400 comes from the role check and not from the duplicate.
        var dup = await client.PostAsJsonAsync("/api/teachers", new { academyCode = "TEST", teacherCode = "T-NEW", name = "Kim" });
        Assert.Equal(HttpStatusCode.Conflict, dup.StatusCode);
        var badRole = await client.PostAsJsonAsync("/api/teachers", new { academyCode = "TEST", teacherCode = "T-X", name = "X", role = "owner" });
        Assert.Equal(HttpStatusCode.BadRequest, badRole.StatusCode);
    }
}
