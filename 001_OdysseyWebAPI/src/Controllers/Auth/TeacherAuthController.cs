/*
 * Teacher counterpart of the student login. It looks up a teacher by code in DATA_TEACHER_INFO and
 * refuses accounts whose is_active flag is false. It then stores a fresh 30-day token on that row
 * and returns the profile with the token attached. No progress data is returned.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Odyssey.WebAPI.Models.Auth;
using Odyssey.WebAPI.Services.Database;

namespace Odyssey.WebAPI.Controllers.Auth;

/// <summary>
/// 선생님 인증 컨트롤러.
/// 학생 로그인(AuthController) 과는 별도 저장소(DATA_TEACHER_INFO)를 사용한다.
/// </summary>
[ApiController]
[Route("api/teacher/auth")]
public class TeacherAuthController : ControllerBase
{
    /// <summary>
    /// This is a separate copy of the student lifetime, so changing one does not change the other.
    /// </summary>
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(30);

    private readonly MiniServerDataDb _db;

    public TeacherAuthController(MiniServerDataDb db) => _db = db;

    /// <summary>
    /// 선생님 코드 단독 로그인. 학생 로그인과 동일한 토큰 정책(30일) 적용.
    /// </summary>
    [HttpPost("login")]
    public async Task<IActionResult> Login([FromBody] TeacherAuthLoginRequestDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.TeacherCode))
            return BadRequest(new { message = "TeacherCode 는 필수입니다." });

        await using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        // This returns null when no row matches the code and throws when several rows share the
        // same teacher_code.
        var teacher = await conn.QuerySingleOrDefaultAsync<TeacherAuthLoginResponseDto>(@"
            SELECT
                teacher_id            AS TeacherId,
                academy_code          AS AcademyCode,
                teacher_code          AS TeacherCode,
                name                  AS Name,
                role                  AS Role,
                orientation_completed AS OrientationCompleted,
                is_active             AS IsActive
            FROM DATA_TEACHER_INFO
            WHERE teacher_code = @TeacherCode;
        ", new { TeacherCode = dto.TeacherCode });

        if (teacher is null)
            return Unauthorized(new { message = "등록되지 않은 선생님 코드입니다." });

        // The active flag is checked only after the code matched, so the two 401 messages tell an
        // unknown code apart from a deactivated account. No token is written for an inactive
        // teacher.
        if (!teacher.IsActive)
            return Unauthorized(new { message = "비활성화된 선생님 계정입니다." });

        var token = Guid.NewGuid().ToString("N");
        var expiresAtIso = DateTime.UtcNow.Add(TokenLifetime).ToString("o");

        // This overwrites whatever token an earlier login stored for this teacher.
        await conn.ExecuteAsync(@"
            UPDATE DATA_TEACHER_INFO
            SET auth_token       = @Token,
                token_expires_at = @ExpiresAt
            WHERE teacher_id = @TeacherId;
        ", new { Token = token, ExpiresAt = expiresAtIso, teacher.TeacherId });

        // The returned token and expiry are the same strings just written, with the expiry in ISO
        // round-trip UTC form.
        teacher.AuthToken      = token;
        teacher.TokenExpiresAt = expiresAtIso;

        return Ok(teacher);
    }
}
