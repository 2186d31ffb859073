/*
 * Manages an academy's classes in DATA_CLASS_INFO: it lists them with student counts, suggests a
 * schedule for a new class, creates auto-numbered classes, and edits, deletes and reorders them.
 * Most actions first resolve the academy code through GetAcademyCodeAsync and answer 404 when no
 * settings row exists. The system class (is_system = 1) is never edited, deleted or reordered
 * here, and deleting a class moves its students into it. Multi-statement changes run in one
 * SqliteTransaction on an explicitly opened connection. Schedule changes are copied to
 * DATA_USER_LOC.schedule_days through SyncStudentScheduleDaysAsync.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Odyssey.WebAPI.Models.Domain;
using Odyssey.WebAPI.Services.Database;

namespace Odyssey.WebAPI.Controllers.Domain;

[ApiController]
[Route("api/classes")]
public class ClassController : ControllerBase
{
    private readonly MiniServerDataDb _db;

    public ClassController(MiniServerDataDb db)
    {
        _db = db;
    }

    // ─────────────────────────────────────
    // GET /api/classes
    // 시스템 반(미배정) 포함 — 학생 수 포함
    // ─────────────────────────────────────
    [HttpGet]
    public async Task<ActionResult<IEnumerable<ClassDto>>> GetAll()
    {
        await using var conn = new SqliteConnection(_db.ConnectionString);

        var academyCode = await GetAcademyCodeAsync(conn);
        if (academyCode is null)
            return NotFound(new { message = "학원 설정이 등록되지 않았습니다." });

        // The LEFT JOIN keeps classes with no students, and COUNT(s.student_id) counts only
        // matched rows, so an empty class reports 0. Rows are ordered with the system class first,
        // then by sort_order, then by creation time.
        var rows = await conn.QueryAsync<ClassDto>("""
            SELECT
                c.class_id      AS ClassId,
                c.academy_code  AS AcademyCode,
                c.name          AS Name,
                c.schedule_days AS ScheduleDays,
                c.is_system     AS IsSystem,
                c.created_at    AS CreatedAt,
                c.sort_order    AS SortOrder,
                COUNT(s.student_id) AS StudentCount
            FROM DATA_CLASS_INFO c
            LEFT JOIN DATA_STUDENT_INFO s ON s.class_id = c.class_id
            WHERE c.academy_code = @academyCode
            GROUP BY c.class_id, c.academy_code, c.name, c.schedule_days, c.is_system, c.created_at, c.sort_order
            ORDER BY c.is_system DESC, c.sort_order ASC, c.created_at ASC;
        """, new { academyCode });

        return Ok(rows);
    }

    // ─────────────────────────────────────
    // GET /api/classes/last-schedule
    // 미배정 제외 가장 최근 반의 스케줄 요일 반환
    // → 신규 반 생성 시 기본값 제공
    // ─────────────────────────────────────
    [HttpGet("last-schedule")]
    public async Task<ActionResult<object>> GetLastSchedule()
    {
        await using var conn = new SqliteConnection(_db.ConnectionString);

        var academyCode = await GetAcademyCodeAsync(conn);
        if (academyCode is null)
            return NotFound(new { message = "학원 설정이 등록되지 않았습니다." });

        // created_at is stored as 'yyyy-MM-dd HH:mm:ss', so a descending text sort yields the
        // newest non-system class.
        var scheduleDays = await conn.QuerySingleOrDefaultAsync<string?>("""
            SELECT schedule_days FROM DATA_CLASS_INFO
            WHERE academy_code = @academyCode AND is_system = 0
            ORDER BY created_at DESC
            LIMIT 1;
        """, new { academyCode });

        // With no non-system class the query gives null, and the default '12345' is returned
        // instead.
        return Ok(new { scheduleDays = scheduleDays ?? "12345" });
    }

    // ─────────────────────────────────────
    // POST /api/classes
    // 이름 자동 생성 ("클래스 N"), 요일만 입력
    // ─────────────────────────────────────
    [HttpPost]
    public async Task<ActionResult<ClassDto>> Create([FromBody] CreateClassRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.ScheduleDays))
            return BadRequest(new { message = "ScheduleDays 는 필수입니다." });

        await using var conn = new SqliteConnection(_db.ConnectionString);
        // Opened explicitly because BeginTransactionAsync below needs an open connection.
        await conn.OpenAsync();

        var academyCode = await GetAcademyCodeAsync(conn);
        if (academyCode is null)
            return NotFound(new { message = "학원 설정이 등록되지 않았습니다." });

        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();

        // The number and the sort order are read inside the same transaction as the insert, and
        // both consider only this academy's non-system classes.
        var nextNum   = await GetNextClassNumberAsync(conn, tx, academyCode);
        var name      = $"클래스 {nextNum}";
        var createdAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // 기존 반(미배정 제외) 중 최대 sort_order + 1 → 맨 뒤에 추가
        var nextSortOrder = await GetNextSortOrderAsync(conn, tx, academyCode);

        // The INSERT and last_insert_rowid() run as one command on the same connection, so the
        // scalar is the new class_id. It comes back as long and is cast to int for the DTO.
        var classId = await conn.ExecuteScalarAsync<long>("""
            INSERT INTO DATA_CLASS_INFO
                (academy_code, name, schedule_days, is_system, created_at, sort_order)
            VALUES
                (@academyCode, @name, @scheduleDays, 0, @createdAt, @sortOrder);
            SELECT last_insert_rowid();
        """, new { academyCode, name, scheduleDays = req.ScheduleDays, createdAt, sortOrder = nextSortOrder }, tx);

        await tx.CommitAsync();

        // Built from the values just written rather than re-read, with StudentCount 0 for a new
        // class.
        return Ok(new ClassDto
        {
            ClassId      = (int)classId,
            AcademyCode  = academyCode,
            Name         = name,
            ScheduleDays = req.ScheduleDays,
            IsSystem     = 0,
            CreatedAt    = createdAt,
            SortOrder    = nextSortOrder,
            StudentCount = 0
        });
    }

    // ─────────────────────────────────────
    // PUT /api/classes/{id}
    // 이름과 요일 모두 수정 가능. 시스템 반 수정 불가.
    // 반 스케줄 변경 시 포함 학생의 DATA_USER_LOC.schedule_days 동기화
    // ─────────────────────────────────────
    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, [FromBody] UpdateClassRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.Name))
            return BadRequest(new { message = "Name 은 필수입니다." });

        if (string.IsNullOrWhiteSpace(req.ScheduleDays))
            return BadRequest(new { message = "ScheduleDays 는 필수입니다." });

        await using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        int? isSystem = await conn.QuerySingleOrDefaultAsync<int?>("""
            SELECT is_system FROM DATA_CLASS_INFO WHERE class_id = @id;
        """, new { id });

        if (isSystem is null)
            return NotFound(new { message = $"반 ID {id} 를 찾을 수 없습니다." });

        if (isSystem == 1)
            return BadRequest(new { message = "시스템 반(미배정)은 수정할 수 없습니다." });

        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();

        // The class update and the student sync share one transaction, so neither is kept if
        // either throws before CommitAsync.
        await conn.ExecuteAsync("""
            UPDATE DATA_CLASS_INFO
            SET name = @name, schedule_days = @scheduleDays
            WHERE class_id = @id;
        """, new { id, name = req.Name, scheduleDays = req.ScheduleDays }, tx);

        // 이 반에 속한 학생의 DATA_USER_LOC.schedule_days 동기화
        await SyncStudentScheduleDaysAsync(conn, tx, id, req.ScheduleDays);

        await tx.CommitAsync();
        return NoContent();
    }

    // ─────────────────────────────────────
    // DELETE /api/classes/{id}
    // 소속 학생들 → 미배정 반으로 이동 후 삭제
    // ─────────────────────────────────────
    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        await using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        var academyCode = await GetAcademyCodeAsync(conn);
        if (academyCode is null)
            return NotFound(new { message = "학원 설정이 등록되지 않았습니다." });

        int? isSystem = await conn.QuerySingleOrDefaultAsync<int?>("""
            SELECT is_system FROM DATA_CLASS_INFO WHERE class_id = @id;
        """, new { id });

        if (isSystem is null)
            return NotFound(new { message = $"반 ID {id} 를 찾을 수 없습니다." });

        if (isSystem == 1)
            return BadRequest(new { message = "시스템 반(미배정)은 삭제할 수 없습니다." });

        // Dapper maps the two columns onto the tuple by position. With no system class the tuple
        // stays default, so Id is 0 and the check below answers 500.
        var defaultClass = await conn.QuerySingleOrDefaultAsync<(int Id, string ScheduleDays)>("""
            SELECT class_id, schedule_days FROM DATA_CLASS_INFO
            WHERE academy_code = @academyCode AND is_system = 1
            LIMIT 1;
        """, new { academyCode });

        if (defaultClass.Id == default)
            return StatusCode(500, new { message = "미배정 반이 존재하지 않습니다. 학원 설정을 확인하세요." });

        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();

        // Students are moved first so that the sync below, which selects by class_id, includes
        // them; the class row is deleted last. That sync rewrites schedule_days for every student
        // in the system class, including those already there.
        await conn.ExecuteAsync("""
            UPDATE DATA_STUDENT_INFO
            SET class_id = @defaultClassId
            WHERE class_id = @id;
        """, new { id, defaultClassId = defaultClass.Id }, tx);

        // 학생들이 미배정으로 이동했으므로 해당 스케줄도 미배정 기준으로 동기화
        await SyncStudentScheduleDaysAsync(conn, tx, defaultClass.Id, defaultClass.ScheduleDays);

        await conn.ExecuteAsync(
            "DELETE FROM DATA_CLASS_INFO WHERE class_id = @id;", new { id }, tx);

        await tx.CommitAsync();
        return NoContent();
    }

    // ─────────────────────────────────────
    // PUT /api/classes/reorder
    // Body: { orderedClassIds: [3, 1, 2] }
    // 시스템 반(미배정)은 제외
    // ─────────────────────────────────────
    [HttpPut("reorder")]
    public async Task<IActionResult> Reorder([FromBody] ReorderClassesRequest req)
    {
        // The request DTO defaults to an empty array, so an omitted field is rejected here too.
        if (req.OrderedClassIds == null || req.OrderedClassIds.Length == 0)
            return BadRequest(new { message = "OrderedClassIds 는 필수입니다." });

        await using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        var academyCode = await GetAcademyCodeAsync(conn);
        if (academyCode is null)
            return NotFound(new { message = "학원 설정이 등록되지 않았습니다." });

        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();

        // Each id gets its array index as sort_order, e.g. [3, 1, 2] gives class 3 order 0, class
        // 1 order 1 and class 2 order 2. Ids that are system classes, belong to another academy or
        // do not exist update no row. Unlisted classes keep their old sort_order, and a repeated
        // id ends with its last index.
        for (int i = 0; i < req.OrderedClassIds.Length; i++)
        {
            await conn.ExecuteAsync("""
                UPDATE DATA_CLASS_INFO
                SET sort_order = @sortOrder
                WHERE class_id = @classId
                  AND academy_code = @academyCode
                  AND is_system = 0;
            """, new { sortOrder = i, classId = req.OrderedClassIds[i], academyCode }, tx);
        }

        await tx.CommitAsync();
        return NoContent();
    }

    // ─────────────────────────────────────
    // 내부 헬퍼
    // ─────────────────────────────────────
    private static async Task<string?> GetAcademyCodeAsync(SqliteConnection conn)
        => await conn.QuerySingleOrDefaultAsync<string>(
            "SELECT academy_code FROM DATA_ACADEMY_INFO LIMIT 1;");

    /// <summary>
    /// Returns one past the largest sort_order among non-system classes. COALESCE gives the first
    /// class -1 + 1 = 0, and a current max of 2 gives 3.
    /// </summary>
    private static async Task<int> GetNextSortOrderAsync(
        SqliteConnection conn, SqliteTransaction tx, string academyCode)
        => await conn.ExecuteScalarAsync<int>("""
            SELECT COALESCE(MAX(sort_order), -1) + 1
            FROM DATA_CLASS_INFO
            WHERE academy_code = @academyCode AND is_system = 0;
        """, new { academyCode }, tx);

    /// <summary>
    /// Derives the next number from the names rather than a row count. With '클래스 1', '클래스 3' and
    /// '클래스 A', the suffixes parse to 1 and 3 and 'A' is skipped, so the result is 4. With no
    /// matching names the result is 1.
    /// </summary>
    private static async Task<int> GetNextClassNumberAsync(
        SqliteConnection conn, SqliteTransaction tx, string academyCode)
    {
        // "클래스 N" 패턴에서 가장 큰 N 조회 후 +1
        var nameList = await conn.QueryAsync<string>("""
            SELECT name FROM DATA_CLASS_INFO
            WHERE academy_code = @academyCode AND is_system = 0 AND name LIKE '클래스 %';
        """, new { academyCode }, tx);

        int max = 0;
        foreach (var name in nameList)
        {
            // LIKE ensures the name starts with the prefix, so Substring stays in range. A bare
            // prefix leaves an empty suffix that TryParse rejects, and zero or negative numbers
            // never raise max.
            var suffix = name.Substring("클래스 ".Length).Trim();
            if (int.TryParse(suffix, out var num) && num > max)
                max = num;
        }
        return max + 1;
    }

    /// <summary>
    /// Writes the schedule string to DATA_USER_LOC for every student currently in the class, inside
    /// the caller's transaction. Students without a DATA_USER_LOC row are unaffected.
    /// </summary>
    private static async Task SyncStudentScheduleDaysAsync(
        SqliteConnection conn, SqliteTransaction tx, int classId, string scheduleDays)
    {
        await conn.ExecuteAsync("""
            UPDATE DATA_USER_LOC
            SET schedule_days = @scheduleDays
            WHERE student_id IN (
                SELECT student_id FROM DATA_STUDENT_INFO WHERE class_id = @classId
            );
        """, new { scheduleDays, classId }, tx);
    }

    // ─────────────────────────────────────
    // 요청 DTO
    // ─────────────────────────────────────
    public class CreateClassRequest
    {
        /// <summary>
        /// Defaults to an empty string, so an omitted field fails the IsNullOrWhiteSpace check in
        /// Create.
        /// </summary>
        public string ScheduleDays { get; set; } = string.Empty;
    }

    public class UpdateClassRequest
    {
        public string Name { get; set; } = string.Empty;
        public string ScheduleDays { get; set; } = string.Empty;
    }

    public class ReorderClassesRequest
    {
        public int[] OrderedClassIds { get; set; } = Array.Empty<int>();
    }
}
