/*
 * Drives the student roster endpoints of the shared test server over HTTP and checks the replies a
 * teacher client relies on. Both tests get the one ServerFixture of the "server" collection, so
 * the server and its data persist between them. Each test therefore uses its own student codes and
 * picks its rows out by id. The first test follows one student through create, list, update, soft
 * delete, restore and a duplicate-code conflict. The second checks who may read the roster: a
 * mapped teacher, the admin, a student token, no token and an expired teacher token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using static Odyssey.WebAPI.Tests.ServerFixture;

namespace Odyssey.WebAPI.Tests;

/// <summary>
/// The collection name ties this class to ServerCollection, so xUnit hands it the same
/// ServerFixture as the other classes in that collection and runs them one after another rather
/// than in parallel.
/// </summary>
[Collection("server")]
public class StudentTests
{
    private readonly ServerFixture _server;

    public StudentTests(ServerFixture server) => _server = server;

    [Fact]
    public async Task Roster_creates_lists_updates_soft_deletes_and_restores_a_student()
    {
        var client = await _server.TeacherAsync();
        // CreateStudentAsync sets every module to level 3, activation 1, homework 0 and pace 2, so
        // the level 3 read from the list's word entry below comes from that call.
        var id = await _server.CreateStudentAsync("S-ROSTER", client);

        var all = await JsonAsync(await client.GetAsync("/api/students"));
        var listed = all.EnumerateArray().Single(s => s.GetProperty("studentId").GetInt32() == id);
        Assert.Equal(3, listed.GetProperty("word").GetProperty("currentLevel").GetInt32());
        Assert.False(listed.GetProperty("orientationCompleted").GetBoolean());
        // No class is named when the student is created, yet the list reports a positive classId,
        // so the server assigns a class by itself.
        Assert.True(listed.GetProperty("classId").GetInt32() > 0);
        // The lookup by code must come before the update, which moves the student to the code
        // S-ROSTER2.
        Assert.Equal("S-ROSTER", (await JsonAsync(await client.GetAsync("/api/students/S-ROSTER"))).GetProperty("studentCode").GetString());

        var update = await client.PutAsJsonAsync($"/api/students/{id}", new { name = "Renamed", studentCode = "S-ROSTER2", level = 5 });
        Assert.Equal(HttpStatusCode.NoContent, update.StatusCode);
        var byId = await JsonAsync(await client.GetAsync($"/api/students/{id}"));
        Assert.Equal("Renamed", byId.GetProperty("name").GetString());
        Assert.Equal(5, byId.GetProperty("level").GetInt32());

        // Delete is soft: afterwards the student answers 404 by id but still appears in the
        // deleted list, which is what makes the restore below possible.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/students/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/students/{id}")).StatusCode);
        var deleted = await JsonAsync(await client.GetAsync("/api/students/deleted"));
        Assert.Contains(deleted.EnumerateArray(), s => s.GetProperty("studentId").GetInt32() == id);

        // Restore takes a fresh name, code and full module settings. Level 4 here replaces the 3
        // given at creation, and the grammar check below reads that 4 back.
        var restore = await client.PostAsJsonAsync($"/api/students/{id}/restore", new
        {
            name = "Back", studentCode = "S-ROSTER3",
            moduleLevels = Modules.ToDictionary(m => m, _ => 4),
            moduleActivations = Modules.ToDictionary(m => m, _ => 1),
            moduleHomeworks = Modules.ToDictionary(m => m, _ => 1),
            modulePaces = Modules.ToDictionary(m => m, _ => 3)
        });
        Assert.Equal(HttpStatusCode.NoContent, restore.StatusCode);
        var back = await JsonAsync(await client.GetAsync($"/api/students/{id}"));
        Assert.Equal("S-ROSTER3", back.GetProperty("studentCode").GetString());
        Assert.Equal(4, back.GetProperty("grammar").GetProperty("currentLevel").GetInt32());

        // The conflict needs a second live student already holding the wanted code. The student
        // under test is S-ROSTER3 at this point, and asking it to take S-LOGIN-DUP yields 409.
        await _server.CreateStudentAsync("S-LOGIN-DUP", client);
        var conflict = await client.PutAsJsonAsync($"/api/students/{id}", new { name = "X", studentCode = "S-LOGIN-DUP", level = 1 });
        Assert.Equal(HttpStatusCode.Conflict, conflict.StatusCode);
        // The teacher client shows the text under "error".
        Assert.Contains("S-LOGIN-DUP", (await JsonAsync(conflict)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task A_teacher_sees_only_its_mapped_students_an_admin_all_and_a_student_token_is_refused()
    {
        var admin = await _server.TeacherAsync();
        await admin.PostAsJsonAsync("/api/teachers", new { academyCode = "TEST", teacherCode = "T-MAP", name = "Lee" });
        var teacher = await _server.TeacherAsync("T-MAP");
        // Students created with the T-MAP token are mapped to that teacher; the one the admin
        // creates is not, which the exact list check and the 403 below depend on.
        var mine = await _server.CreateStudentAsync("S-MINE", teacher);
        var other = await _server.CreateStudentAsync("S-OTHER", admin);

        var visible = await JsonAsync(await teacher.GetAsync("/api/students"));
        // Assert.Equal on the whole sequence: the teacher's list must hold exactly its own
        // student, not merely include it.
        Assert.Equal(new[] { mine }, visible.EnumerateArray().Select(s => s.GetProperty("studentId").GetInt32()));
        Assert.Equal(HttpStatusCode.OK, (await teacher.GetAsync($"/api/students/{mine}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await teacher.GetAsync($"/api/students/{other}")).StatusCode);

        var everyone = await JsonAsync(await admin.GetAsync("/api/students"));
        Assert.Contains(everyone.EnumerateArray(), s => s.GetProperty("studentId").GetInt32() == mine);
        Assert.Contains(everyone.EnumerateArray(), s => s.GetProperty("studentId").GetInt32() == other);

        var student = _server.Anonymous();
        // Student login needs only the code. Its bearer token is refused by the roster with 403,
        // the same answer as a request with no token at all.
        var login = await JsonAsync(await student.PostAsJsonAsync("/api/auth/login", new { studentCode = "S-MINE" }));
        student.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("authToken").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, (await student.GetAsync("/api/students")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await _server.Anonymous().GetAsync("/api/students")).StatusCode);

        // The expiry is written straight into the teacher table, since no endpoint backdates it.
        // The same token that listed students above is then refused.
        await _server.ExecuteSqlAsync("UPDATE DATA_TEACHER_INFO SET token_expires_at = '2000-01-01T00:00:00.0000000Z' WHERE teacher_code = 'T-MAP'");
        Assert.Equal(HttpStatusCode.Forbidden, (await teacher.GetAsync("/api/students")).StatusCode);
    }
}
