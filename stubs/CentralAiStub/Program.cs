// Stand-in for the central AI server (not the real service, which cannot be had here).
// It serves POST /api/ai/grade { systemPrompt, userContent } -> { text } on 127.0.0.1, as the mini
// server's CentralAiClient calls it, and grades without a model: each student answer in the user
// content is compared with the expected answer sent beside it. 100 when equal after trimming and
// ignoring case; 50 when the prompt allows partial credit ("## 50") and the answer contains the
// expected text; 0 otherwise. Chunk lines (eng / kor) compare kor against eng, the only reference
// they carry. The reply takes the format the prompt asks for: a JSON array for "JSON array", else
// a single integer.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Odyssey.Stubs.CentralAi;

public static class CentralAiStub
{
    private static readonly string[] ExpectedLabels =
    {
        "Reference 1", "Reference 2", "Main Answer", "Answer meaning", "Primary meaning",
        "Reference Answer", "Reference translation"
    };

    public static async Task Main(string[] args) => await Build(args).RunAsync();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5090");

        var app = builder.Build();
        app.MapPost("/api/ai/grade", (GradeRequest req) =>
            Results.Ok(new { text = Grade(req.SystemPrompt ?? "", req.UserContent ?? "") }));
        return app;
    }

    public static string Grade(string systemPrompt, string userContent)
    {
        bool allowHalf = systemPrompt.Contains("## 50");

        var chunks = Regex.Matches(userContent, "^Chunk \\d+: eng=\"(.*)\" / kor=\"(.*)\"\\s*$", RegexOptions.Multiline);
        if (systemPrompt.Contains("JSON array"))
        {
            var scores = chunks.Select(m => Score(Unescape(m.Groups[2].Value), new[] { Unescape(m.Groups[1].Value) }, allowHalf));
            return JsonSerializer.Serialize(scores);
        }

        var fields = Regex.Matches(userContent, "^([A-Za-z0-9 ]+): \"(.*)\"\\s*$", RegexOptions.Multiline)
            .ToDictionary(m => m.Groups[1].Value, m => Unescape(m.Groups[2].Value));
        var expected = fields.Where(f => ExpectedLabels.Contains(f.Key) || f.Key.StartsWith("Acceptable Answer"))
            .Select(f => f.Value).ToArray();
        fields.TryGetValue("Student", out var student);
        return Score(student ?? "", expected, allowHalf).ToString();
    }

    private static int Score(string answer, string[] expected, bool allowHalf)
    {
        answer = answer.Trim();
        if (answer.Length == 0) return 0;
        if (expected.Any(e => string.Equals(e.Trim(), answer, StringComparison.OrdinalIgnoreCase))) return 100;
        if (allowHalf && expected.Any(e => e.Trim().Length > 0 && answer.Contains(e.Trim(), StringComparison.OrdinalIgnoreCase))) return 50;
        return 0;
    }

    private static string Unescape(string s) => s.Replace("\\\"", "\"").Replace("\\\\", "\\");

    public record GradeRequest(string? SystemPrompt, string? UserContent);
}
