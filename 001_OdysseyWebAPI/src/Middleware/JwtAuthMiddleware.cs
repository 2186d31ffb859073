using Dapper;
using Microsoft.Data.Sqlite;
using Odyssey.WebAPI.Services.Database;

namespace Odyssey.WebAPI.Middleware;

/// <summary>
/// Authorization: Bearer {token} 을 로그인 때 발급한 토큰(DATA_TEACHER_INFO / DATA_STUDENT_INFO)과
/// 대조해 HttpContext.Items["CallerRole"] (admin | teacher | student) 와 ["CallerUserId"] (boxed int) 를 채운다.
/// 막지는 않는다: 토큰이 없거나 만료되었으면 Items 를 비워 두고, 판단은 각 컨트롤러가 한다.
/// </summary>
public class JwtAuthMiddleware
{
    private readonly RequestDelegate _next;

    public JwtAuthMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext context, MiniServerDataDb db)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            var token = header["Bearer ".Length..].Trim();
            var now = DateTime.UtcNow.ToString("o");

            await using var conn = new SqliteConnection(db.ConnectionString);
            var caller = await conn.QueryFirstOrDefaultAsync<(string Role, int UserId)?>(@"
                SELECT role, teacher_id FROM DATA_TEACHER_INFO
                WHERE auth_token = @token AND token_expires_at > @now
                UNION ALL
                SELECT 'student', student_id FROM DATA_STUDENT_INFO
                WHERE auth_token = @token AND token_expires_at > @now
                LIMIT 1;", new { token, now });

            if (caller is { } c)
            {
                context.Items["CallerRole"] = c.Role;
                context.Items["CallerUserId"] = c.UserId;
            }
        }

        await _next(context);
    }
}
