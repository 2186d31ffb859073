using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Odyssey.WebAPI.Models.Domain;
using Odyssey.WebAPI.Models.Mastery;
using Odyssey.WebAPI.Models.Result;
using Odyssey.WebAPI.Services.Database;

namespace Odyssey.WebAPI.Controllers.Domain;

/// <summary>
/// Student administration endpoints under api/students. Every action reads the caller from
/// HttpContext.Items and admits only the roles "admin" and "teacher". A teacher reaches a single
/// student only through a row in DATA_TEACHER_STUDENT_MAP. A student counts as soft-deleted while
/// its student_code matches 'DELETED_%'.
/// </summary>
[ApiController]
[Route("api/[controller]s")]
public class StudentController : ControllerBase
{
    private readonly MiniServerDataDb _db;

    public StudentController(MiniServerDataDb db)
    {
        _db = db;
    }

    /// <summary>
    /// JwtAuthMiddleware가 HttpContext.Items에 넣어둔 호출자 정보를 꺼낸다.
    /// return: (role, userId). role 이 ""이면 인증 실패(미들웨어에서 이미 차단됨).
    /// </summary>
    private (string role, int userId) GetCaller()
    {
        // A missing or non-string item becomes "", which IsTeacherOrAdmin rejects, so every
        // endpoint answers 403 when nothing was stored.
        var role = HttpContext.Items["CallerRole"] as string ?? "";
        // The id must have been stored as a boxed int. A missing value or one of another type, for
        // example long, yields 0, which matches no map row.
        var userId = HttpContext.Items["CallerUserId"] as int? ?? 0;
        return (role, userId);
    }

    /// <summary>
    /// Exact, case-sensitive comparison: "Admin" or "TEACHER" is rejected.
    /// </summary>
    private bool IsTeacherOrAdmin(string role) => role == "admin" || role == "teacher";

    /// <summary>
    /// 호출자가 해당 student를 조회/수정할 수 있는지 판단한다.
    /// 규칙: admin → 무조건 통과. teacher → DATA_TEACHER_STUDENT_MAP에 (teacher_id, student_id)가 있으면 통과.
    /// (일반 학생 계정은 학생 엔드포인트에 접근하지 못하므로 여기선 false.)
    /// </summary>
    private async Task<bool> CanAccessStudentAsync(SqliteConnection conn, string role, int teacherId, int studentId)
    {
        if (role == "admin")
            return true;

        if (role != "teacher")
            return false;

        // Only the map row is consulted, not DATA_STUDENT_INFO, so this does not check that the
        // student exists or is active. Restore depends on this to reach soft-deleted rows, and
        // each endpoint reports a missing student itself with 404.
        var mapping = await conn.ExecuteScalarAsync<long>(@"
            SELECT COUNT(1) FROM DATA_TEACHER_STUDENT_MAP
            WHERE teacher_id = @teacherId AND student_id = @studentId;
        ", new { teacherId, studentId });

        // COUNT comes back as a 64-bit SQLite integer, hence long; any count above zero grants
        // access.
        return mapping > 0;
    }

    /// <summary>
    /// 엔드포인트용 공통 접근 체크.
    /// 호출자(role, userId)를 가져와 DB를 열고 CanAccessStudentAsync를 호출한다.
    /// true 를 반환하면 "통과", false 를 반환하면 "차단"(호출부에서 Forbid).
    /// </summary>
    private async Task<bool> EnsureCanAccessAsync(int studentId)
    {
        var (role, userId) = GetCaller();

        // 학생 계정은 이 엔드포인트 자체가 차단되어 있지만 방어적으로 한 번 더 체크.
        if (!IsTeacherOrAdmin(role))
            return false;

        // This connection is disposed when the method returns. The endpoints open a second
        // connection afterwards for their own queries.
        using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        return await CanAccessStudentAsync(conn, role, userId, studentId);
    }

    // DATA_USER_LOC 조인 결과를 받기 위한 Dapper 매핑용 내부 클래스.
    private class UserLocRow
    {
        /// <summary>
        /// Property names must match the SQL column aliases, because Dapper maps columns by name.
        /// </summary>
        public int StudentId { get; set; }
        public string ModuleName { get; set; } = string.Empty;
        public int CurrentLevel { get; set; }
        public int CurrentUnitId { get; set; }
        public int CurrentWordNo { get; set; }
        public string? StudyPhase { get; set; }
    }

    // DATA_WORD_STATUS 집계 결과 매핑용.
    private class MasteryRow
    {
        public int StudentId { get; set; }
        public int MasteryLevel { get; set; }
        public int Cnt { get; set; }
    }

    // GetById용 단일 학생 모듈 정보 조회 매핑.
    private class UserLocRowSingle
    {
        public string ModuleName { get; set; } = string.Empty;
        public int CurrentLevel { get; set; }
        public int CurrentUnitId { get; set; }
        public int CurrentWordNo { get; set; }
        public string? StudyPhase { get; set; }
    }

    private class MasteryRowSingle
    {
        public int MasteryLevel { get; set; }
        public int Cnt { get; set; }
    }

    // GET /api/students
    // Action: DATA_STUDENT_INFO 전체 + DATA_USER_LOC(Word/Grammar/Syntax 3행 분리) 조인해서 StudentSummaryDto 리스트 반환.
    // Request Body: 없음.
    // Response Body: 200 OK - List<StudentSummaryDto>
    //   StudentSummaryDto = StudentDto + Word/Grammar/Syntax + WordMastery0~4
    // 호출자 역할 기준 필터:
    //   - admin: 전체 반환
    //   - teacher: DATA_TEACHER_STUDENT_MAP INNER JOIN 으로 매칭되는 학생만
    //   - student: 403 Forbid
    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        // The role is checked before the connection is opened, so a rejected caller costs no
        // database work.
        var (role, userId) = GetCaller();
        if (!IsTeacherOrAdmin(role))
            return Forbid();

        using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        // 역할에 따라 조회 쿼리를 갈아끼운다.
        //  - admin: 기존 쿼리 그대로 (전체)
        //  - teacher: INNER JOIN DATA_TEACHER_STUDENT_MAP ON student_id, teacher_id = @teacherId (본인 매칭만)
        string studentSql;
        if (role == "admin")
        {
            // In SQLite LIKE the underscore matches any one character and ASCII letters compare
            // case-insensitively. So 'DELETED_%' matches every code that begins with "deleted" in
            // any letter case and has at least one more character. Every active/deleted filter in
            // this class uses this same pattern.
            studentSql = @"
                SELECT
                    student_id            AS StudentId,
                    academy_code          AS AcademyCode,
                    student_code          AS StudentCode,
                    name                  AS Name,
                    level                 AS Level,
                    orientation_completed AS OrientationCompleted,
                    class_id              AS ClassId
                FROM DATA_STUDENT_INFO
                WHERE student_code NOT LIKE 'DELETED_%'
                ORDER BY student_id;
            ";
        }
        else
        {
            studentSql = @"
                SELECT
                    s.student_id            AS StudentId,
                    s.academy_code          AS AcademyCode,
                    s.student_code          AS StudentCode,
                    s.name                  AS Name,
                    s.level                 AS Level,
                    s.orientation_completed AS OrientationCompleted,
                    s.class_id              AS ClassId
                FROM DATA_STUDENT_INFO s
                    INNER JOIN DATA_TEACHER_STUDENT_MAP m
                        ON s.student_id = m.student_id
                WHERE s.student_code NOT LIKE 'DELETED_%'
                  AND m.teacher_id = @teacherId
                ORDER BY s.student_id;
            ";
        }

        // The admin query has no @teacherId; the same parameter object serves both branches.
        var students = (await conn.QueryAsync<StudentSummaryDto>(studentSql, new { teacherId = userId })).ToList();

        // An empty list returns here and skips the two table-wide queries below.
        if (students.Count == 0) return Ok(students);

        // 2) DATA_USER_LOC 전체를 한 번에 가져옴
        var locs = (await conn.QueryAsync<UserLocRow>(@"
            SELECT
                student_id      AS StudentId,
                module_name     AS ModuleName,
                current_level   AS CurrentLevel,
                current_unit_id AS CurrentUnitId,
                current_word_no AS CurrentWordNo,
                study_phase     AS StudyPhase
            FROM DATA_USER_LOC;
        ")).ToList();

        // 3) DATA_WORD_STATUS 집계(Mastery0~4) - Dashboard용이므로 전체 학생 집계로 한 번에 가져옴
        var masteries = (await conn.QueryAsync<MasteryRow>(@"
            SELECT
                student_id    AS StudentId,
                mastery_level AS MasteryLevel,
                COUNT(*)      AS Cnt
            FROM DATA_WORD_STATUS
            GROUP BY student_id, mastery_level;
        ")).ToList();

        // 4) StudentId 기준으로 LOC을 3행으로 분리(WORD/GRAMMAR/SYNTAX)
        var locsByStudent = locs.GroupBy(l => l.StudentId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var masteriesByStudent = masteries.GroupBy(m => m.StudentId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // 5) students 리스트에 채움
        foreach (var s in students)
        {
            // Both lookups hold every student in the tables, not only the visible ones. Entries
            // for students outside the list are never read.
            if (locsByStudent.TryGetValue(s.StudentId, out var sLocs))
            {
                // If a student has several rows with the same module name, the first one returned
                // wins. A missing module yields null through ToModuleDto.
                s.Word = ToModuleDto(sLocs.FirstOrDefault(l => l.ModuleName == "WORD"));
                s.Grammar = ToModuleDto(sLocs.FirstOrDefault(l => l.ModuleName == "GRAMMAR"));
                s.Syntax = ToModuleDto(sLocs.FirstOrDefault(l => l.ModuleName == "SYNTAX"));
            }

            // Students with no DATA_WORD_STATUS rows keep the DTO's default counts.
            if (masteriesByStudent.TryGetValue(s.StudentId, out var sMasteries))
            {
                foreach (var m in sMasteries)
                {
                    // Levels outside 0–4 have no field and are dropped, so the five counts can sum
                    // to less than the student's row total. Example: rows at levels 0, 0, 3 and 7
                    // give WordMastery0=2 and WordMastery3=1, and the level-7 row is counted
                    // nowhere.
                    switch (m.MasteryLevel)
                    {
                        case 0: s.WordMastery0 = m.Cnt; break;
                        case 1: s.WordMastery1 = m.Cnt; break;
                        case 2: s.WordMastery2 = m.Cnt; break;
                        case 3: s.WordMastery3 = m.Cnt; break;
                        case 4: s.WordMastery4 = m.Cnt; break;
                    }
                }
            }
        }

        return Ok(students);
    }

    // GET /api/students/deleted
    // Action: "탈락(soft delete)"된 학생(student_code가 'DELETED_%'로 시작)을 GetAll과 같은 역할 필터로 전수 반환.
    //         Restore 화면에 보여주기 위한 목록. ModuleName/집계는 불필요하므로 학생 기본 정보만 돌려준다.
    // Request Body: 없음.
    // Response Body: 200 OK - List<StudentSummaryDto> (Word/Grammar/Syntax/WordMastery는 null/0)
    // 호출자 역할 기준 필터:
    //   - admin: 전체 탈락 학생
    //   - teacher: DATA_TEACHER_STUDENT_MAP에 매칭되는 학생만
    //   - student: 403 Forbid
    [HttpGet("deleted")]
    public async Task<IActionResult> GetDeleted()
    {
        var (role, userId) = GetCaller();
        if (!IsTeacherOrAdmin(role))
            return Forbid();

        using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        // Same role split as GetAll, with the filter turned into LIKE so that only soft-deleted
        // rows are returned.
        string sql;
        if (role == "admin")
        {
            sql = @"
                SELECT
                    student_id            AS StudentId,
                    academy_code          AS AcademyCode,
                    student_code          AS StudentCode,
                    name                  AS Name,
                    level                 AS Level,
                    orientation_completed AS OrientationCompleted,
                    class_id              AS ClassId
                FROM DATA_STUDENT_INFO
                WHERE student_code LIKE 'DELETED_%'
                ORDER BY student_id;
            ";
        }
        else
        {
            sql = @"
                SELECT
                    s.student_id            AS StudentId,
                    s.academy_code          AS AcademyCode,
                    s.student_code          AS StudentCode,
                    s.name                  AS Name,
                    s.level                 AS Level,
                    s.orientation_completed AS OrientationCompleted,
                    s.class_id              AS ClassId
                FROM DATA_STUDENT_INFO s
                    INNER JOIN DATA_TEACHER_STUDENT_MAP m
                        ON s.student_id = m.student_id
                WHERE s.student_code LIKE 'DELETED_%'
                  AND m.teacher_id = @teacherId
                ORDER BY s.student_id;
            ";
        }

        // Only the base columns are selected, so Word/Grammar/Syntax and the mastery counts stay
        // at their DTO defaults.
        var rows = (await conn.QueryAsync<StudentSummaryDto>(sql, new { teacherId = userId })).ToList();
        return Ok(rows);
    }

    // UserLocRow -> ModuleLocDto 변환 헬퍼
    private static ModuleLocDto? ToModuleDto(UserLocRow? row)
    {
        // A missing module row maps to null rather than to an empty DTO. A NULL study_phase
        // becomes an empty string, so StudyPhase is never null in the response.
        if (row == null) return null;
        return new ModuleLocDto
        {
            CurrentLevel = row.CurrentLevel,
            CurrentUnitId = row.CurrentUnitId,
            CurrentWordNo = row.CurrentWordNo,
            StudyPhase = row.StudyPhase ?? string.Empty
        };
    }

    // GET /api/students/{id}
    // Action: DATA_STUDENT_INFO 한 건 + DATA_USER_LOC(Word/Grammar/Syntax 3행) + DATA_WORD_STATUS 집계를 합쳐 StudentSummaryDto 로 반환.
    //         상세 페이지에서 "현재 레벨/스케줄" 표시 및 Word 마스터리(0~4) 표시에 사용.
    // Request Body: 없음.
    // Response Body: 200 OK - StudentSummaryDto, 404 Not Found (없는 student_id 또는 DELETED_ 상태)
    // 접근 가드: GetCaller() role 조회 후 teacher / admin 만 허용, student 는 Forbid.
    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetById(int id)
    {
        var (role, userId) = GetCaller();
        if (!IsTeacherOrAdmin(role))
            return Forbid();

        using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        // Access is checked before existence. A teacher without a mapping gets 403 even for an id
        // that does not exist, while an admin gets 404.
        if (!await CanAccessStudentAsync(conn, role, userId, id))
            return Forbid();

        var student = await conn.QuerySingleOrDefaultAsync<StudentSummaryDto>(@"
            SELECT
                student_id            AS StudentId,
                academy_code          AS AcademyCode,
                student_code          AS StudentCode,
                name                  AS Name,
                level                 AS Level,
                orientation_completed AS OrientationCompleted,
                class_id              AS ClassId
            FROM DATA_STUDENT_INFO
            WHERE student_id = @id
              AND student_code NOT LIKE 'DELETED_%';
        ", new { id });

        // Soft-deleted rows are excluded here, so an id that appears only in the deleted list
        // answers 404.
        if (student == null)
            return NotFound(new { error = $"학생 id={id} 를 찾을 수 없습니다." });

        var locs = (await conn.QueryAsync<UserLocRowSingle>(@"
            SELECT
                module_name     AS ModuleName,
                current_level   AS CurrentLevel,
                current_unit_id AS CurrentUnitId,
                current_word_no AS CurrentWordNo,
                study_phase     AS StudyPhase
            FROM DATA_USER_LOC
            WHERE student_id = @id;
        ", new { id })).ToList();

        // Only the three summary modules are picked out of the up to nine rows returned.
        student.Word = ToModuleDtoSingle(locs.FirstOrDefault(l => l.ModuleName == "WORD"));
        student.Grammar = ToModuleDtoSingle(locs.FirstOrDefault(l => l.ModuleName == "GRAMMAR"));
        student.Syntax = ToModuleDtoSingle(locs.FirstOrDefault(l => l.ModuleName == "SYNTAX"));

        var masteries = await conn.QueryAsync<MasteryRowSingle>(@"
            SELECT
                mastery_level AS MasteryLevel,
                COUNT(*)      AS Cnt
            FROM DATA_WORD_STATUS
            WHERE student_id = @id
            GROUP BY mastery_level;
        ", new { id });

        // Same 0–4 mapping as GetAll: other levels are ignored, and levels with no rows keep the
        // DTO default.
        foreach (var m in masteries)
        {
            switch (m.MasteryLevel)
            {
                case 0: student.WordMastery0 = m.Cnt; break;
                case 1: student.WordMastery1 = m.Cnt; break;
                case 2: student.WordMastery2 = m.Cnt; break;
                case 3: student.WordMastery3 = m.Cnt; break;
                case 4: student.WordMastery4 = m.Cnt; break;
            }
        }

        return Ok(student);
    }

    /// <summary>
    /// UserLocRowSingle -> ModuleLocDto 변환 헬퍼 (GetById 전용)
    /// </summary>
    private static ModuleLocDto? ToModuleDtoSingle(UserLocRowSingle? row)
    {
        if (row == null) return null;
        return new ModuleLocDto
        {
            CurrentLevel = row.CurrentLevel,
            CurrentUnitId = row.CurrentUnitId,
            CurrentWordNo = row.CurrentWordNo,
            StudyPhase = row.StudyPhase ?? string.Empty
        };
    }

    // GET /api/students/{code}
    // Action: DATA_STUDENT_INFO에서 StudentCode 기준 학생 한 건 조회
    // Request Body: 없음
    // Response Body: 200 OK - StudentDto, 404 Not Found
    [HttpGet("{code}")]
    public async Task<IActionResult> GetByCode(string code)
    {
        // Route precedence sends integer segments to GetById ({id:int}) and the literal "deleted"
        // to GetDeleted. This action therefore only receives codes that are neither plain integers
        // nor "deleted".
        var (role, userId) = GetCaller();
        if (!IsTeacherOrAdmin(role))
            return Forbid();

        using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        // This lookup has no student_code filter, so it also matches rows whose code carries the
        // DELETED_ prefix.
        var row = await conn.QuerySingleOrDefaultAsync<StudentDto>(@"
            SELECT
                student_id            AS StudentId,
                academy_code          AS AcademyCode,
                student_code          AS StudentCode,
                name                  AS Name,
                level                 AS Level,
                orientation_completed AS OrientationCompleted,
                class_id              AS ClassId
            FROM DATA_STUDENT_INFO
            WHERE student_code = @code;
        ", new { code });

        // The row is looked up before access is checked. A missing code answers 404 to any teacher
        // or admin, while an existing one answers 403 to a teacher without a mapping.
        if (row == null)
            return NotFound(new { error = $"학생 코드 '{code}' 를 찾을 수 없습니다." });

        // 교사는 연결된 학생만 상세 조회 가능. CanAccessStudentAsync는 admin=true,
        // teacher=map 존재 여부, 그 외 role=false로 판정한다.
        if (!await CanAccessStudentAsync(conn, role, userId, row.StudentId))
            return Forbid();

        return Ok(row);
    }

    // POST /api/students
    // Action:
    //   1) student_code 중복 체크
    //   2) DATA_STUDENT_INFO 에 관리 테이블 정보(orientation_completed=0, class_id)와 함께 삽입
    //   3) 9개 모듈( Word/Grammar/Syntax/Reading/Speaking/Writing/Listening/Phonics/Reading2 )에
    //      대해 DATA_USER_LOC 을 순서대로 삽입한다.
    //      각 모듈의 current_level / is_study / is_homework / pace 는 dto.ModuleLevels /
    //      dto.ModuleActivations / dto.ModuleHomeworks / dto.ModulePaces 에서 꺼내 쓴다.
    //      dto에 해당 모듈이 없으면 기본값(level=0, is_study=0, is_homework=0, pace=1) 을 사용.
    //   4) 호출자가 teacher 이면 DATA_TEACHER_STUDENT_MAP 에 (teacher_id, student_id, assigned_at) 삽입
    //   단일 트랜잭션으로 원자성 보장.
    // Request Body: StudentCreateDto
    //   { academyCode, studentCode, name, level,
    //     moduleLevels:     { WORD|GRAMMAR|SYNTAX|READING|SPEAKING|WRITING|LISTENING|PHONICS|READING2 : 0~10 },
    //     moduleActivations:{ ... : 0 or 1 },
    //     moduleHomeworks:  { ... : 0 or 1 },
    //     modulePaces:      { ... : 1~4 , 기본 1} }
    // Response Body: 201 Created - StudentDto, 409 Conflict (중복)
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] StudentCreateDto dto)
    {
        // The caller is read here and again before the teacher mapping; both reads come from the
        // same request items.
        if (!IsTeacherOrAdmin(GetCaller().role))
            return Forbid();

        // Whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(dto.AcademyCode) ||
            string.IsNullOrWhiteSpace(dto.StudentCode) ||
            string.IsNullOrWhiteSpace(dto.Name))
        {
            return BadRequest(new { error = "AcademyCode, StudentCode, Name 은 필수입니다." });
        }
        // A new code may not look like a soft-deleted one, as in Update and Restore.
        if (dto.StudentCode.StartsWith("DELETED_"))
            return BadRequest(new { error = "StudentCode 는 'DELETED_' 로 시작할 수 없습니다." });

        // 9모듈 파라미터 딕셔너리는 모두 필수
        if (dto.ModuleLevels == null || dto.ModuleLevels.Count == 0)
            return BadRequest(new { error = "ModuleLevels 가 비어 있습니다. 9개 모듈의 레벨을 모두 전달해야 합니다." });
        // Each dictionary only has to be non-empty. Modules absent from a dictionary fall back to
        // level 0, inactive, no homework and pace 1 through the ModuleXxx helpers.
        if (dto.ModuleActivations == null || dto.ModuleActivations.Count == 0)
            return BadRequest(new { error = "ModuleActivations 가 비어 있습니다. 9개 모듈의 활성/비활성을 모두 전달해야 합니다." });
        if (dto.ModuleHomeworks == null || dto.ModuleHomeworks.Count == 0)
            return BadRequest(new { error = "ModuleHomeworks 가 비어 있습니다. 9개 모듈의 숙제 여부를 모두 전달해야 합니다." });
        if (dto.ModulePaces == null || dto.ModulePaces.Count == 0)
            return BadRequest(new { error = "ModulePaces 가 비어 있습니다. 9개 모듈의 pace 를 모두 전달해야 합니다." });

        using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        // The duplicate check, the class lookup and every insert share this transaction, so a
        // failure at any step leaves no partial student.
        using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();
        try
        {
            // 1) student_code 중복 체크
            var dup = await conn.ExecuteScalarAsync<long>(@"
                SELECT COUNT(1) FROM DATA_STUDENT_INFO
                WHERE student_code = @StudentCode;
            ", new { dto.StudentCode }, tx);

            // This compares the exact code, including codes of soft-deleted rows. Because Delete
            // rewrites a code to DELETED_..., the original code is free again after deletion.
            if (dup > 0)
            {
                // The transaction is rolled back before returning, and the using declaration then
                // disposes it.
                await tx.RollbackAsync();
                return Conflict(new { error = $"학생 코드 '{dto.StudentCode}' 는 이미 등록되어 있습니다." });
            }

            // 1.5) 해당 학원의 미배정 반을 동적으로 조회해 신규 학생에게 할당한다.
            //      DB에 해당 학원의 미배정 반이 없으면 500 으로 실패 처리.
            var defaultClassId = await _db.GetDefaultClassIdAsync(conn, tx, dto.AcademyCode);
            // A value of 0 or less means the academy has no unassigned class. Nothing has been
            // written yet, so the rollback discards only reads.
            if (defaultClassId <= 0)
            {
                await tx.RollbackAsync();
                return StatusCode(500, new { error = "미배정 반이 존재하지 않습니다. 학원 설정을 확인하세요." });
            }

            // 2) DATA_STUDENT_INFO 삽입
            var newId = await conn.ExecuteScalarAsync<long>(@"
                INSERT INTO DATA_STUDENT_INFO
                    (academy_code, student_code, name, level, orientation_completed, class_id)
                VALUES
                    (@AcademyCode, @StudentCode, @Name, @Level, 0, @defaultClassId);
                SELECT last_insert_rowid();
            ", new
            {
                dto.AcademyCode,
                dto.StudentCode,
                dto.Name,
                dto.Level,
                defaultClassId
            }, tx);

            // 3) DATA_USER_LOC 9모듈 순서 삽입.
            //    이미 같은 (student_id, module_name) 행이 있으면 INSERT OR IGNORE 로 건너뛴다.
            //    어느 모듈이든 dto 가 지정한 대로 level/is_study/is_homework/pace 가 저장된다.
            await conn.ExecuteAsync(@"
                INSERT OR IGNORE INTO DATA_USER_LOC
                    (student_id, module_name, current_level, current_word_no,
                     daily_word_count, study_phase, is_study, schedule_days, is_homework, pace)
                VALUES
                    (@studentId, 'WORD', @lvlWord, 0, 10, 'daily', @isWord, '12345', @hwWord, @paceWord);

                INSERT OR IGNORE INTO DATA_USER_LOC
                    (student_id, module_name, current_level, current_unit_id, is_study, schedule_days, is_homework, pace)
                VALUES
                    (@studentId, 'GRAMMAR', @lvlGrammar, 1, @isGrammar, '12345', @hwGrammar, @paceGrammar);

                INSERT OR IGNORE INTO DATA_USER_LOC
                    (student_id, module_name, current_level, current_unit_id, is_study, schedule_days, is_homework, pace)
                VALUES
                    (@studentId, 'SYNTAX', @lvlSyntax, 1, @isSyntax, '12345', @hwSyntax, @paceSyntax);

                INSERT OR IGNORE INTO DATA_USER_LOC
                    (student_id, module_name, current_level, current_unit_id, is_study, schedule_days, is_homework, pace)
                VALUES
                    (@studentId, 'READING', @lvlReading, 1, @isReading, '12345', @hwReading, @paceReading);

                INSERT OR IGNORE INTO DATA_USER_LOC
                    (student_id, module_name, current_level, current_unit_id, is_study, schedule_days, is_homework, pace)
                VALUES
                    (@studentId, 'SPEAKING', @lvlSpeaking, 1, @isSpeaking, '12345', @hwSpeaking, @paceSpeaking);

                INSERT OR IGNORE INTO DATA_USER_LOC
                    (student_id, module_name, current_level, current_unit_id, is_study, schedule_days, is_homework, pace)
                VALUES
                    (@studentId, 'WRITING', @lvlWriting, 1, @isWriting, '12345', @hwWriting, @paceWriting);

                INSERT OR IGNORE INTO DATA_USER_LOC
                    (student_id, module_name, current_level, current_unit_id, is_study, schedule_days, is_homework, pace)
                VALUES
                    (@studentId, 'LISTENING', @lvlListening, 1, @isListening, '12345', @hwListening, @paceListening);

                INSERT OR IGNORE INTO DATA_USER_LOC
                    (student_id, module_name, current_level, current_unit_id, is_study, schedule_days, is_homework, pace)
                VALUES
                    (@studentId, 'PHONICS', @lvlPhonics, 1, @isPhonics, '12345', @hwPhonics, @pacePhonics);

                INSERT OR IGNORE INTO DATA_USER_LOC
                    (student_id, module_name, current_level, current_unit_id, is_study, schedule_days, is_homework, pace)
                VALUES
                    (@studentId, 'READING2', @lvlReading2, 1, @isReading2, '12345', @hwReading2, @paceReading2);
            ", new
            {
                studentId = (int)newId,

                // WORD
                lvlWord = ModuleLevel("WORD", dto),
                hwWord = ModuleHomework("WORD", dto),
                isWord = ModuleActivation("WORD", dto),
                paceWord = ModulePace("WORD", dto),

                // GRAMMAR
                lvlGrammar = ModuleLevel("GRAMMAR", dto),
                hwGrammar = ModuleHomework("GRAMMAR", dto),
                isGrammar = ModuleActivation("GRAMMAR", dto),
                paceGrammar = ModulePace("GRAMMAR", dto),

                // SYNTAX
                lvlSyntax = ModuleLevel("SYNTAX", dto),
                hwSyntax = ModuleHomework("SYNTAX", dto),
                isSyntax = ModuleActivation("SYNTAX", dto),
                paceSyntax = ModulePace("SYNTAX", dto),

                // READING
                lvlReading = ModuleLevel("READING", dto),
                hwReading = ModuleHomework("READING", dto),
                isReading = ModuleActivation("READING", dto),
                paceReading = ModulePace("READING", dto),

                // SPEAKING
                lvlSpeaking = ModuleLevel("SPEAKING", dto),
                hwSpeaking = ModuleHomework("SPEAKING", dto),
                isSpeaking = ModuleActivation("SPEAKING", dto),
                paceSpeaking = ModulePace("SPEAKING", dto),

                // WRITING
                lvlWriting = ModuleLevel("WRITING", dto),
                hwWriting = ModuleHomework("WRITING", dto),
                isWriting = ModuleActivation("WRITING", dto),
                paceWriting = ModulePace("WRITING", dto),

                // LISTENING
                lvlListening = ModuleLevel("LISTENING", dto),
                hwListening = ModuleHomework("LISTENING", dto),
                isListening = ModuleActivation("LISTENING", dto),
                paceListening = ModulePace("LISTENING", dto),

                // PHONICS
                lvlPhonics = ModuleLevel("PHONICS", dto),
                hwPhonics = ModuleHomework("PHONICS", dto),
                isPhonics = ModuleActivation("PHONICS", dto),
                pacePhonics = ModulePace("PHONICS", dto),

                // READING2
                lvlReading2 = ModuleLevel("READING2", dto),
                hwReading2 = ModuleHomework("READING2", dto),
                isReading2 = ModuleActivation("READING2", dto),
                paceReading2 = ModulePace("READING2", dto),
            }, tx);

            // 4) 교사 매핑
            var (callerRole, callerUserId) = GetCaller();
            // Only a teacher with a positive id is mapped. A student created by an admin has no
            // map row, so no teacher reaches it until such a row exists. assigned_at is the UTC
            // time in round-trip "o" format, ending in "Z".
            if (callerRole == "teacher" && callerUserId > 0)
            {
                await conn.ExecuteAsync(@"
                    INSERT OR IGNORE INTO DATA_TEACHER_STUDENT_MAP
                        (teacher_id, student_id, assigned_at)
                    VALUES
                        (@teacherId, @studentId, @assignedAt);
                ", new { teacherId = callerUserId, studentId = (int)newId, assignedAt = DateTime.UtcNow.ToString("o") }, tx);
            }

            // The commit makes the student row, its nine DATA_USER_LOC rows and the optional map
            // row visible together. WORD starts at word 0 with 10 daily words in phase 'daily'.
            // The other eight modules start at unit 1. All nine get schedule '12345' rather than
            // the class schedule, which only UpdateClass copies in.
            await tx.CommitAsync();

            // newId came from the trailing SELECT last_insert_rowid() in the same command, the
            // only statement there that returns a row. The response is built from the request and
            // the chosen class rather than re-read, with OrientationCompleted false as inserted.
            var created = new StudentDto
            {
                StudentId = (int)newId,
                AcademyCode = dto.AcademyCode,
                StudentCode = dto.StudentCode,
                Name = dto.Name,
                Level = dto.Level,
                OrientationCompleted = false,
                ClassId = defaultClassId
            };

            // The Location header points at GetByCode with the new code.
            return CreatedAtAction(nameof(GetByCode), new { code = dto.StudentCode }, created);
        }
        catch
        {
            // Any exception rolls back every write of this request and is rethrown unchanged.
            await tx.RollbackAsync();
            throw;
        }
    }

    // PUT /api/students/{id}
    // Action: DATA_STUDENT_INFO 이름·학생번호·레벨 수정. DATA_USER_LOC 은 건드리지 않음.
    // Request Body: StudentUpdateDto { Name, StudentCode, Level }
    // Response Body: 204 No Content - 성공, 400 Bad Request (StudentCode가 'DELETED_'로 시작),
    //                404 Not Found, 409 Conflict (StudentCode 중복)
    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, [FromBody] StudentUpdateDto dto)
    {
        // Input is validated before the access check, so a malformed body answers 400 even to a
        // caller who would get 403.
        if (string.IsNullOrWhiteSpace(dto.Name))
            return BadRequest(new { error = "Name 은 필수입니다." });

        if (string.IsNullOrWhiteSpace(dto.StudentCode))
            return BadRequest(new { error = "StudentCode 는 필수입니다." });

        // Rejecting the prefix keeps an active student from being read as soft-deleted by the
        // 'DELETED_%' filters.
        if (dto.StudentCode.StartsWith("DELETED_"))
            return BadRequest(new { error = "StudentCode 는 'DELETED_' 로 시작할 수 없습니다." });

        if (!await EnsureCanAccessAsync(id))
            return Forbid();

        using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        var exists = await conn.ExecuteScalarAsync<long>(@"
            SELECT COUNT(1) FROM DATA_STUDENT_INFO
            WHERE student_id = @id
              AND student_code NOT LIKE 'DELETED_%';
        ", new { id });

        // Soft-deleted students answer 404 here and must be restored first.
        if (exists == 0)
            return NotFound(new { error = $"학생 id={id} 를 찾을 수 없습니다." });

        // Excluding the student's own id lets a request keep its current code. Soft-deleted rows
        // are skipped, since the incoming code can never carry their prefix.
        var dup = await conn.ExecuteScalarAsync<long>(@"
            SELECT COUNT(1) FROM DATA_STUDENT_INFO
            WHERE student_code = @StudentCode
              AND student_id <> @id
              AND student_code NOT LIKE 'DELETED_%';
        ", new { dto.StudentCode, id });

        if (dup > 0)
            return Conflict(new { error = $"학생 코드 '{dto.StudentCode}' 는 이미 사용 중입니다." });

        await conn.ExecuteAsync(@"
            UPDATE DATA_STUDENT_INFO
            SET name         = @Name,
                student_code = @StudentCode,
                level        = @Level
            WHERE student_id = @id;
        ", new { id, dto.Name, dto.StudentCode, dto.Level });

        // Only name, code and level change; the class and the module rows are untouched.
        return NoContent();
    }

    // PUT /api/students/{id}/userloc/{moduleName}
    // Action: DATA_USER_LOC의 current_level / is_study / is_homework / pace 갱신
    // Request Body: UserLocUpdateDto { CurrentLevel(0~10), IsStudy(0|1), IsHomework(0|1), Pace(1~4) }
    // Response Body: 204 No Content - 성공, 400 Bad Request (파라미터 범위 위반), 404 Not Found (모듈 행 없음)
    // 접근 가드: EnsureCanAccessAsync 로 teacher는 자신의 매핑 학생만, admin은 전체, student는 Forbid.
    // 참고: moduleName 은 WORD | GRAMMAR | SYNTAX | READING | SPEAKING | WRITING | LISTENING | PHONICS | READING2 (대소문자 무시).
    [HttpPut("{id:int}/userloc/{moduleName}")]
    public async Task<IActionResult> UpdateUserLoc(int id, string moduleName, [FromBody] UserLocUpdateDto dto)
    {
        if (string.IsNullOrWhiteSpace(moduleName))
            return BadRequest(new { error = "moduleName 은 필수입니다." });

        // Ranges checked here: level 0–10, flags 0 or 1, pace 1–4, the same ranges documented for
        // create and restore.
        if (dto.CurrentLevel < 0 || dto.CurrentLevel > 10)
            return BadRequest(new { error = "CurrentLevel 은 0~10 사이여야 합니다." });

        if (dto.IsStudy != 0 && dto.IsStudy != 1)
            return BadRequest(new { error = "IsStudy 는 0 또는 1 이어야 합니다." });

        if (dto.IsHomework != 0 && dto.IsHomework != 1)
            return BadRequest(new { error = "IsHomework 는 0 또는 1 이어야 합니다." });

        if (dto.Pace < 1 || dto.Pace > 4)
            return BadRequest(new { error = "Pace 는 1~4 사이여야 합니다." });

        if (!await EnsureCanAccessAsync(id))
            return Forbid();

        using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        // Module names are stored upper-case, so "word" or "Word" in the URL finds the 'WORD' row.
        // ToUpperInvariant keeps the result independent of the server culture.
        var normalizedModule = moduleName.ToUpperInvariant();

        var locExists = await conn.ExecuteScalarAsync<long>(@"
            SELECT COUNT(1) FROM DATA_USER_LOC
            WHERE student_id = @id AND module_name = @moduleName;
        ", new { id, moduleName = normalizedModule });

        // There is no list of allowed names; an unknown module finds no row and answers 404.
        // Soft-deleted students are not filtered out, so their module rows can still be updated.
        if (locExists == 0)
            return NotFound(new { error = $"학생 id={id} 의 모듈 '{normalizedModule}' 행이 없습니다." });

        // Unit, word number, phase and schedule are left as they are.
        await conn.ExecuteAsync(@"
            UPDATE DATA_USER_LOC
            SET current_level = @currentLevel,
                is_study      = @isStudy,
                is_homework   = @isHomework,
                pace          = @pace
            WHERE student_id = @id AND module_name = @moduleName;
        ", new { id, moduleName = normalizedModule, currentLevel = dto.CurrentLevel, isStudy = dto.IsStudy, isHomework = dto.IsHomework, pace = dto.Pace });

        return NoContent();
    }

    // DELETE /api/students/{id}
    // Action: DATA_STUDENT_INFO 에서 물리 삭제하지 않고 student_code 를 DELETED_{name}_{code} 로 업데이트(soft delete)
    // Request Body: 없음
    // Response Body: 204 No Content - 성공, 404 Not Found (없는 student_id 또는 이미 DELETED_ 상태)
    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        if (!await EnsureCanAccessAsync(id))
            return Forbid();

        using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        // A row that already carries the prefix answers 404, so deleting twice never stacks
        // prefixes.
        var exists = await conn.ExecuteScalarAsync<long>(@"
            SELECT COUNT(1) FROM DATA_STUDENT_INFO
            WHERE student_id = @id
              AND student_code NOT LIKE 'DELETED_%';
        ", new { id });

        if (exists == 0)
            return NotFound(new { error = $"학생 id={id} 를 찾을 수 없습니다." });

        // The name and the old code follow the prefix, so name "A" with code "S001" becomes
        // "DELETED_A_S001". Module rows, results, mastery rows and map rows are kept; Restore
        // resets the module rows later.
        await conn.ExecuteAsync(@"
            UPDATE DATA_STUDENT_INFO
            SET student_code = 'DELETED_' || name || '_' || student_code
            WHERE student_id = @id;
        ", new { id });

        return NoContent();
    }

    // POST /api/students/{id}/restore
    // Action: 탈락(soft delete) 학생을 복구. student_code 가 'DELETED_'로 시작하는 행만 대상으로 하며,
    //         새 student_code / name / level 을 할당하고 class_id 는 해당 학원의 default class(미배정) 로 되돌린다.
    //         DATA_USER_LOC 은 DELETE 후에도 유지되므로 Word/Grammar/Syntax/Reading/Speaking/Writing/Listening/Phonics/Reading2 행을
    //         UPDATE 한다: current_level / is_study / is_homework / pace 는 dto 값으로,
    //         current_word_no / current_unit_id / schedule_days 는 초기값(0, 1, '12345') 으로.
    //         모두 단일 트랜잭션으로 처리한다.
    // Request Body: StudentRestoreDto
    //   { name, studentCode,
    //     moduleLevels:     { WORD|GRAMMAR|SYNTAX|READING|SPEAKING|WRITING|LISTENING|PHONICS|READING2 : 0~10 },
    //     moduleActivations:{ ... : 0 or 1 },
    //     moduleHomeworks:  { ... : 0 or 1 },
    //     modulePaces:      { ... : 1~4 } }
    //   (level 은 9모듈 중 READING 의 레벨을 대표 level 로 저장)
    // Response Body: 204 No Content - 성공, 400 Bad Request (Name/StudentCode 누락/DELETED_ 접두어), 404 Not Found (DELETED_ 상태 학생 없음), 409 Conflict (StudentCode 중복)
    // 접근 가드: EnsureCanAccessAsync 로 teacher는 자신의 매핑 학생만, admin은 전체, student는 Forbid.
    [HttpPost("{id:int}/restore")]
    public async Task<IActionResult> Restore(int id, [FromBody] StudentRestoreDto dto)
    {
        // Body checks run before the access guard, in the same order as Update.
        if (string.IsNullOrWhiteSpace(dto.Name) || string.IsNullOrWhiteSpace(dto.StudentCode))
            return BadRequest(new { error = "Name 과 StudentCode 는 필수입니다." });

        // A prefixed code would leave the row matching the deleted filter after restore.
        if (dto.StudentCode.StartsWith("DELETED_"))
            return BadRequest(new { error = "StudentCode 는 'DELETED_' 로 시작할 수 없습니다." });

        if (dto.ModuleLevels == null || dto.ModuleLevels.Count == 0)
            return BadRequest(new { error = "ModuleLevels 가 비어 있습니다. 9개 모듈의 레벨을 모두 전달해야 합니다." });

        if (dto.ModuleActivations == null || dto.ModuleActivations.Count == 0)
            return BadRequest(new { error = "ModuleActivations 가 비어 있습니다. 9개 모듈의 활성/비활성을 모두 전달해야 합니다." });

        if (dto.ModuleHomeworks == null || dto.ModuleHomeworks.Count == 0)
            return BadRequest(new { error = "ModuleHomeworks 가 비어 있습니다. 9개 모듈의 숙제 여부를 모두 전달해야 합니다." });

        if (dto.ModulePaces == null || dto.ModulePaces.Count == 0)
            return BadRequest(new { error = "ModulePaces 가 비어 있습니다. 9개 모듈의 pace 를 모두 전달해야 합니다." });

        // The guard looks only at the map, so a teacher still mapped to a soft-deleted student may
        // restore it.
        if (!await EnsureCanAccessAsync(id))
            return Forbid();

        using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        // 탈락 상태(DELETED_ prefix)인 학생만 복구 대상. academy_code 도 함께 읽어옴.
        var academyCode = await conn.QuerySingleOrDefaultAsync<string>(@"
            SELECT academy_code FROM DATA_STUDENT_INFO
            WHERE student_id = @id
              AND student_code LIKE 'DELETED_%';
        ", new { id });

        // A row that is not soft-deleted, does not exist, or has a NULL academy_code all give null
        // here and answer 404.
        if (academyCode == null)
            return NotFound(new { error = $"탈락 상태인 학생 id={id} 를 찾을 수 없습니다." });

        // 복구하려는 student_code 가 다른 학생에게 이미 점유돼 있으면 409.
        var conflict = await conn.ExecuteScalarAsync<long>(@"
            SELECT COUNT(1) FROM DATA_STUDENT_INFO
            WHERE student_code = @StudentCode
              AND student_code NOT LIKE 'DELETED_%';
        ", new { dto.StudentCode });

        // The row being restored is soft-deleted and never matches, so this only catches active
        // students holding the requested code.
        if (conflict > 0)
            return Conflict(new { error = $"학생 코드 '{dto.StudentCode}' 는 이미 사용 중입니다." });

        // 9모듈 중 대표 레벨은 READING 을 사용한다.
        var repLevel = ModuleLevel("READING", dto);

        // The transaction spans the class lookup and both updates; the reads above are outside it.
        using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();
        try
        {
            // 미배정 반(동적 조회 — INSERT 경로와 동일 규칙) 조회.
            // 없으면 단일 트랜잭션 실패 처리(500).
            var defaultClassId = await _db.GetDefaultClassIdAsync(conn, tx, academyCode);
            // The academy_code read above chooses the class, so the student returns to the
            // unassigned class of its own academy.
            if (defaultClassId <= 0)
            {
                await tx.RollbackAsync();
                return StatusCode(500, new { error = "미배정 반이 존재하지 않습니다. 학원 설정을 확인하세요." });
            }

            // 2) DATA_STUDENT_INFO 복구 (soft delete 해제 + 미배정 반으로 리셋)
            await conn.ExecuteAsync(@"
                UPDATE DATA_STUDENT_INFO
                SET student_code = @StudentCode,
                    name         = @Name,
                    level        = @Level,
                    class_id     = @defaultClassId
                WHERE student_id = @id;
            ", new { id, dto.StudentCode, dto.Name, Level = repLevel, defaultClassId }, tx);

            // 3) DATA_USER_LOC 9모듈 갱신
            //    각 학습 모듈의 level/is_study/is_homework/pace 를 각각 설정하고,
            //    진도·스케줄은 초기값(0/1/12345) 으로 리셋한다.
            //    moduleLevels/moduleActivations/moduleHomeworks/modulePaces 에 없는 모듈이 있으면 각 필드 기본값을 사용.
            await conn.ExecuteAsync(@"
                UPDATE DATA_USER_LOC
                SET current_level = CASE module_name
                        WHEN 'WORD'      THEN @lvlWord
                        WHEN 'GRAMMAR'   THEN @lvlGrammar
                        WHEN 'SYNTAX'    THEN @lvlSyntax
                        WHEN 'READING'   THEN @lvlReading
                        WHEN 'SPEAKING'  THEN @lvlSpeaking
                        WHEN 'WRITING'   THEN @lvlWriting
                        WHEN 'LISTENING' THEN @lvlListening
                        WHEN 'PHONICS'   THEN @lvlPhonics
                        WHEN 'READING2'  THEN @lvlReading2
                        ELSE current_level
                    END,
                    is_study = CASE module_name
                        WHEN 'WORD'      THEN @isWord
                        WHEN 'GRAMMAR'   THEN @isGrammar
                        WHEN 'SYNTAX'    THEN @isSyntax
                        WHEN 'READING'   THEN @isReading
                        WHEN 'SPEAKING'  THEN @isSpeaking
                        WHEN 'WRITING'   THEN @isWriting
                        WHEN 'LISTENING' THEN @isListening
                        WHEN 'PHONICS'   THEN @isPhonics
                        WHEN 'READING2'  THEN @isReading2
                        ELSE is_study
                    END,
                    is_homework = CASE module_name
                        WHEN 'WORD'      THEN @hwWord
                        WHEN 'GRAMMAR'   THEN @hwGrammar
                        WHEN 'SYNTAX'    THEN @hwSyntax
                        WHEN 'READING'   THEN @hwReading
                        WHEN 'SPEAKING'  THEN @hwSpeaking
                        WHEN 'WRITING'   THEN @hwWriting
                        WHEN 'LISTENING' THEN @hwListening
                        WHEN 'PHONICS'   THEN @hwPhonics
                        WHEN 'READING2'  THEN @hwReading2
                        ELSE is_homework
                    END,
                    pace = CASE module_name
                        WHEN 'WORD'      THEN @paceWord
                        WHEN 'GRAMMAR'   THEN @paceGrammar
                        WHEN 'SYNTAX'    THEN @paceSyntax
                        WHEN 'READING'   THEN @paceReading
                        WHEN 'SPEAKING'  THEN @paceSpeaking
                        WHEN 'WRITING'   THEN @paceWriting
                        WHEN 'LISTENING' THEN @paceListening
                        WHEN 'PHONICS'   THEN @pacePhonics
                        WHEN 'READING2'  THEN @paceReading2
                        ELSE pace
                    END,
                    current_word_no = 0,
                    current_unit_id = 1,
                    schedule_days   = '12345'
                WHERE student_id = @id;
            ", new
            {
                id,

                // WORD
                lvlWord = ModuleLevel("WORD", dto),
                isWord = ModuleActivation("WORD", dto),
                hwWord = ModuleHomework("WORD", dto),
                paceWord = ModulePace("WORD", dto),

                // GRAMMAR
                lvlGrammar = ModuleLevel("GRAMMAR", dto),
                isGrammar = ModuleActivation("GRAMMAR", dto),
                hwGrammar = ModuleHomework("GRAMMAR", dto),
                paceGrammar = ModulePace("GRAMMAR", dto),

                // SYNTAX
                lvlSyntax = ModuleLevel("SYNTAX", dto),
                isSyntax = ModuleActivation("SYNTAX", dto),
                hwSyntax = ModuleHomework("SYNTAX", dto),
                paceSyntax = ModulePace("SYNTAX", dto),

                // READING
                lvlReading = repLevel,
                isReading = ModuleActivation("READING", dto),
                hwReading = ModuleHomework("READING", dto),
                paceReading = ModulePace("READING", dto),

                // SPEAKING
                lvlSpeaking = ModuleLevel("SPEAKING", dto),
                isSpeaking = ModuleActivation("SPEAKING", dto),
                hwSpeaking = ModuleHomework("SPEAKING", dto),
                paceSpeaking = ModulePace("SPEAKING", dto),

                // WRITING
                lvlWriting = ModuleLevel("WRITING", dto),
                isWriting = ModuleActivation("WRITING", dto),
                hwWriting = ModuleHomework("WRITING", dto),
                paceWriting = ModulePace("WRITING", dto),

                // LISTENING
                lvlListening = ModuleLevel("LISTENING", dto),
                isListening = ModuleActivation("LISTENING", dto),
                hwListening = ModuleHomework("LISTENING", dto),
                paceListening = ModulePace("LISTENING", dto),

                // PHONICS
                lvlPhonics = ModuleLevel("PHONICS", dto),
                isPhonics = ModuleActivation("PHONICS", dto),
                hwPhonics = ModuleHomework("PHONICS", dto),
                pacePhonics = ModulePace("PHONICS", dto),

                // READING2
                lvlReading2 = ModuleLevel("READING2", dto),
                isReading2 = ModuleActivation("READING2", dto),
                hwReading2 = ModuleHomework("READING2", dto),
                paceReading2 = ModulePace("READING2", dto),
            }, tx);

            // The DATA_USER_LOC update only changes existing rows and inserts none, so a missing
            // module row stays missing. Module names outside the nine keep their level, flags and
            // pace through the ELSE branches, but still get word 0, unit 1 and schedule '12345'.
            // study_phase and daily_word_count are not reset. The READING level and the student's
            // level are the same value, repLevel. Map rows survive, so the same teachers see the
            // student again.
            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }

        return NoContent();
    }

    // PUT /api/students/{id}/class
    // Action: DATA_STUDENT_INFO 의 class_id 를 새 반 id 로 변경. 스케줄(schedule_days)은 그 반의 DATA_CLASS_INFO.schedule_days 를
    //         그대로 복사해 해당 학생의 DATA_USER_LOC 행들도 함께 갱신한다.
    //         단일 트랜잭션으로 원자성 보장.
    // Request Body: StudentClassUpdateDto { ClassId }
    // Response Body: 204 No Content - 성공, 400 Bad Request (ClassId <= 0 또는 DATA_CLASS_INFO 행 없음), 404 Not Found
    // 접근 가드: EnsureCanAccessAsync 로 teacher는 자신의 매핑 학생만, admin은 전체, student는 Forbid.
    [HttpPut("{id:int}/class")]
    public async Task<IActionResult> UpdateClass(int id, [FromBody] StudentClassUpdateDto dto)
    {
        // Only positive ids reach the database; 0 and negative ids answer 400.
        if (dto.ClassId <= 0)
            return BadRequest(new { error = "ClassId 는 1 이상이어야 합니다." });

        if (!await EnsureCanAccessAsync(id))
            return Forbid();

        using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        // 학생 존재 확인 (DELETED_ 탈락 상태도 제외)
        var exists = await conn.ExecuteScalarAsync<long>(@"
            SELECT COUNT(1) FROM DATA_STUDENT_INFO
            WHERE student_id = @id
              AND student_code NOT LIKE 'DELETED_%';
        ", new { id });

        // Soft-deleted students answer 404.
        if (exists == 0)
            return NotFound(new { error = $"학생 id={id} 를 찾을 수 없습니다." });

        // 변경할 반의 schedule_days 를 읽어옴. 반이 없으면 400
        var scheduleDays = await conn.QuerySingleOrDefaultAsync<string?>(@"
            SELECT schedule_days FROM DATA_CLASS_INFO
            WHERE class_id = @classId;
        ", new { classId = dto.ClassId });

        // Null means either no class row or a class whose schedule_days is NULL; both answer 400.
        if (scheduleDays == null)
            return BadRequest(new { error = $"반 id={dto.ClassId} 를 찾을 수 없습니다." });

        // The class read happens before the transaction; the two updates below commit together or
        // not at all.
        using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();
        try
        {
            // 학생 class_id 갱신
            await conn.ExecuteAsync(@"
                UPDATE DATA_STUDENT_INFO
                SET class_id = @classId
                WHERE student_id = @id;
            ", new { id, classId = dto.ClassId }, tx);

            // 동일 학생의 모든 모듈 스케줄 행을 반의 스케줄로 일괄 갱신
            await conn.ExecuteAsync(@"
                UPDATE DATA_USER_LOC
                SET schedule_days = @scheduleDays
                WHERE student_id = @id;
            ", new { id, scheduleDays }, tx);

            // After commit every module row of the student holds the class schedule verbatim,
            // replacing the '12345' set at create or restore.
            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }

        return NoContent();
    }

    // GET /api/students/{id}/wordresults?limit=20
    // Action: 해당 학생의 Word 최근 풀이 기록을 DATA_WORD_RESULT에서 조회(Dapper).
    // Request Body: 없음.
    // Response Body: 200 OK - List<StudentWordResultDto> (completedAt DESC, 기본 limit 20, 최대 200 clamp)
    // 접근 가드: EnsureCanAccessAsync(teacher 매핑/admin 전체/student 403).
    [HttpGet("/api/students/{id:int}/wordresults")]
    public async Task<ActionResult<List<StudentWordResultDto>>> GetWordResults(int id, [FromQuery] int limit = 20)
    {
        if (!await EnsureCanAccessAsync(id))
            return Forbid();

        // Clamp examples: a limit of 0 or -5 becomes 20, 500 becomes 200, and 50 stays 50. The
        // clamp runs after the guard, so a forbidden caller never reaches it.
        if (limit <= 0) limit = 20;
        if (limit > 200) limit = 200;

        // The connection is not opened here; Dapper opens a closed connection for the query and
        // closes it afterwards.
        using var conn = new SqliteConnection(_db.ConnectionString);

        // Module is a constant column, so rows from the three result tables carry their origin.
        // There is no student_code filter, so a soft-deleted student's history is still returned.
        var rows = await conn.QueryAsync<StudentWordResultDto>(@"
            SELECT result_id      AS ResultId,
                   student_id     AS StudentId,
                   'WORD'         AS Module,
                   level          AS Level,
                   unit_no        AS UnitNo,
                   score_first    AS ScoreFirst,
                   score_final    AS ScoreFinal,
                   total_count    AS TotalCount,
                   correct_count  AS CorrectCount,
                   session_type   AS SessionType,
                   completed_at   AS CompletedAt
            FROM DATA_WORD_RESULT
            WHERE student_id = @id
            ORDER BY completed_at DESC
            LIMIT @limit;
        ", new { id, limit });

        return Ok(rows.ToList());
    }

    // GET /api/students/{id}/grammarresults?limit=20
    // Action: 해당 학생의 Grammar 최근 풀이 기록을 DATA_GRAMMAR_RESULT에서 조회(Dapper).
    // Request Body: 없음.
    // Response Body: 200 OK - List<StudentGrammarResultDto> (completedAt DESC, 기본 limit 20, 최대 200 clamp)
    // 접근 가드: EnsureCanAccessAsync(teacher 매핑/admin 전체/student 403).
    [HttpGet("/api/students/{id:int}/grammarresults")]
    public async Task<ActionResult<List<StudentGrammarResultDto>>> GetGrammarResults(int id, [FromQuery] int limit = 20)
    {
        if (!await EnsureCanAccessAsync(id))
            return Forbid();

        // Same guard, clamp and connection handling as GetWordResults.
        if (limit <= 0) limit = 20;
        if (limit > 200) limit = 200;

        using var conn = new SqliteConnection(_db.ConnectionString);

        var rows = await conn.QueryAsync<StudentGrammarResultDto>(@"
            SELECT result_id      AS ResultId,
                   student_id     AS StudentId,
                   'GRAMMAR'      AS Module,
                   unit_no        AS UnitNo,
                   score_first    AS ScoreFirst,
                   score_final    AS ScoreFinal,
                   total_count    AS TotalCount,
                   correct_count  AS CorrectCount,
                   completed_at   AS CompletedAt
            FROM DATA_GRAMMAR_RESULT
            WHERE student_id = @id
            ORDER BY completed_at DESC
            LIMIT @limit;
        ", new { id, limit });

        return Ok(rows.ToList());
    }

    // GET /api/students/{id}/syntaxresults?limit=20
    // Action: 해당 학생의 Syntax 최근 풀이 기록을 DATA_SYNTAX_RESULT에서 조회(Dapper).
    // Request Body: 없음.
    // Response Body: 200 OK - List<StudentSyntaxResultDto> (completedAt DESC, 기본 limit 20, 최대 200 clamp)
    // 접근 가드: EnsureCanAccessAsync(teacher 매핑/admin 전체/student 403).
    [HttpGet("/api/students/{id:int}/syntaxresults")]
    public async Task<ActionResult<List<StudentSyntaxResultDto>>> GetSyntaxResults(int id, [FromQuery] int limit = 20)
    {
        if (!await EnsureCanAccessAsync(id))
            return Forbid();

        // Same guard, clamp and connection handling as GetWordResults.
        if (limit <= 0) limit = 20;
        if (limit > 200) limit = 200;

        using var conn = new SqliteConnection(_db.ConnectionString);

        // Only syntax results carry score_review.
        var rows = await conn.QueryAsync<StudentSyntaxResultDto>(@"
            SELECT result_id      AS ResultId,
                   student_id     AS StudentId,
                   'SYNTAX'       AS Module,
                   unit_no        AS UnitNo,
                   score_first    AS ScoreFirst,
                   score_review   AS ScoreReview,
                   score_final    AS ScoreFinal,
                   total_count    AS TotalCount,
                   correct_count  AS CorrectCount,
                   completed_at   AS CompletedAt
            FROM DATA_SYNTAX_RESULT
            WHERE student_id = @id
            ORDER BY completed_at DESC
            LIMIT @limit;
        ", new { id, limit });

        return Ok(rows.ToList());
    }

    // GET /api/students/{id}/userlocs
    // Action: 해당 학생의 모듈(WORD | GRAMMAR | SYNTAX | READING | SPEAKING | WRITING | LISTENING | PHONICS | READING2) 별 DATA_USER_LOC 행을 조회.
    //         학생 카드의 레벨/스케줄 표시 및 반영 여부 확인에 사용.
    // Request Body: 없음.
    // Response Body: 200 OK - List<UserLocDto> (module_name ASC)
    // 접근 가드: EnsureCanAccessAsync(teacher 매핑/admin 전체/student 403).
    [HttpGet("/api/students/{id:int}/userlocs")]
    public async Task<ActionResult<List<UserLocDto>>> GetUserLocs(int id)
    {
        if (!await EnsureCanAccessAsync(id))
            return Forbid();

        using var conn = new SqliteConnection(_db.ConnectionString);

        // Rows come in alphabetical order, not in creation order: GRAMMAR, LISTENING, PHONICS,
        // READING, READING2, SPEAKING, SYNTAX, WORD, WRITING. Rows of soft-deleted students are
        // returned too.
        var rows = await conn.QueryAsync<UserLocDto>(@"
            SELECT loc_id           AS LocId,
                   module_name      AS ModuleName,
                   current_level    AS CurrentLevel,
                   current_unit_id  AS CurrentUnitId,
                   current_word_no  AS CurrentWordNo,
                   daily_word_count AS DailyWordCount,
                   study_phase      AS StudyPhase,
                   is_study         AS IsStudy,
                   is_homework      AS IsHomework,
                   pace             AS Pace,
                   prep_start_date  AS PrepStartDate,
                   updated_at       AS UpdatedAt
            FROM DATA_USER_LOC
            WHERE student_id = @id
            ORDER BY module_name ASC;
        ", new { id });

        return Ok(rows.ToList());
    }

    // GET /api/students/{id}/mastery/word
    // Action: DATA_WORD_STATUS.mastery_level별 단어 수 집계를 반환. GetAll 의 집계는 전체 학생용이지만,
    //         여기서는 단일 학생 Word Mastery 0~4 전용 API.
    // Request Body: 없음.
    // Response Body: 200 OK - WordMasteryDto { Mastery0, Mastery1, Mastery2, Mastery3, Mastery4 }
    // 접근 가드: EnsureCanAccessAsync(teacher 매핑/admin 전체/student 403).
    [HttpGet("/api/students/{id:int}/mastery/word")]
    public async Task<ActionResult<WordMasteryDto>> GetWordMastery(int id)
    {
        if (!await EnsureCanAccessAsync(id))
            return Forbid();

        using var conn = new SqliteConnection(_db.ConnectionString);

        // Dapper fills a value tuple by column position, so MasteryLevel must stay first and Cnt
        // second.
        var rows = await conn.QueryAsync<(int MasteryLevel, int Cnt)>(@"
            SELECT mastery_level AS MasteryLevel,
                   COUNT(*)      AS Cnt
            FROM DATA_WORD_STATUS
            WHERE student_id = @id
            GROUP BY mastery_level;
        ", new { id });

        // Levels with no rows keep the DTO defaults. An id with no DATA_WORD_STATUS rows gets the
        // empty DTO rather than 404.
        var dto = new WordMasteryDto();
        foreach (var (level, cnt) in rows)
        {
            switch (level)
            {
                case 0: dto.Mastery0 = cnt; break;
                case 1: dto.Mastery1 = cnt; break;
                case 2: dto.Mastery2 = cnt; break;
                case 3: dto.Mastery3 = cnt; break;
                case 4: dto.Mastery4 = cnt; break;
            }
        }

        return Ok(dto);
    }

    // StudentCreateDto.ModuleLevels 에서 지정 모듈의 레벨을 꺼낸다.
    // 해당 키가 없으면 0 을 사용.
    private static int ModuleLevel(string moduleName, StudentCreateDto dto)
    {
        // Called only after the action has rejected a null dictionary. The lookup follows the
        // dictionary's own key comparer, so keys must match the upper-case module names unless
        // that comparer ignores case. A present value is returned as given, without a range check.
        if (!dto.ModuleLevels.TryGetValue(moduleName, out var level))
            return 0;
        return level;
    }

    // StudentCreateDto.ModuleActivations 에서 지정 모듈의 활성/비활성(0/1)을 꺼낸다.
    // 해당 키가 없으면 0(비활성) 을 사용.
    private static int ModuleActivation(string moduleName, StudentCreateDto dto)
    {
        if (!dto.ModuleActivations.TryGetValue(moduleName, out var activation))
            return 0;
        return activation;
    }

    // StudentCreateDto.ModuleHomeworks 에서 지정 모듈의 숙제 여부(0/1)를 꺼낸다.
    private static int ModuleHomework(string moduleName, StudentCreateDto dto)
    {
        // A missing key means no homework (0).
        if (!dto.ModuleHomeworks.TryGetValue(moduleName, out var homework))
            return 0;
        return homework;
    }

    // StudentCreateDto.ModulePaces 에서 지정 모듈의 pace(1~4)를 꺼낸다.
    // 해당 키가 없으면 1(기본) 을 사용.
    private static int ModulePace(string moduleName, StudentCreateDto dto)
    {
        // A missing key gives 1, the only default in these helpers that is not 0.
        if (!dto.ModulePaces.TryGetValue(moduleName, out var pace))
            return 1;
        return pace;
    }

    /// <summary>
    /// ModuleLevels 딕셔너리에서 지정 모듈의 레벨을 꺼낸다.
    /// 해당 키가 없으면 0 을 사용.
    /// </summary>
    private static int ModuleLevel(string moduleName, StudentRestoreDto dto)
    {
        // Same rules as the StudentCreateDto overload; Restore also reads READING through this for
        // its representative level.
        if (!dto.ModuleLevels.TryGetValue(moduleName, out var level))
            return 0;
        return level;
    }

    /// <summary>
    /// ModuleActivations 딕셔너리에서 지정 모듈의 활성/비활성(0/1)을 꺼낸다.
    /// 키가 없으면 0(비활성) 을 사용.
    /// </summary>
    private static int ModuleActivation(string moduleName, StudentRestoreDto dto)
    {
        if (!dto.ModuleActivations.TryGetValue(moduleName, out var activation))
            return 0;
        return activation;
    }

    /// <summary>
    /// ModuleHomeworks 딕셔너리에서 지정 모듈의 숙제 여부(0/1)를 꺼낸다.
    /// </summary>
    private static int ModuleHomework(string moduleName, StudentRestoreDto dto)
    {
        if (!dto.ModuleHomeworks.TryGetValue(moduleName, out var homework))
            return 0;
        return homework;
    }

    /// <summary>
    /// ModulePaces 딕셔너리에서 지정 모듈의 pace(1~4)를 꺼낸다.
    /// 키가 없으면 1(기본) 을 사용.
    /// </summary>
    private static int ModulePace(string moduleName, StudentRestoreDto dto)
    {
        if (!dto.ModulePaces.TryGetValue(moduleName, out var pace))
            return 1;
        return pace;
    }
}
