/*
 * Exposes teacher records from DATA_TEACHER_INFO over SQLite with Dapper: a full list, a lookup by
 * teacher_code, and creation. Creation checks the required fields and role, rejects a teacher_code
 * that already exists, inserts the row, and returns a DTO built from the request and the new row
 * id.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using Odyssey.WebAPI.Models.Domain;
using Odyssey.WebAPI.Services.Database;
using Microsoft.Data.Sqlite;
using Dapper;

namespace Odyssey.WebAPI.Controllers.Domain
{
    /// <summary>
    /// The [controller]s template turns TeacherController into the route api/Teachers, which
    /// matches the plural path in the comments below.
    /// </summary>
    [ApiController]
    [Route("api/[controller]s")]
    public class TeacherController : ControllerBase
    {
        private readonly MiniServerDataDb _db;

        public TeacherController(MiniServerDataDb db)
        {
            _db = db;
        }

        // GET: /api/teachers
        [HttpGet]
        public async Task<IActionResult> GetAll()
        {
            // Returns every teacher, including inactive ones and all academies, ordered by id.
            await using var conn = new SqliteConnection(_db.ConnectionString);

            var list = await conn.QueryAsync<TeacherDto>(@"
            SELECT
                teacher_id            AS TeacherId,
                academy_code          AS AcademyCode,
                teacher_code          AS TeacherCode,
                name                  AS Name,
                role                  AS Role,
                orientation_completed AS OrientationCompleted,
                is_active             AS IsActive
            FROM DATA_TEACHER_INFO
            ORDER BY teacher_id;
        ");

            return Ok(list);
        }

        // GET: /api/teachers/{code}
        [HttpGet("{code}")]
        public async Task<IActionResult> GetByCode(string code)
        {
            await using var conn = new SqliteConnection(_db.ConnectionString);

            // QuerySingleOrDefaultAsync returns null when no row matches and throws if more than
            // one row does, so this depends on teacher_code being unique.
            var teacher = await conn.QuerySingleOrDefaultAsync<TeacherDto>(@"
            SELECT
                teacher_id            AS TeacherId,
                academy_code          AS AcademyCode,
                teacher_code          AS TeacherCode,
                name                  AS Name,
                role                  AS Role,
                orientation_completed AS OrientationCompleted,
                is_active             AS IsActive
            FROM DATA_TEACHER_INFO
            WHERE teacher_code = @code;
        ", new { code });

            if (teacher == null)
                return NotFound(new { message = $"선생님 코드 '{code}' 를 찾을 수 없습니다." });

            return Ok(teacher);
        }

        // POST: /api/teachers
        [HttpPost]
        public async Task<IActionResult> Create([FromBody] TeacherCreateDto dto)
        {
            if (string.IsNullOrWhiteSpace(dto.AcademyCode) ||
                string.IsNullOrWhiteSpace(dto.TeacherCode) ||
                string.IsNullOrWhiteSpace(dto.Name))
            {
                return BadRequest(new { message = "AcademyCode, TeacherCode, Name 은 필수입니다." });
            }

            // role 기본값 / 검증
            var role = string.IsNullOrWhiteSpace(dto.Role) ? "teacher" : dto.Role;
            // A blank role becomes "teacher". Any other value must match "admin" or "teacher"
            // exactly, since the comparison is case-sensitive.
            if (role != "admin" && role != "teacher")
                return BadRequest(new { message = "Role 은 'admin' 또는 'teacher' 만 가능합니다." });

            await using var conn = new SqliteConnection(_db.ConnectionString);
            // The connection is opened explicitly so the duplicate count and the insert run on the
            // same open connection.
            await conn.OpenAsync();

            // 중복 체크
            var exists = await conn.ExecuteScalarAsync<long>(
                "SELECT COUNT(1) FROM DATA_TEACHER_INFO WHERE teacher_code = @TeacherCode;",
                new { dto.TeacherCode });

            // An existing teacher_code returns 409 before any insert. The count and the insert are
            // separate statements.
            if (exists > 0)
                return Conflict(new { message = $"선생님 코드 '{dto.TeacherCode}' 는 이미 등록되어 있습니다." });

            // INSERT + 생성된 Id 가져오기
            var id = await conn.ExecuteScalarAsync<long>(@"
            INSERT INTO DATA_TEACHER_INFO
                (academy_code, teacher_code, name, role, orientation_completed, is_active)
            VALUES
                (@AcademyCode, @TeacherCode, @Name, @Role, 0, 1);
            SELECT last_insert_rowid();
        ", new { dto.AcademyCode, dto.TeacherCode, dto.Name, Role = role });

            // 생성된 결과 반환
            var created = new TeacherDto
            {
                TeacherId = (int)id,
                AcademyCode = dto.AcademyCode,
                TeacherCode = dto.TeacherCode,
                Name = dto.Name,
                Role = role,
                OrientationCompleted = false,
                IsActive = true
            };

            // Returns 201 with a Location pointing at GetByCode for the new code. The body is
            // built from the request values rather than re-read from the database:
            // last_insert_rowid is narrowed to int, and orientation false and active true match
            // the literals inserted above.
            return CreatedAtAction(nameof(GetByCode), new { code = dto.TeacherCode }, created);
        }
    }
}
