/*
 * Serves the academy settings row over HTTP. GET returns one row of DATA_ACADEMY_INFO mapped onto
 * AcademyDto. PUT validates the DTO, upserts that row by academy code, and then makes sure the
 * academy has its system class in DATA_CLASS_INFO. Each action opens its own SQLite connection
 * from the injected database's connection string, and Dapper opens and closes it around each call.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Odyssey.WebAPI.Models.Domain;
using Odyssey.WebAPI.Services.Database;

namespace Odyssey.WebAPI.Controllers.Domain;

[ApiController]
[Route("api/academy")]
public class AcademyController : ControllerBase
{
    private readonly MiniServerDataDb _db;

    public AcademyController(MiniServerDataDb db)
    {
        _db = db;
    }

    [HttpGet("settings")]
    public async Task<ActionResult<AcademyDto>> GetSettings()
    {
        await using var conn = new SqliteConnection(_db.ConnectionString);

        // LIMIT 1 with no ORDER BY returns whichever row SQLite yields first. When the table is
        // empty, Dapper returns null and the action answers 404.
        var row = await conn.QuerySingleOrDefaultAsync<AcademyDto>(
            """
            SELECT
                academy_code              AS AcademyCode,
                academy_name              AS AcademyName,
                mini_server_ip            AS MiniServerIp,
                mini_server_secret        AS MiniServerSecret,
                daily_word_count          AS DailyWordCount,
                backup_time               AS BackupTime,
                attention_score_threshold AS AttentionScoreThreshold,
                weekly_class_count        AS WeeklyClassCount
            FROM DATA_ACADEMY_INFO
            LIMIT 1;
        """);

        return row is null
            ? NotFound(new { message = "학원 설정이 등록되지 않았습니다." })
            : Ok(row);
    }

    [HttpPut("settings")]
    public async Task<IActionResult> UpdateSettings([FromBody] AcademyDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.AcademyCode))
            return BadRequest(new { message = "AcademyCode 는 필수입니다." });

        if (string.IsNullOrWhiteSpace(dto.AcademyName))
            return BadRequest(new { message = "AcademyName 은 필수입니다." });

        // Only the two names and WeeklyClassCount are checked, and zero is allowed. The other
        // fields are stored as sent.
        if (dto.WeeklyClassCount < 0)
            return BadRequest(new { message = "WeeklyClassCount 는 0 이상이어야 합니다." });

        await using var conn = new SqliteConnection(_db.ConnectionString);

        // Upserts on academy_code, which as a SQLite ON CONFLICT target needs a unique constraint.
        // An existing code has every other column overwritten from the DTO, while a new code
        // inserts another row. Dapper binds each @Name to the DTO property of the same name.
        await conn.ExecuteAsync("""
            INSERT INTO DATA_ACADEMY_INFO
                (academy_code, academy_name, mini_server_ip, mini_server_secret,
                 daily_word_count, backup_time, attention_score_threshold, weekly_class_count)
            VALUES
                (@AcademyCode, @AcademyName, @MiniServerIp, @MiniServerSecret,
                 @DailyWordCount, @BackupTime, @AttentionScoreThreshold, @WeeklyClassCount)
            ON CONFLICT(academy_code) DO UPDATE SET
                academy_name              = excluded.academy_name,
                mini_server_ip            = excluded.mini_server_ip,
                mini_server_secret        = excluded.mini_server_secret,
                daily_word_count          = excluded.daily_word_count,
                backup_time               = excluded.backup_time,
                attention_score_threshold = excluded.attention_score_threshold,
                weekly_class_count        = excluded.weekly_class_count;
        """, dto);

        // Runs after the upsert and inserts the system class '미배정' with schedule_days '12345' only
        // when the academy has no is_system = 1 class yet. Repeated PUTs therefore never add a
        // second one.
        await conn.ExecuteAsync("""
            INSERT INTO DATA_CLASS_INFO
                (academy_code, name, schedule_days, is_system, created_at)
            SELECT @AcademyCode, '미배정', '12345', 1, @CreatedAt
            WHERE NOT EXISTS (
                SELECT 1 FROM DATA_CLASS_INFO
                WHERE academy_code = @AcademyCode AND is_system = 1
            );
        """, new
        {
            AcademyCode = dto.AcademyCode,
            CreatedAt   = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        });

        return NoContent();
    }
}
