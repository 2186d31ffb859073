/*
 * Stores a finished grammar exam and serves it back from SQLite. Post rejects unknown students,
 * then in one transaction inserts the result row, reads its new row id, links each answer log to
 * that id, and upserts per-tag mastery rows. Any exception inside the transaction rolls all of
 * these writes back together. Get and GetLogs only read. Each action opens its own connection from
 * the injected database object's connection string.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Odyssey.WebAPI.Models.Log;
using Odyssey.WebAPI.Models.Result;
using Odyssey.WebAPI.Services.Database;

namespace Odyssey.WebAPI.Controllers.Results
{
    [ApiController]
    [Route("api/[controller]")]
    public class GrammarResultController : ControllerBase
    {
        private readonly MiniServerDataDb _db;

        public GrammarResultController(MiniServerDataDb db)
        {
            _db = db;
        }

        // =========================================================
        //  POST api/grammarresult
        // =========================================================
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] GrammarResultDto dto)
        {
            await using var conn = new SqliteConnection(_db.ConnectionString);
            await conn.OpenAsync();

            // COUNT(1) returns 0 when no student row matches. That case returns 404 before any
            // transaction begins, so nothing is written.
            var exists = await conn.ExecuteScalarAsync<long>(
                "SELECT COUNT(1) FROM DATA_STUDENT_INFO WHERE student_id = @id",
                new { id = dto.StudentId });

            if (exists == 0)
                return NotFound(new { success = false, msg = $"student_id={dto.StudentId} not found" });

            await using var tx = await conn.BeginTransactionAsync();

            try
            {
                // ① RESULT INSERT → last_insert_rowid()로 ID 확보
                const string resultSql = @"
                INSERT INTO DATA_GRAMMAR_RESULT
                    (student_id, unit_no, score_first, score_final,
                     total_count, correct_count, completed_at, is_sent, sent_at)
                VALUES
                    (@StudentId, @UnitNo, @ScoreFirst, @ScoreFinal,
                     @TotalCount, @CorrectCount, @CompletedAt, 0, NULL);
                SELECT last_insert_rowid();";

                // The INSERT and SELECT last_insert_rowid() run as one batch on this connection,
                // so the scalar is the id of the row just inserted. Dapper fills the @ parameters
                // from dto's properties by name. New rows start with is_sent 0 and sent_at NULL.
                long newResultId = await conn.ExecuteScalarAsync<long>(resultSql, dto, tx);

                // ② LOG INSERT — DTO가 보낸 LogId는 버림, result_id만 교체
                if (dto.Logs != null && dto.Logs.Count > 0)
                {
                    const string logSql = @"
                    INSERT INTO DATA_GRAMMAR_LOG
                        (result_id, student_id, grammar_id,
                         exam_step, is_correct, student_answer, answered_at)
                    VALUES
                        (@ResultId, @StudentId, @GrammarId,
                         @ExamStep, @IsCorrect, @StudentAnswer, @AnsweredAt);";

                    // Dapper runs the insert once per element of the sequence. Any LogId the
                    // client sent is not used, and ResultId is replaced with newResultId. For
                    // example, if newResultId is 42 and three logs arrive, three rows with
                    // result_id 42 are added.
                    await conn.ExecuteAsync(logSql,
                        dto.Logs.Select(log => new
                        {
                            ResultId = newResultId,   // 핵심: 새로 생성된 result_id로 교체
                            log.StudentId,
                            log.GrammarId,
                            log.ExamStep,
                            log.IsCorrect,
                            log.StudentAnswer,
                            log.AnsweredAt
                        }),
                        tx);
                }

                // ③ MASTERY UPSERT
                if (dto.Masteries != null && dto.Masteries.Count > 0)
                {
                    // SQLite only accepts this ON CONFLICT target if a unique constraint covers
                    // (student_id, tag_code). When the pair already exists, the row keeps its key
                    // and takes the incoming mastery and unit values.
                    const string masterySql = @"
                    INSERT INTO DATA_GRAMMAR_MASTERY
                        (student_id, tag_code, mastery,
                         next_review_unit, last_reviewed_unit)
                    VALUES
                        (@StudentId, @TagCode, @Mastery,
                         @NextReviewUnit, @LastReviewedUnit)
                    ON CONFLICT(student_id, tag_code) DO UPDATE SET
                        mastery            = excluded.mastery,
                        next_review_unit   = excluded.next_review_unit,
                        last_reviewed_unit = excluded.last_reviewed_unit;";

                    // Each mastery element is upserted in turn, so if two entries share a
                    // tag_code, the later one's values remain.
                    await conn.ExecuteAsync(masterySql, dto.Masteries, tx);
                }

                // Commit comes only after the result, log and mastery writes have all succeeded.
                await tx.CommitAsync();

                Console.WriteLine($"[수신] StudentId={dto.StudentId}, ScoreFinal={dto.ScoreFinal}, " +
                                  $"Logs={dto.Logs?.Count ?? 0}, Masteries={dto.Masteries?.Count ?? 0}, " +
                                  $"NewResultId={newResultId}");

                // 새 resultId 1개만 응답
                return Ok(new { success = true, galleryResultId = newResultId });
            }
            catch (Exception ex)
            {
                // Rolling back discards the result row as well, so logs never point at a result
                // that was not kept. The exception message is returned to the caller in the 500
                // body.
                await tx.RollbackAsync();
                Console.WriteLine($"[오류] GrammarResult POST: {ex.Message}");
                return StatusCode(500, new { success = false, msg = ex.Message });
            }
        }

        // =========================================================
        //  GET api/grammarresult/{studentId}
        //  해당 학생의 학습 이력 전체 반환
        // =========================================================
        [HttpGet("{studentId}")]
        public async Task<IActionResult> Get(int studentId)
        {
            await using var conn = new SqliteConnection(_db.ConnectionString);
            await conn.OpenAsync();

            // The aliases map columns onto GrammarResultDto properties. result_id is not selected,
            // so returned items carry no id. Rows are ordered newest first by result_id. An
            // unknown student yields an empty list with 200, not 404.
            const string sql = @"
            SELECT
                student_id    AS StudentId,
                unit_no       AS UnitNo,
                score_first   AS ScoreFirst,
                score_final   AS ScoreFinal,
                total_count   AS TotalCount,
                correct_count AS CorrectCount,
                completed_at  AS CompletedAt
            FROM DATA_GRAMMAR_RESULT
            WHERE student_id = @id
            ORDER BY result_id DESC;";

            var list = (await conn.QueryAsync<GrammarResultDto>(sql, new { id = studentId })).ToList();
            return Ok(list);
        }
        /// <summary>
        /// A route beginning with "/" ignores the controller prefix, so the path is
        /// api/grammarresults/{resultId}/logs. The :long constraint makes non-numeric ids match no
        /// route.
        /// </summary>
        [HttpGet("/api/grammarresults/{resultId:long}/logs")]
        public async Task<ActionResult<List<GrammarLogDto>>> GetLogs(long resultId)
        {
            // The connection is not opened here. Dapper opens it for the query and closes it
            // afterwards.
            await using var conn = new SqliteConnection(_db.ConnectionString);

            // Logs come back in log_id order, which is insertion order. A resultId with no logs
            // returns an empty list.
            var logs = await conn.QueryAsync<GrammarLogDto>(
                @"SELECT log_id         AS LogId,
       result_id      AS ResultId,
       student_id     AS StudentId,
       grammar_id     AS GrammarId,
       exam_step      AS ExamStep,
       is_correct     AS IsCorrect,
       student_answer AS StudentAnswer,
       answered_at    AS AnsweredAt
FROM DATA_GRAMMAR_LOG
WHERE result_id = @resultId
ORDER BY log_id ASC",
                new { resultId });

            return Ok(logs.ToList());
        }
    }
}
