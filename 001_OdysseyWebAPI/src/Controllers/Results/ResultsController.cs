/*
 * Serves the web-side reads of learning and test results stored in a SQLite database, through
 * three GET actions: a merged recent feed, today's merged results, and a list of students flagged
 * by their latest word score. Each action opens its own SqliteConnection from the injected
 * MiniServerDataDb connection string, runs one Dapper query that maps column aliases onto DTO
 * properties by name, and returns the rows as a list in a 200 OK. Requests share nothing but that
 * connection string, so the actions can be called in any order.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Odyssey.WebAPI.Models.Domain;
using Odyssey.WebAPI.Models.Result;
using Odyssey.WebAPI.Services.Database;

namespace Odyssey.WebAPI.Controllers.Results;

// ============================================================
//  ResultsController — 실시간 결과 조회 API
//  MiniServer 가 기록한 학습/시험 결과를 웹에서 조회.
// ============================================================
[ApiController]
[Route("api/results")]
public class ResultsController : ControllerBase
{
    /// <summary>
    /// The only member read here is ConnectionString, and a new connection is built from it on
    /// every request, so no connection outlives a single action.
    /// </summary>
    private readonly MiniServerDataDb _db;

    /// <summary>
    /// ASP.NET Core builds controllers through dependency injection, so MiniServerDataDb must be
    /// registered as a service or every request to this controller fails at construction.
    /// </summary>
    public ResultsController(MiniServerDataDb db)
    {
        _db = db;
    }

    /// <summary>
    /// 최근 학습/시험 결과 (Word + Grammar + Syntax + Reading + Speaking + Writing + Listening 통합, 완료 시각 역순).
    /// 학생 실시간 모니터 패널 초기 로딩용.
    /// </summary>
    [HttpGet("recent")]
    public async Task<ActionResult<List<LiveResultDto>>> GetRecent([FromQuery] int limit = 50)
    {
        // A missing query parameter binds to the default 50, and zero or a negative value is reset
        // to 50 as well, so limit=0 or limit=-5 both return up to 50 rows.
        if (limit <= 0) limit = 50;
        // The upper clamp keeps one request from pulling an unbounded feed: limit=1000 becomes
        // 500, while limit=120 passes through unchanged.
        if (limit > 500) limit = 500;

        // await using disposes the connection when the method returns; Dapper opens a closed
        // connection itself for the query and, with its default buffered mode, reads every row
        // before the method continues.
        await using var conn = new SqliteConnection(_db.ConnectionString);
        // Each UNION ALL branch must yield the same fourteen columns in the same order, and the
        // result names come from the first branch's aliases, so a new module needs a branch with
        // matching columns. ORDER BY and LIMIT apply to the merged set, so the cap counts rows
        // across all modules, not per module. Only WORD carries a real SessionType, and only WORD
        // and SPEAKING carry a real Level; the other branches use the constants 1 and ''. LEFT
        // JOIN keeps a result even when its student or class row is absent, leaving StudentName,
        // ClassId and ClassName null. For WRITING, a missing write or speak score counts as 0, and
        // integer division truncates, so 85 and 90 give 87. Only WRITING and LISTENING drop rows
        // whose completed_at is null. In SQLite, nulls sort last under DESC, so unfinished rows
        // from the other tables fall to the end of the feed.
        var results = await conn.QueryAsync<LiveResultDto>(@"
SELECT r.result_id      AS ResultId,
       r.student_id     AS StudentId,
       s.name           AS StudentName,
       'WORD'           AS Module,
       r.level          AS Level,
       r.unit_no        AS UnitNo,
       r.score_first    AS ScoreFirst,
       r.score_final    AS ScoreFinal,
       r.total_count    AS TotalCount,
       r.correct_count  AS CorrectCount,
       r.session_type   AS SessionType,
       r.completed_at   AS CompletedAt,
       c.class_id       AS ClassId,
       c.name           AS ClassName
FROM DATA_WORD_RESULT r
LEFT JOIN DATA_STUDENT_INFO s ON r.student_id = s.student_id
LEFT JOIN DATA_CLASS_INFO c   ON s.class_id  = c.class_id

UNION ALL

SELECT r.result_id      AS ResultId,
       r.student_id     AS StudentId,
       s.name           AS StudentName,
       'GRAMMAR'        AS Module,
       1                AS Level,
       r.unit_no        AS UnitNo,
       r.score_first    AS ScoreFirst,
       r.score_final    AS ScoreFinal,
       r.total_count    AS TotalCount,
       r.correct_count  AS CorrectCount,
       ''               AS SessionType,
       r.completed_at   AS CompletedAt,
       c.class_id       AS ClassId,
       c.name           AS ClassName
FROM DATA_GRAMMAR_RESULT r
LEFT JOIN DATA_STUDENT_INFO s ON r.student_id = s.student_id
LEFT JOIN DATA_CLASS_INFO c   ON s.class_id  = c.class_id

UNION ALL

SELECT r.result_id      AS ResultId,
       r.student_id     AS StudentId,
       s.name           AS StudentName,
       'SYNTAX'         AS Module,
       1                AS Level,
       r.unit_no        AS UnitNo,
       r.score_first    AS ScoreFirst,
       r.score_final    AS ScoreFinal,
       r.total_count    AS TotalCount,
       r.correct_count  AS CorrectCount,
       ''               AS SessionType,
       r.completed_at   AS CompletedAt,
       c.class_id       AS ClassId,
       c.name           AS ClassName
FROM DATA_SYNTAX_RESULT r
LEFT JOIN DATA_STUDENT_INFO s ON r.student_id = s.student_id
LEFT JOIN DATA_CLASS_INFO c   ON s.class_id  = c.class_id

UNION ALL

-- READING — score_first / total_count / correct_count 없음.
-- score_final 을 양쪽 점수에 매핑, 카운트는 0 으로 채움.
SELECT r.result_id      AS ResultId,
       r.student_id     AS StudentId,
       s.name           AS StudentName,
       'READING'        AS Module,
       1                AS Level,
       r.unit_no        AS UnitNo,
       r.score_final    AS ScoreFirst,
       r.score_final    AS ScoreFinal,
       0                AS TotalCount,
       0                AS CorrectCount,
       ''               AS SessionType,
       r.completed_at   AS CompletedAt,
       c.class_id       AS ClassId,
       c.name           AS ClassName
FROM DATA_READING_RESULT r
LEFT JOIN DATA_STUDENT_INFO s ON r.student_id = s.student_id
LEFT JOIN DATA_CLASS_INFO c   ON s.class_id  = c.class_id

UNION ALL

-- SPEAKING — score_first 컬럼 없음 (재시험 개념 없음).
-- score_final 을 양쪽 점수에 매핑. step3_total/correct 를 카운트로 사용.
SELECT r.result_id      AS ResultId,
       r.student_id     AS StudentId,
       s.name           AS StudentName,
       'SPEAKING'       AS Module,
       r.level          AS Level,
       r.unit_no        AS UnitNo,
       r.score_final    AS ScoreFirst,
       r.score_final    AS ScoreFinal,
       r.step3_total    AS TotalCount,
       r.step3_correct  AS CorrectCount,
       ''               AS SessionType,
       r.completed_at   AS CompletedAt,
       c.class_id       AS ClassId,
       c.name           AS ClassName
FROM DATA_SPEAKING_RESULT r
LEFT JOIN DATA_STUDENT_INFO s ON r.student_id = s.student_id
LEFT JOIN DATA_CLASS_INFO c   ON s.class_id  = c.class_id

UNION ALL

-- WRITING — write_ / speak_ prefix 보존 (영작+말하기 2종 점수 통합).
-- 통합 점수: (write + speak) / 2. completed_at IS NOT NULL = Step 6 까지 완료된 Unit 만.
-- TotalCount = write_total_count (Step 4 영작 5문항) + speak_total_count (Step 6 패턴 10문항) = 15.
SELECT r.result_id                                               AS ResultId,
       r.student_id                                              AS StudentId,
       s.name                                                    AS StudentName,
       'WRITING'                                                 AS Module,
       1                                                         AS Level,
       r.unit_no                                                 AS UnitNo,
       (COALESCE(r.write_score_final, 0)
        + COALESCE(r.speak_score_final, 0)) / 2                  AS ScoreFirst,
       (COALESCE(r.write_score_final, 0)
        + COALESCE(r.speak_score_final, 0)) / 2                  AS ScoreFinal,
       (r.write_total_count + r.speak_total_count)               AS TotalCount,
       (r.write_correct_count + r.speak_correct_count)           AS CorrectCount,
       ''                                                        AS SessionType,
       r.completed_at                                            AS CompletedAt,
       c.class_id                                                AS ClassId,
       c.name                                                    AS ClassName
FROM DATA_WRITING_RESULT r
LEFT JOIN DATA_STUDENT_INFO s ON r.student_id = s.student_id
LEFT JOIN DATA_CLASS_INFO c   ON s.class_id  = c.class_id
WHERE r.completed_at IS NOT NULL

UNION ALL

-- LISTENING — listen_ prefix 제거됨, 통일 컬럼명 사용.
-- Step 3 받아쓰기까지 끝난 Unit 만 노출 (completed_at IS NOT NULL).
-- 1차/최종 동일 (재시험 개념 없음) → score_final 양쪽 매핑.
SELECT r.result_id                              AS ResultId,
       r.student_id                             AS StudentId,
       s.name                                   AS StudentName,
       'LISTENING'                              AS Module,
       1                                        AS Level,
       r.unit_no                                AS UnitNo,
       COALESCE(r.score_final, 0)               AS ScoreFirst,
       COALESCE(r.score_final, 0)               AS ScoreFinal,
       r.total_count                            AS TotalCount,
       r.correct_count                          AS CorrectCount,
       ''                                       AS SessionType,
       r.completed_at                           AS CompletedAt,
       c.class_id                               AS ClassId,
       c.name                                   AS ClassName
FROM DATA_LISTENING_RESULT r
LEFT JOIN DATA_STUDENT_INFO s ON r.student_id = s.student_id
LEFT JOIN DATA_CLASS_INFO c   ON s.class_id  = c.class_id
WHERE r.completed_at IS NOT NULL

ORDER BY CompletedAt DESC
LIMIT @limit",
            new { limit });

        // ToList turns Dapper's IEnumerable into the List the action signature declares; when no
        // row matches, the client receives an empty JSON array, not a 404.
        return Ok(results.ToList());
    }

    /// <summary>
    /// 오늘 완료된 결과 (Word + Grammar + Syntax + Reading + Speaking + Writing + Listening 통합).
    /// 대시보드 KPI 초기 로딩용.
    /// </summary>
    [HttpGet("/api/results/today")]
    public async Task<ActionResult<List<LiveResultDto>>> GetToday()
    {
        // Same per-request connection pattern as GetRecent, disposed when the action returns.
        await using var conn = new SqliteConnection(_db.ConnectionString);
        // The branches mirror GetRecent without the class join, so ClassId and ClassName are never
        // filled by this query. The stored completed_at is read as UTC and shifted to the server's
        // local zone before its date is compared with today's local date. On a server at UTC+9, a
        // row stored at 23:30 counts toward the following local day. A null completed_at gives a
        // null date that never equals today, so unfinished rows from every table drop out. There
        // is no LIMIT, so the whole of today's results are returned, newest first.
        var results = await conn.QueryAsync<LiveResultDto>(@"
SELECT r.result_id      AS ResultId,
       r.student_id     AS StudentId,
       s.name           AS StudentName,
       'WORD'           AS Module,
       r.level          AS Level,
       r.unit_no        AS UnitNo,
       r.score_first    AS ScoreFirst,
       r.score_final    AS ScoreFinal,
       r.total_count    AS TotalCount,
       r.correct_count  AS CorrectCount,
       r.session_type   AS SessionType,
       r.completed_at   AS CompletedAt
FROM DATA_WORD_RESULT r
LEFT JOIN DATA_STUDENT_INFO s ON r.student_id = s.student_id
WHERE date(r.completed_at, 'localtime') = date('now', 'localtime')

UNION ALL

SELECT r.result_id      AS ResultId,
       r.student_id     AS StudentId,
       s.name           AS StudentName,
       'GRAMMAR'        AS Module,
       1                AS Level,
       r.unit_no        AS UnitNo,
       r.score_first    AS ScoreFirst,
       r.score_final    AS ScoreFinal,
       r.total_count    AS TotalCount,
       r.correct_count  AS CorrectCount,
       ''               AS SessionType,
       r.completed_at   AS CompletedAt
FROM DATA_GRAMMAR_RESULT r
LEFT JOIN DATA_STUDENT_INFO s ON r.student_id = s.student_id
WHERE date(r.completed_at, 'localtime') = date('now', 'localtime')

UNION ALL

SELECT r.result_id      AS ResultId,
       r.student_id     AS StudentId,
       s.name           AS StudentName,
       'SYNTAX'         AS Module,
       1                AS Level,
       r.unit_no        AS UnitNo,
       r.score_first    AS ScoreFirst,
       r.score_final    AS ScoreFinal,
       r.total_count    AS TotalCount,
       r.correct_count  AS CorrectCount,
       ''               AS SessionType,
       r.completed_at   AS CompletedAt
FROM DATA_SYNTAX_RESULT r
LEFT JOIN DATA_STUDENT_INFO s ON r.student_id = s.student_id
WHERE date(r.completed_at, 'localtime') = date('now', 'localtime')

UNION ALL

-- READING — D-3-2c 에서 추가. GetRecent 와 동일 매핑.
SELECT r.result_id      AS ResultId,
       r.student_id     AS StudentId,
       s.name           AS StudentName,
       'READING'        AS Module,
       1                AS Level,
       r.unit_no        AS UnitNo,
       r.score_final    AS ScoreFirst,
       r.score_final    AS ScoreFinal,
       0                AS TotalCount,
       0                AS CorrectCount,
       ''               AS SessionType,
       r.completed_at   AS CompletedAt
FROM DATA_READING_RESULT r
LEFT JOIN DATA_STUDENT_INFO s ON r.student_id = s.student_id
WHERE date(r.completed_at, 'localtime') = date('now', 'localtime')

UNION ALL

-- SPEAKING — GetRecent 와 동일 매핑.
SELECT r.result_id      AS ResultId,
       r.student_id     AS StudentId,
       s.name           AS StudentName,
       'SPEAKING'       AS Module,
       r.level          AS Level,
       r.unit_no        AS UnitNo,
       r.score_final    AS ScoreFirst,
       r.score_final    AS ScoreFinal,
       r.step3_total    AS TotalCount,
       r.step3_correct  AS CorrectCount,
       ''               AS SessionType,
       r.completed_at   AS CompletedAt
FROM DATA_SPEAKING_RESULT r
LEFT JOIN DATA_STUDENT_INFO s ON r.student_id = s.student_id
WHERE date(r.completed_at, 'localtime') = date('now', 'localtime')

UNION ALL

-- WRITING — GetRecent 와 동일 매핑. 오늘 완료된 Unit 만.
SELECT r.result_id                                               AS ResultId,
       r.student_id                                              AS StudentId,
       s.name                                                    AS StudentName,
       'WRITING'                                                 AS Module,
       1                                                         AS Level,
       r.unit_no                                                 AS UnitNo,
       (COALESCE(r.write_score_final, 0)
        + COALESCE(r.speak_score_final, 0)) / 2                  AS ScoreFirst,
       (COALESCE(r.write_score_final, 0)
        + COALESCE(r.speak_score_final, 0)) / 2                  AS ScoreFinal,
       (r.write_total_count + r.speak_total_count)               AS TotalCount,
       (r.write_correct_count + r.speak_correct_count)           AS CorrectCount,
       ''                                                        AS SessionType,
       r.completed_at                                            AS CompletedAt
FROM DATA_WRITING_RESULT r
LEFT JOIN DATA_STUDENT_INFO s ON r.student_id = s.student_id
WHERE r.completed_at IS NOT NULL
  AND date(r.completed_at, 'localtime') = date('now', 'localtime')

UNION ALL

-- LISTENING — GetRecent 와 동일 매핑. 오늘 완료된 Unit 만.
SELECT r.result_id                              AS ResultId,
       r.student_id                             AS StudentId,
       s.name                                   AS StudentName,
       'LISTENING'                              AS Module,
       1                                        AS Level,
       r.unit_no                                AS UnitNo,
       COALESCE(r.score_final, 0)               AS ScoreFirst,
       COALESCE(r.score_final, 0)               AS ScoreFinal,
       r.total_count                            AS TotalCount,
       r.correct_count                          AS CorrectCount,
       ''                                       AS SessionType,
       r.completed_at                           AS CompletedAt
FROM DATA_LISTENING_RESULT r
LEFT JOIN DATA_STUDENT_INFO s ON r.student_id = s.student_id
WHERE r.completed_at IS NOT NULL
  AND date(r.completed_at, 'localtime') = date('now', 'localtime')

ORDER BY CompletedAt DESC");

        // Wrapped in OK like GetRecent; an empty day gives an empty list.
        return Ok(results.ToList());
    }

    /// <summary>
    /// 집중 관리 학생 (최근 단어 점수 60점 미만).
    /// </summary>
    [HttpGet("/api/results/attention")]
    public async Task<ActionResult<List<AttentionStudentDto>>> GetAttention()
    {
        // Again a fresh connection per request, disposed on return.
        await using var conn = new SqliteConnection(_db.ConnectionString);
        // ROW_NUMBER numbers each student's word results from the newest completed_at down, so rn
        // = 1 keeps exactly one row per student, and only that latest score_first is tested. A
        // student whose latest result is 55, after an earlier 90, is listed. One whose latest
        // result is 70, after an earlier 40, is not. When two results share the same completed_at,
        // which one gets rn = 1 is not fixed by the query. The INNER JOIN leaves out students with
        // no word result at all, and a null score_first fails the < 60 test. In LIKE, _ matches
        // any single character, so the exclusion drops codes that start with DELETED followed by
        // at least one more character. Reason is the same constant text on every row.
        var results = await conn.QueryAsync<AttentionStudentDto>(@"
SELECT s.student_id        AS StudentId,
       s.name              AS StudentName,
       r.score_first       AS RecentScore,
       r.completed_at      AS LastCompletedAt,
       '단어 저득점'        AS Reason
FROM DATA_STUDENT_INFO s
INNER JOIN (
    SELECT student_id, score_first, completed_at,
           ROW_NUMBER() OVER (PARTITION BY student_id ORDER BY completed_at DESC) AS rn
    FROM DATA_WORD_RESULT
) r ON r.student_id = s.student_id AND r.rn = 1
WHERE s.student_code NOT LIKE 'DELETED_%'
  AND r.score_first < 60
ORDER BY r.completed_at DESC");

        // The list is ordered by the latest completion time, newest first, and is empty when no
        // student qualifies.
        return Ok(results.ToList());
    }
}
