/*
 * Exchanges a student code for a new random token with a 30-day expiry, and returns the student's
 * profile along with their per-module study progress. The token and expiry are written to the
 * student's row before they are returned, so the client receives exactly what is stored. A second
 * endpoint marks orientation as completed for a given student id. Each action opens and disposes
 * its own SQLite connection from the injected connection string.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Odyssey.WebAPI.Models.Auth;
using Odyssey.WebAPI.Services.Database;

namespace Odyssey.WebAPI.Controllers.Auth;

/// <summary>
/// 학생 인증 컨트롤러.
/// uuid_v4 토큰을 발행한다.
/// </summary>
[ApiController]
[Route("api/auth")]
public class AuthController : ControllerBase
{
    /// <summary>
    /// The expiry is computed as UtcNow plus this span when a token is issued.
    /// </summary>
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(30);

    /// <summary>
    /// Only the connection string is used from it.
    /// </summary>
    private readonly MiniServerDataDb _db;

    public AuthController(MiniServerDataDb db) => _db = db;

    /// <summary>
    /// 학생 코드 단독 로그인.
    /// 성공 시 신규 토큰을 발급하고 UserLocs(사용자 학습 현황) 까지 함께 내려준다.
    /// </summary>
    [HttpPost("login")]
    public async Task<IActionResult> Login([FromBody] AuthLoginRequestDto dto)
    {
        // Empty and whitespace-only codes are rejected with 400 before any database access.
        if (string.IsNullOrWhiteSpace(dto.StudentCode))
            return BadRequest(new { message = "StudentCode 는 필수입니다." });

        await using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        // QuerySingleOrDefaultAsync returns null when no row matches and throws if more than one
        // row has the same student_code. The AS aliases map each column onto the DTO property of
        // the same name.
        var student = await conn.QuerySingleOrDefaultAsync<AuthLoginResponseDto>(@"
            SELECT
                student_id            AS StudentId,
                academy_code          AS AcademyCode,
                student_code          AS StudentCode,
                name                  AS Name,
                level                 AS Level,
                orientation_completed AS OrientationCompleted
            FROM DATA_STUDENT_INFO
            WHERE student_code = @StudentCode;
        ", new { StudentCode = dto.StudentCode });

        // An unknown code gets 401 rather than 404, and no token is issued.
        if (student is null)
            return Unauthorized(new { message = "등록되지 않은 학생 코드입니다." });

        // 토큰 발행 — 만료시각은 ISO 포맷 문자열로 통일한다.
        var token = Guid.NewGuid().ToString("N");
        // The "o" format on a UTC value gives round-trip ISO 8601 text with a Z suffix, and that
        // text is both stored and returned.
        var expiresAtIso = DateTime.UtcNow.Add(TokenLifetime).ToString("o");

        // A single token column is overwritten, so a new login replaces the token that any earlier
        // login stored.
        await conn.ExecuteAsync(@"
            UPDATE DATA_STUDENT_INFO
            SET auth_token       = @Token,
                token_expires_at = @ExpiresAt
            WHERE student_id = @StudentId;
        ", new { Token = token, ExpiresAt = expiresAtIso, student.StudentId });

        // 사용자 학습 현황 (DATA_USER_LOC) 조회
        var userLocs = await conn.QueryAsync<UserLocSyncDto>(@"
            SELECT
                module_name      AS ModuleName,
                current_level    AS CurrentLevel,
                current_unit_id  AS CurrentUnitId,
                current_word_no  AS CurrentWordNo,
                daily_word_count AS DailyWordCount,
                study_phase      AS StudyPhase,
                is_study         AS IsStudy,
                schedule_days    AS ScheduleDays,
                is_homework      AS IsHomework,
                pace             AS Pace
            FROM DATA_USER_LOC
            WHERE student_id = @StudentId
            ORDER BY module_name;
        ", new { student.StudentId });

        // The DTO filled by the first SELECT is reused as the response. ToList materializes the
        // progress rows in module_name order, and gives an empty list when the student has none.
        student.AuthToken       = token;
        student.TokenExpiresAt  = expiresAtIso;
        student.UserLocs        = userLocs.ToList();

        return Ok(student);
    }

    /// <summary>
    /// 학생 오리엔테이션(소개 영상) 시청 완료 처리.
    /// </summary>
    [HttpPost("orientation-complete/{studentId:int}")]
    public async Task<IActionResult> CompleteOrientation(int studentId)
    {
        // The route constraint already guarantees an integer, and zero or negative ids are refused
        // here.
        if (studentId <= 0)
            return BadRequest(new { message = "studentId 가 올바르지 않습니다." });

        await using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        // The value is set to 1 even if it is already 1, so a repeated call still matches the row
        // and returns OK.
        var affected = await conn.ExecuteAsync(@"
            UPDATE DATA_STUDENT_INFO
            SET orientation_completed = 1
            WHERE student_id = @StudentId;
        ", new { StudentId = studentId });

        // No matching row means there is no such student_id.
        if (affected == 0)
            return NotFound(new { message = "학생을 찾을 수 없습니다." });

        return Ok(new { success = true });
    }
}
