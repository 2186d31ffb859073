/*
 * Stores and reads speaking-practice results in SQLite through Dapper. The POST action checks that
 * the student exists. It then writes one result row and its per-sentence log rows inside a single
 * transaction, and the logs point at the new result id. The two GET actions return a student's
 * results, newest first, and the logs of one result ordered by log_id. No connection is shared
 * between requests: every action opens its own from the injected connection string.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Odyssey.WebAPI.Models.Log;
using Odyssey.WebAPI.Models.Result;
using Odyssey.WebAPI.Services.Database;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Odyssey.WebAPI.Controllers.Results
{
    [ApiController]
    [Route("api/[controller]")]
    public class SpeakingResultController : ControllerBase
    {
        /// <summary>
        /// Only ConnectionString is read from this, so each request gets a fresh SqliteConnection
        /// and nothing stays open between calls.
        /// </summary>
        private readonly MiniServerDataDb _db;
        public SpeakingResultController(MiniServerDataDb db) { _db = db; }

        // ==========================================================
        // 말하기 학습 결과 + 로그 동시 저장
        // ==========================================================
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] SpeakingResultDto dto)
        {
            // Disposed when the action returns; the transaction declared later is disposed first,
            // because await using releases in reverse order.
            await using var conn = new SqliteConnection(_db.ConnectionString);

                await conn.OpenAsync();

                // ① student_id 존재 확인
                long studentExists = await conn.ExecuteScalarAsync<long>(
                    "SELECT COUNT(1) FROM DATA_STUDENT_INFO WHERE student_id = @id",
                    new { id = dto.StudentId }
                );

                // An unknown student returns 404 before any transaction starts, so nothing is
                // written.
                if (studentExists == 0)
                    return NotFound(new
                    {
                        success = false,
                        message = $"student_id={dto.StudentId} not found"
                    });

                // ② 트랜잭션 시작 (결과 + 로그 모두 저장됨)
                await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();

                // The result INSERT and SELECT last_insert_rowid() run as one batch on the same
                // connection, so the scalar is the rowid of the row just inserted. is_sent starts
                // at 0 and sent_at at NULL.
                try
                {
                    // ③ 결과 저장 (result_id 확보)
                    long newResultId = await conn.ExecuteScalarAsync<long>(@"
                INSERT INTO DATA_SPEAKING_RESULT
                    (student_id, unit_no, level, is_test_mode,
                     step1_count, step2_count,
                     step3_total, step3_correct,
                     score_final, mastery_up_count,
                     started_at, completed_at, is_sent, sent_at)
                VALUES
                    (@StudentId, @UnitNo, @Level, @IsTestMode,
                     @Step1Count, @Step2Count,
                     @Step3Total, @Step3Correct,
                     @ScoreFinal, @MasteryUpCount,
                     @StartedAt, @CompletedAt, 0, NULL);
                SELECT last_insert_rowid();",
                        dto, transaction: tx);

                    // ④ 로그 INSERT (Dapper Bulk Insert)
                    int logCount = 0;

                    // With null or empty Logs the result row is still saved and logCount stays 0.
                    if (dto.Logs != null && dto.Logs.Count > 0)
                    {
                        // Dapper runs this statement once per projected element inside the
                        // transaction, so 3 logs mean 3 inserts. Every row takes newResultId and
                        // the student id from the outer DTO, not from the log entry.
                        await conn.ExecuteAsync(@"
                    INSERT INTO DATA_SPEAKING_LOG
                        (result_id, student_id, sentence_id,
                         step, recognized_text, match_rate, is_correct,
                         mastery_before, mastery_after, answered_at)
                    VALUES
                        (@ResultId, @StudentId, @SentenceId,
                         @Step, @RecognizedText, @MatchRate, @IsCorrect,
                         @MasteryBefore, @MasteryAfter, @AnsweredAt);",
                            dto.Logs.Select(l => new
                            {
                                ResultId = newResultId,
                                StudentId = dto.StudentId,
                                SentenceId = l.SentenceId,
                                Step = l.Step,
                                RecognizedText = l.RecognizedText,
                                MatchRate = l.MatchRate,
                                IsCorrect = l.IsCorrect,
                                MasteryBefore = l.MasteryBefore,
                                MasteryAfter = l.MasteryAfter,
                                AnsweredAt = l.AnsweredAt
                            }),
                            transaction: tx
                        );

                        // Reports the size of the posted list, not the affected-row count returned
                        // by ExecuteAsync.
                        logCount = dto.Logs.Count;
                    }

                    // ⑤ 커밋
                    await tx.CommitAsync();

                    Console.WriteLine($"[수신-말하기] StudentId={dto.StudentId}, UnitNo={dto.UnitNo}, ScoreFinal={dto.ScoreFinal}, " +
                                      $"Logs={logCount}, NewResultId={newResultId}");

                    // The returned resultId is the value the logs endpoint below expects.
                    return Ok(new
                    {
                        success = true,
                        resultId = newResultId
                    });
                }
                catch (Exception exInner)
                {
                    // Undoes the result row and any log rows already inserted, so no result is
                    // left without its logs. The exception message is passed back in the 500 body.
                    await tx.RollbackAsync();
                    Console.WriteLine($"[오류] SpeakingResult POST: {exInner.Message}");

                    return StatusCode(500, new
                    {
                        success = false,
                        message = exInner.Message
                    });
                }
        }

        /// <summary>
        /// Resolves to api/SpeakingResult/{studentId}. result_id is not selected and Logs is not
        /// filled. A student with no rows gets an empty list with 200, not 404.
        /// </summary>
        [HttpGet("{studentId}")]
        public async Task<IActionResult> Get(int studentId)
        {
            await using var conn = new SqliteConnection(_db.ConnectionString);
            await conn.OpenAsync();

            var rows = await conn.QueryAsync<SpeakingResultDto>(@"
            SELECT
                student_id        AS StudentId,
                unit_no           AS UnitNo,
                level             AS Level,
                is_test_mode      AS IsTestMode,
                step1_count       AS Step1Count,
                step2_count       AS Step2Count,
                step3_total       AS Step3Total,
                step3_correct     AS Step3Correct,
                score_final       AS ScoreFinal,
                mastery_up_count  AS MasteryUpCount,
                started_at        AS StartedAt,
                completed_at      AS CompletedAt
            FROM DATA_SPEAKING_RESULT
            WHERE student_id = @id
            ORDER BY result_id DESC;",
                new { id = studentId });
            return Ok(rows.ToList());
        }

        /// <summary>
        /// The leading slash makes this route absolute, so the controller's api/[controller] prefix
        /// does not apply. The long constraint keeps non-numeric ids from matching this route.
        /// </summary>
        [HttpGet("/api/speakingresults/{resultId:long}/logs")]
        public async Task<ActionResult<List<SpeakingLogDto>>> GetLogs(long resultId)
        {
            // There is no OpenAsync here: Dapper opens a closed connection for the query and
            // closes it again afterwards.
            await using var conn = new SqliteConnection(_db.ConnectionString);
            var rows = await conn.QueryAsync<SpeakingLogDto>(
                @"SELECT log_id           AS LogId,
       result_id        AS ResultId,
       student_id       AS StudentId,
       sentence_id      AS SentenceId,
       step             AS Step,
       recognized_text  AS RecognizedText,
       match_rate       AS MatchRate,
       is_correct       AS IsCorrect,
       mastery_before   AS MasteryBefore,
       mastery_after    AS MasteryAfter,
       answered_at      AS AnsweredAt
FROM DATA_SPEAKING_LOG
WHERE result_id = @resultId
ORDER BY log_id ASC",
                new { resultId });

            // An unknown resultId yields an empty list with 200.
            return Ok(rows.ToList());
        }
    }
}
