using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Odyssey.Stubs.CentralAi;
using Odyssey.WebAPI.Services.Database;

namespace Odyssey.WebAPI.Tests;

/// <summary>
/// One mini server for the whole run, through the real Program. Its databases live under
/// ApplicationData, which on Linux follows XDG_CONFIG_HOME: a fresh temporary folder per run.
/// </summary>
public class ServerFixture : IDisposable
{
    public WebApplicationFactory<Program> Factory { get; }
    private readonly string _dataHome;
    private readonly WebApplication _centralAi;

    public ServerFixture()
    {
        _dataHome = Path.Combine(Path.GetTempPath(), "odyssey-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_dataHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dataHome);

        // The central AI stand-in on a free loopback port; the server's setting points at it.
        _centralAi = CentralAiStub.Build(new[] { "--urls", "http://127.0.0.1:0" });
        _centralAi.StartAsync().GetAwaiter().GetResult();
        var centralAiUrl = _centralAi.Urls.First();
        Factory = new WebApplicationFactory<Program>()
            .WithWebHostBuilder(b => b.UseSetting("CentralAi:BaseUrl", centralAiUrl)
                .UseSetting("Urls", "http://127.0.0.1:0"));
        // Kestrel on a free loopback port of its own (not appsettings' Urls, which a running
        // server may hold), so the teacher app's own SignalR client can connect.
        Factory.UseKestrel(0);
        Factory.StartServer();
        BaseUrl = Factory.CreateClient().BaseAddress!.ToString();
    }

    /// <summary>The server's address on 127.0.0.1, as the teacher app's MiniServerBaseUrl.</summary>
    public string BaseUrl { get; }

    public HttpClient Anonymous() => Factory.CreateClient();

    /// <summary>Logs the teacher in through the server and returns a client carrying its token.</summary>
    public async Task<HttpClient> TeacherAsync(string teacherCode = "admin")
    {
        var client = Factory.CreateClient();
        var res = await client.PostAsJsonAsync("/api/teacher/auth/login", new { teacherCode });
        res.EnsureSuccessStatusCode();
        var body = await res.Content.ReadFromJsonAsync<JsonElement>();
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", body.GetProperty("authToken").GetString());
        return client;
    }

    /// <summary>The nine modules every student has a row for.</summary>
    public static readonly string[] Modules = { "WORD", "GRAMMAR", "SYNTAX", "READING", "SPEAKING", "WRITING", "LISTENING", "PHONICS", "READING2" };

    /// <summary>Creates a student through POST /api/students (admin) and returns its id.</summary>
    public async Task<int> CreateStudentAsync(string studentCode, HttpClient? teacher = null)
    {
        teacher ??= await TeacherAsync();
        var res = await teacher.PostAsJsonAsync("/api/students", new
        {
            academyCode = "TEST",
            studentCode,
            name = "Student " + studentCode,
            level = 2,
            moduleLevels = Modules.ToDictionary(m => m, _ => 3),
            moduleActivations = Modules.ToDictionary(m => m, _ => 1),
            moduleHomeworks = Modules.ToDictionary(m => m, _ => 0),
            modulePaces = Modules.ToDictionary(m => m, _ => 2)
        });
        Assert.Equal(System.Net.HttpStatusCode.Created, res.StatusCode);
        var body = await res.Content.ReadFromJsonAsync<JsonElement>();
        return body.GetProperty("studentId").GetInt32();
    }

    /// <summary>Runs SQL straight on the server's data database, for states no endpoint makes.</summary>
    public async Task ExecuteSqlAsync(string sql, object? param = null)
    {
        var db = Factory.Services.GetRequiredService<MiniServerDataDb>();
        await using var conn = new SqliteConnection(db.ConnectionString);
        await conn.ExecuteAsync(sql, param);
    }

    public static async Task<JsonElement> JsonAsync(HttpResponseMessage res)
        => await res.Content.ReadFromJsonAsync<JsonElement>();

    public void Dispose()
    {
        Factory.Dispose();
        _centralAi.DisposeAsync().AsTask().GetAwaiter().GetResult();
        try { Directory.Delete(_dataHome, true); } catch (IOException) { }
    }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture> { }
