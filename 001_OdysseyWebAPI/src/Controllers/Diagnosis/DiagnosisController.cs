/*
 * Serves the teacher-facing diagnosis endpoints under api/diagnosis. Pending-alert listing and
 * acknowledgement are passed to IDiagnosisService. The student list and today's module status are
 * read straight from SQLite with Dapper, using a new connection for each request built from
 * MiniServerDataDb.ConnectionString. The today-modules endpoint computes the local date and a
 * weekday digit in C#. It passes both into a single query that merges today's results from seven
 * module tables with open learning sessions and each student's scheduled modules.
 */
using Microsoft.AspNetCore.Mvc;
using Odyssey.WebAPI.Models.Diagnosis;
using Odyssey.WebAPI.Services.Database;
using Odyssey.WebAPI.Services.Diagnosis;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Odyssey.WebAPI.Controllers.Diagnosis
{
    [ApiController]
    [Route("api/[controller]")]
    public class DiagnosisController : ControllerBase
    {
        /// <summary>
        /// Handles pending-alert reads and acknowledgement; _db is used only for the two raw SQL
        /// endpoints below.
        /// </summary>
        private readonly IDiagnosisService _diagnosis;
        private readonly MiniServerDataDb _db;
        private readonly ILogger<DiagnosisController> _logger;

        public DiagnosisController(
            IDiagnosisService diagnosis,
            MiniServerDataDb db,
            ILogger<DiagnosisController> logger)
        {
            _diagnosis = diagnosis;
            _db = db;
            _logger = logger;
        }

        /// 학원 단위 미확인 진단 알림
        [HttpGet("pending")]
        public async Task<ActionResult<List<PendingDiagnosisDto>>> GetPending(
            [FromQuery(Name = "academy_code")] string academyCode)
        {
            // A blank or whitespace academy_code returns 400 before the service is called, so the
            // service never receives an empty academy filter.
            if (string.IsNullOrWhiteSpace(academyCode))
                return BadRequest(new { ok = false, message = "academy_code is required" });

            var rows = await _diagnosis.GetPendingAsync(academyCode);
            return Ok(rows);
        }

        /// 학생 단위 미확인 진단 알림
        [HttpGet("pending/{studentId:int}")]
        public async Task<ActionResult<List<PendingDiagnosisDto>>> GetPendingByStudent(int studentId)
        {
            var rows = await _diagnosis.GetPendingByStudentAsync(studentId);
            return Ok(rows);
        }

        /// 교사 확인 처리 (body: { "teacherId": 123 })
        [HttpPost("{pendingId:long}/acknowledge")]
        public async Task<IActionResult> Acknowledge(long pendingId, [FromBody] AcknowledgeRequest body)
        {
            // A missing body, or JSON without teacherId (which leaves TeacherId at its default of
            // 0), is rejected here along with negative ids.
            if (body == null || body.TeacherId <= 0)
                return BadRequest(new { ok = false, message = "teacherId is required" });

            var ok = await _diagnosis.AcknowledgeAsync(pendingId, body.TeacherId);
            // The service reports a single false result for both an unknown id and an already
            // acknowledged alert, so both become the same 404.
            if (!ok)
                return NotFound(new { ok = false, message = $"pending_id={pendingId} not found or already acknowledged" });

            return Ok(new { ok = true });
        }

        /// 학원 내 활성 학생 카드 기초 데이터 (선생님 진단 대시보드용)
        /// 다른 학원 데이터 차단을 위해 academy_code 의무
        /// 삭제된 학생 (student_code = 'DELETED_%') 자동 제외
        [HttpGet("students-with-card")]
        public async Task<ActionResult<List<StudentCardBasicDto>>> GetStudentsWithCard(
            [FromQuery(Name = "academy_code")] string academyCode)
        {
            if (string.IsNullOrWhiteSpace(academyCode))
                return BadRequest(new { ok = false, message = "academy_code is required" });

            // Dapper opens this closed connection for the query and closes it afterwards; await
            // using disposes it when the method returns.
            await using var conn = new SqliteConnection(_db.ConnectionString);

            var rows = await conn.QueryAsync<StudentCardBasicDto>(@"
            SELECT
                student_id   AS StudentId,
                student_code AS StudentCode,
                name         AS Name,
                class_id     AS ClassId
            FROM DATA_STUDENT_INFO
            WHERE academy_code = @academyCode
              AND student_code NOT LIKE 'DELETED_%'
            ORDER BY name ASC;
        ", new { academyCode });

            // Rows are restricted to the given academy and sorted by name; an academy with no
            // students yields an empty list with 200.
            return Ok(rows.ToList());
        }

        /// 학생 한 명의 오늘 요일 학습 모듈 상태
        [HttpGet("today-modules/{studentId:int}")]
        public async Task<ActionResult<List<ModuleStatusDto>>> GetTodayModules(int studentId)
        {
            // The date is the server's local date in yyyy-MM-dd form. The query compares it with
            // the first 10 characters of completed_at, so only results whose stored timestamp
            // starts with that date count as today.
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            // This digit is looked up inside DATA_USER_LOC.schedule_days with instr. For example,
            // a Wednesday gives "3", and a schedule_days value of "135" contains it, so that
            // module is scheduled today.
            var todayDow = GetTodayDayOfWeekString();

            // The query unions today's rows from the seven result tables into one shape. WORD
            // carries its level, and the others use level 0 and a unit-only label. Reading,
            // writing and listening turn a null score into 0. The union is then grouped per module
            // and joined to sessions that have no ended_at.
            await using var conn = new SqliteConnection(_db.ConnectionString);

            // 오늘 학습한 모듈을 (Module, ResultId, ...) 형식으로 통합:
            //    각 모듈에 자기 배정 필드명이 다르므로 alias 로 매핑.
            var sql = @"
            WITH today_results AS (
                SELECT 'WORD' AS module,
                       result_id AS result_id,
                       level AS level,
                       unit_no AS unit_no,
                       score_final AS score,
                       completed_at AS completed_at,
                       printf('Lv%d-U%d', level, unit_no) AS position_label
                FROM DATA_WORD_RESULT
                WHERE student_id = @studentId
                  AND substr(completed_at, 1, 10) = @today

                UNION ALL

                SELECT 'GRAMMAR',
                       result_id,
                       0,
                       unit_no,
                       score_final,
                       completed_at,
                       printf('U%d', unit_no)
                FROM DATA_GRAMMAR_RESULT
                WHERE student_id = @studentId
                  AND substr(completed_at, 1, 10) = @today

                UNION ALL

                SELECT 'SYNTAX',
                       result_id,
                       0,
                       unit_no,
                       score_final,
                       completed_at,
                       printf('U%d', unit_no)
                FROM DATA_SYNTAX_RESULT
                WHERE student_id = @studentId
                  AND substr(completed_at, 1, 10) = @today

                UNION ALL

                SELECT 'READING',
                       result_id,
                       0,
                       unit_no,
                       COALESCE(score_final, 0),
                       completed_at,
                       printf('U%d', unit_no)
                FROM DATA_READING_RESULT
                WHERE student_id = @studentId
                  AND substr(completed_at, 1, 10) = @today

                UNION ALL

                SELECT 'SPEAKING',
                       result_id,
                       0,
                       unit_no,
                       score_final,
                       completed_at,
                       printf('U%d', unit_no)
                FROM DATA_SPEAKING_RESULT
                WHERE student_id = @studentId
                  AND substr(completed_at, 1, 10) = @today

                UNION ALL

                SELECT 'WRITING',
                       result_id,
                       0,
                       unit_no,
                       COALESCE(write_score_final, 0),
                       completed_at,
                       printf('U%d', unit_no)
                FROM DATA_WRITING_RESULT
                WHERE student_id = @studentId
                  AND substr(completed_at, 1, 10) = @today

                UNION ALL

                SELECT 'LISTENING',
                       result_id,
                       0,
                       unit_no,
                       COALESCE(score_final, 0),
                       completed_at,
                       printf('U%d', unit_no)
                FROM DATA_LISTENING_RESULT
                WHERE student_id = @studentId
                  AND substr(completed_at, 1, 10) = @today
            ),
            today_results_agg AS (
                SELECT module                AS module,
                       MAX(score)            AS best_score,
                       COUNT(*)              AS attempt_count,
                       MAX(completed_at)     AS last_completed_at,
                       MAX(result_id)        AS last_result_id,
                       MAX(level)            AS last_level,
                       MAX(unit_no)          AS last_unit_no,
                       MAX(position_label)   AS result_position_label
                FROM today_results
                GROUP BY module
            ),
            active_session AS (
                SELECT module_name        AS module,
                       MAX(is_re_study)   AS is_re_study,
                       MIN(started_at)    AS started_at
                FROM DATA_LEARNING_SESSION
                WHERE student_id = @studentId
                  AND ended_at IS NULL
                GROUP BY module_name
            )
            SELECT
                loc.module_name AS Module,
                CASE
                    WHEN sess.module IS NOT NULL AND sess.is_re_study = 1 THEN 'ReStudying'
                    WHEN sess.module IS NOT NULL                          THEN 'InProgress'
                    WHEN agg.attempt_count IS NULL                        THEN 'NotStarted'
                    WHEN agg.attempt_count >= 2                           THEN 'ReStudy'
                    ELSE                                                       'Completed'
                END AS Status,
                COALESCE(agg.best_score, 0)     AS BestScore,
                COALESCE(agg.attempt_count, 0)  AS AttemptCount,
                COALESCE(agg.result_position_label,
                    CASE loc.module_name
                        WHEN 'WORD' THEN printf('Lv%d-U%d', loc.current_level, loc.current_unit_id)
                        ELSE             printf('U%d', loc.current_unit_id)
                    END) AS PositionLabel,
                agg.last_completed_at AS CompletedAt,
                sess.started_at       AS SessionStartedAt,
                agg.last_result_id    AS ResultId,
                agg.last_level        AS Level,
                agg.last_unit_no      AS UnitNo
            FROM DATA_USER_LOC loc
            LEFT JOIN today_results_agg agg
                ON loc.module_name = agg.module
            LEFT JOIN active_session sess
                ON loc.module_name = sess.module
            WHERE loc.student_id = @studentId
              AND loc.is_study = 1
              AND instr(loc.schedule_days, @todayDow) > 0
              AND loc.module_name IN
                  ('WORD','GRAMMAR','SYNTAX','READING','SPEAKING','WRITING','LISTENING')
            ORDER BY
                CASE loc.module_name
                    WHEN 'WORD'      THEN 1
                    WHEN 'GRAMMAR'   THEN 2
                    WHEN 'SYNTAX'    THEN 3
                    WHEN 'READING'   THEN 4
                    WHEN 'SPEAKING'  THEN 5
                    WHEN 'WRITING'   THEN 6
                    WHEN 'LISTENING' THEN 7
                    ELSE 99
                END;
        ";

            // Only modules with is_study = 1, scheduled today and in the fixed set of seven are
            // returned, in fixed WORD-to-LISTENING order. Status is taken from the first matching
            // rule: an open re-study session gives ReStudying, any other open session gives
            // InProgress, no result today gives NotStarted, two or more results give ReStudy, and
            // otherwise Completed. For example, three WORD results and no open session give
            // ReStudy with AttemptCount 3. The best score, last id, level, unit and label are each
            // a separate MAX. With no result today, the label falls back to the stored position:
            // WORD at level 2, unit 5 reads "Lv2-U5".
            var rows = await conn.QueryAsync<ModuleStatusDto>(sql,
                new { studentId, today, todayDow });

            return Ok(rows.ToList());
        }

        // ── 헬퍼 ──

        /// C# DayOfWeek 를 요일 번호 문자열 ("1"=월 ~ "7"=일) 로
        private static string GetTodayDayOfWeekString()
        {
            // Maps to a Monday-first scheme, 1 through 7. Every defined DayOfWeek value has its
            // own arm, so "0" comes back only for a value outside the enum.
            return DateTime.Now.DayOfWeek switch
            {
                DayOfWeek.Monday    => "1",
                DayOfWeek.Tuesday   => "2",
                DayOfWeek.Wednesday => "3",
                DayOfWeek.Thursday  => "4",
                DayOfWeek.Friday    => "5",
                DayOfWeek.Saturday  => "6",
                DayOfWeek.Sunday    => "7",
                _ => "0"
            };
        }

        /// <summary>
        /// The request body for acknowledge. TeacherId is an int that defaults to 0 when omitted,
        /// which the check in Acknowledge treats as missing.
        /// </summary>
        public class AcknowledgeRequest
        {
            public int TeacherId { get; set; }
        }
    }
}
