/*
 * Exercises student login over HTTP against the shared server fixture. A created student code logs
 * in, an unknown code gets 401, and a whitespace-only code is rejected as a bad request.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Odyssey.WebAPI.Tests;

[Collection("server")]
public class AuthTests
{
    private readonly ServerFixture _server;

    public AuthTests(ServerFixture server) => _server = server;

    [Fact]
    public async Task Student_logs_in_with_its_code_and_gets_token_and_module_locations()
    {
        await _server.CreateStudentAsync("S-LOGIN");
        var client = _server.Anonymous();

        var res = await client.PostAsJsonAsync("/api/auth/login", new { studentCode = "S-LOGIN" });

        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        var body = await res.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("S-LOGIN", body.GetProperty("studentCode").GetString());
        // A token length of 32 and exactly nine userLocs pin the response contract. Changing the
        // token format or the number of module locations returned breaks this test.
        Assert.Equal(32, body.GetProperty("authToken").GetString()!.Length);
        Assert.False(body.GetProperty("orientationCompleted").GetBoolean());
        Assert.Equal(9, body.GetProperty("userLocs").GetArrayLength());

        var wrong = await client.PostAsJsonAsync("/api/auth/login", new { studentCode = "NOPE" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

        var blank = await client.PostAsJsonAsync("/api/auth/login", new { studentCode = " " });
        Assert.Equal(HttpStatusCode.BadRequest, blank.StatusCode);
    }
}
