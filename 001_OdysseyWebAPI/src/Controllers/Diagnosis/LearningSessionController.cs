/*
 * Records per-student, per-module study sessions in DATA_LEARNING_SESSION. Start closes any
 * still-open session for the same student and module as superseded, and checks that module's
 * result table for a row from today to set the re-study flag. It then inserts the new row, and all
 * three steps run in one transaction. End closes a session once, with "completed" or "abandoned"
 * as the reason. Both endpoints decide access from role and user id values found in
 * HttpContext.Items, and store timestamps as server-local "yyyy-MM-dd HH:mm:ss" text.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Odyssey.WebAPI.Services.Database;

namespace Odyssey.WebAPI.Controllers.Diagnosis;

/// <summary>
/// 학습 세션 시작/종료 엔드포인트.
///
/// 호출 패턴:
///   POST /learning-session/start  → session_id 응답
///   POST /learning-session/{id}/end
/// </summary>
[ApiController]
[Route("api/learning-session")]
public class LearningSessionController : ControllerBase
{
    private readonly MiniServerDataDb               _db;
    private readonly ILogger<LearningSessionController> _logger;

    public LearningSessionController(
        MiniServerDataDb                    db,
        ILogger<LearningSessionController>  logger)
    {
        _db     = db;
        _logger = logger;
    }

    /* ─── Auth 헬퍼 ─── */
    private (string role, int userId) GetCaller()
    {
        // A missing or non-string role becomes "". A missing id, or one not stored as an int,
        // becomes 0. An empty role matches no branch in CanOperateSession, so such a caller is
        // refused.
        var role   = HttpContext.Items["CallerRole"]   as string ?? "";
        var userId = HttpContext.Items["CallerUserId"] as int?   ?? 0;
        return (role, userId);
    }

    private bool CanOperateSession(int targetStudentId)
    {
        // Admins and teachers may act on any student, and a student only on their own id. The role
        // comparisons are exact and case-sensitive, so "Student" is refused.
        var (role, callerId) = GetCaller();
        if (role == "admin" || role == "teacher") return true;
        if (role == "student" && callerId == targetStudentId) return true;
        return false;
    }

    /* ─── 요청/응답 DTO ─── */
    public class StartLearningSessionRequest
    {
        public string AcademyCode { get; set; } = string.Empty;
        public int    StudentId   { get; set; }
        public string ModuleName  { get; set; } = string.Empty;
    }

    public class StartLearningSessionResponse
    {
        /// <summary>
        /// This holds the new row id read back with last_insert_rowid.
        /// </summary>
        public long SessionId { get; set; }
    }

    public class EndLearningSessionRequest
    {
        /// <summary>"completed" | "abandoned"</summary>
        public string EndReason { get; set; } = string.Empty;
    }

    /* ─── 세션 시작 ─── */
    /// <summary>
    /// 학습 세션 시작. 같은 학생·모듈에 열린 세션이 있으면 'superseded' 로 자동 종료 후 새 세션 생성.
    /// is_study=0 인 모듈도 막지 않는다 — 학생 학습을 추적하는 게 주 목적.
    /// </summary>
    [HttpPost("start")]
    public async Task<ActionResult<StartLearningSessionResponse>> Start(
        [FromBody] StartLearningSessionRequest body)
    {
        // Input is validated before the access check, so a malformed body gets 400 even from an
        // unauthorized caller.
        if (body == null
            || string.IsNullOrWhiteSpace(body.AcademyCode)
            || body.StudentId <= 0
            || string.IsNullOrWhiteSpace(body.ModuleName))
        {
            return BadRequest(new { success = false,
                message = "academyCode, studentId, moduleName are required" });
        }

        // 가드 — STUDENT 는 자기 세션만
        if (!CanOperateSession(body.StudentId))
        {
            _logger.LogWarning(
                "[LearningSession] start forbidden — caller mismatch (target student={StudentId})",
                body.StudentId);
            // Forbid defers the response to the configured authentication scheme's forbid
            // handling.
            return Forbid();
        }

        // These are server local time, not UTC like the auth tokens. today is the "yyyy-MM-dd"
        // prefix that result rows are compared against.
        var now   = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var today = DateTime.Now.ToString("yyyy-MM-dd");

        await using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        // With one transaction, the supersede, the re-study check and the insert either all take
        // effect or none does.
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();
        try
        {
            // 1) 같은 학생·모듈 미종료 세션 -> superseded 처리
            await conn.ExecuteAsync(@"
                UPDATE DATA_LEARNING_SESSION
                SET ended_at   = @now,
                    end_reason = 'superseded'
                WHERE student_id = @studentId
                  AND module_name = @moduleName
                  AND ended_at IS NULL;",
                new { now, studentId = body.StudentId, moduleName = body.ModuleName },
                transaction: tx);

            // 2) 오늘(서버 로컬 날짜) 이미 해당 모듈 결과 있으면 is_re_study=1
            //    completed_at 컬럼의 "yyyy-MM-dd HH:mm:ss" 또는 ISO("yyyy-MM-ddTHH:mm:ss.fffK") 모두 커버
            var isReStudy = await DetermineIsReStudyAsync(
                conn, tx, body.StudentId, body.ModuleName, today);

            // 3) 새 세션 INSERT
            var sessionId = await conn.ExecuteScalarAsync<long>(@"
                INSERT INTO DATA_LEARNING_SESSION
                    (academy_code, student_id, module_name,
                     started_at, is_re_study, created_at)
                VALUES
                    (@academyCode, @studentId, @moduleName,
                     @now, @isReStudy, @now);
                SELECT last_insert_rowid();",
                new
                {
                    academyCode = body.AcademyCode,
                    studentId   = body.StudentId,
                    moduleName  = body.ModuleName,
                    now,
                    isReStudy
                },
                transaction: tx);

            // The transaction is committed only after the insert has returned an id.
            await tx.CommitAsync();

            _logger.LogInformation(
                "[LearningSession] start sessionId={SessionId} student={StudentId} module={Module} isReStudy={IsReStudy}",
                sessionId, body.StudentId, body.ModuleName, isReStudy);

            return Ok(new StartLearningSessionResponse { SessionId = sessionId });
        }
        catch (Exception ex)
        {
            // The rollback also undoes the supersede step, so the previously open session stays
            // open. Rethrowing lets the error still reach the framework.
            await tx.RollbackAsync();
            _logger.LogError(ex,
                "[LearningSession] start failed student={StudentId} module={Module}",
                body.StudentId, body.ModuleName);
            throw;
        }
    }

    /* ─── 세션 종료 ─── */
    /// <summary>
    /// 학습 세션 종료. 이미 종료된 세션(ended_at IS NOT NULL)은 무시.
    /// endReason 은 "completed" | "abandoned" 만 허용.
    /// </summary>
    [HttpPost("{sessionId:long}/end")]
    public async Task<IActionResult> End(
        long sessionId,
        [FromBody] EndLearningSessionRequest body)
    {
        // Any other value, including a different case such as "Completed", or a missing body is
        // refused before the database is touched.
        if (body == null
            || (body.EndReason != "completed" && body.EndReason != "abandoned"))
        {
            return BadRequest(new { success = false,
                message = "endReason must be 'completed' or 'abandoned'" });
        }

        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        await using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        // 가드 — 세션 소유자 검증
        var owner = await conn.QuerySingleOrDefaultAsync<(long Id, int StudentId, string? EndedAt)>(@"
            SELECT session_id AS Id,
                   student_id AS StudentId,
                   ended_at   AS EndedAt
            FROM DATA_LEARNING_SESSION
            WHERE session_id = @sessionId;",
            new { sessionId });

        if (owner.Id == 0)
            return NotFound(new { success = false,
                message = $"session_id={sessionId} not found" });

        // Ownership is checked against the student_id stored on the session, not against anything
        // the client sends.
        if (!CanOperateSession(owner.StudentId))
        {
            _logger.LogWarning(
                "[LearningSession] end forbidden — caller mismatch (sessionId={SessionId} owner={StudentId})",
                sessionId, owner.StudentId);
            return Forbid();
        }

        // 이미 종료된 세션은 멱등하게 OK
        if (owner.EndedAt != null)
        {
            // A repeated end returns 200 with alreadyEnded. The first end reason and time are
            // kept.
            _logger.LogInformation(
                "[LearningSession] end ignored (already ended) sessionId={SessionId}", sessionId);
            return Ok(new { success = true, alreadyEnded = true });
        }

        // The condition ended_at IS NULL is repeated here. If another request closed the session
        // after the check above, this update changes no row and the response still reports
        // success.
        await conn.ExecuteAsync(@"
            UPDATE DATA_LEARNING_SESSION
            SET ended_at   = @now,
                end_reason = @endReason
            WHERE session_id = @sessionId
              AND ended_at IS NULL;",
            new { now, endReason = body.EndReason, sessionId });

        _logger.LogInformation(
            "[LearningSession] end sessionId={SessionId} reason={Reason}",
            sessionId, body.EndReason);

        return Ok(new { success = true });
    }

    /* ─── 재학습 판정 ─── */
    /// <summary>
    /// 모듈별 결과 테이블을 조사해 같은 학생의 오늘(today) 결과가 1건 이상이면 1,
    /// 없으면 0 을 리턴.
    /// 모듈 결과 테이블의 completed_at 은 ISO("yyyy-MM-ddTHH:mm:ss.fffK") 또는
    /// DB의 datetime("yyyy-MM-dd HH:mm:ss") 형식 양쪽이 섞일 수 있어
    /// substr(.., 1, 10) 으로 날짜만 비교한다.
    /// </summary>
    private static async Task<int> DetermineIsReStudyAsync(
        SqliteConnection conn, SqliteTransaction tx,
        int studentId, string moduleName, string today)
    {
        // Matching is exact and case-sensitive. "word" or any unlisted module maps to null, and
        // the session is then recorded as not a re-study.
        var table = moduleName switch
        {
            "WORD"      => "DATA_WORD_RESULT",
            "GRAMMAR"   => "DATA_GRAMMAR_RESULT",
            "SYNTAX"    => "DATA_SYNTAX_RESULT",
            "READING"   => "DATA_READING_RESULT",
            "SPEAKING"  => "DATA_SPEAKING_RESULT",
            "WRITING"   => "DATA_WRITING_RESULT",
            "LISTENING" => "DATA_LISTENING_RESULT",
            _           => null,
        };
        if (table == null) return 0;

        // 모듈별 테이블명은 화이트리스트에서만 들어오므로 SQL 인젝션 위험 없음.
        var sql = $@"
            SELECT COUNT(*) FROM {table}
            WHERE student_id = @studentId
              AND substr(completed_at, 1, 10) = @today;";

        // The count runs inside the caller's transaction. Taking the first 10 characters turns
        // both "yyyy-MM-ddTHH:mm:ss.fffK" and "yyyy-MM-dd HH:mm:ss" values into "yyyy-MM-dd" for
        // comparison with today.
        var count = await conn.ExecuteScalarAsync<long>(sql,
            new { studentId, today }, transaction: tx);

        // The result is returned as 0 or 1 because it is stored directly in the integer
        // is_re_study column.
        return count > 0 ? 1 : 0;
    }
}
