/*
 * Receives a finished word-test session and stores it in the SQLite mini-server database, and also
 * exposes two read endpoints over the same tables. Post first confirms that the student exists.
 * Inside one transaction it then inserts the session row, takes its generated result_id, attaches
 * that id to every submitted log row, and upserts the per-word status rows. Any exception rolls
 * all three steps back. Get lists a student's sessions newest first, and GetLogs lists one
 * session's answers in insertion order. Each request opens its own connection from the injected
 * database's connection string.
 */
using Odyssey.WebAPI.Models.Log;
using Odyssey.WebAPI.Models.Result;
using Odyssey.WebAPI.Services.Database;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;

namespace Odyssey.WebAPI.Controllers.Results;

/// <summary>
/// The controller-name route token resolves to api/wordresult; GetLogs overrides it with an
/// absolute path.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class WordResultController : ControllerBase
{
    /// <summary>
    /// Only its ConnectionString is read; each action builds and disposes its own connection from
    /// it.
    /// </summary>
    private readonly MiniServerDataDb _db;

    public WordResultController(MiniServerDataDb db) => _db = db;

    // ─── POST /api/wordresult ──────────────────────
    // WORD_DONE — 단어 채점 결과 수신
    // 처리 순서:
    //   1. DATA_WORD_RESULT INSERT
    //   2. DATA_WORD_LOG INSERT (결과에서 받은 new_result_id 사용)
    //   3. DATA_WORD_STATUS UPSERT
    // 학원은 이 응답으로 sent 변경
    [HttpPost]
    public async Task<IActionResult> Post([FromBody] WordResultDto dto)
    {
        await using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        // The existence check runs before the transaction starts, so it is not part of the
        // rolled-back unit; a missing student returns 404 with nothing written.
        var studentExists = await conn.ExecuteScalarAsync<long>(
            "SELECT COUNT(1) FROM DATA_STUDENT_INFO WHERE student_id = @id",
            new { id = dto.StudentId });

        if (studentExists == 0)
            return NotFound(new { success = false, message = $"student_id={dto.StudentId} not found" });

        // The cast gives Dapper a SqliteTransaction, and each statement below passes tx so that
        // one commit or rollback covers all of them.
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();

        // The session insert and SELECT last_insert_rowid() run as one command, so the scalar is
        // the row id just assigned on this connection; is_sent always starts at 0 and sent_at at
        // NULL whatever the payload holds.
        try
        {
            // 1. RESULT INSERT
            var newResultId = await conn.ExecuteScalarAsync<long>(
                @"
                INSERT INTO DATA_WORD_RESULT
                    (student_id, level, unit_no, total_count, correct_count,
                     score_final, score_first, session_type, completed_at, is_sent, sent_at,
                     inning)
                VALUES
                    (@StudentId, @Level, @UnitNo, @TotalCount, @CorrectCount,
                     @ScoreFinal, @ScoreFirst, @SessionType, @CompletedAt, 0, NULL,
                     @Inning);
                SELECT last_insert_rowid();",
                dto,
                transaction: tx);

            // 2. LOG INSERT — new_result_id 로 FK 연결
            if (dto.Logs != null && dto.Logs.Count > 0)
            {
                // result_id 만 새로 발급된 값으로 교체 후 INSERT
                var logs = dto.Logs.Select(log => new
                {
                    ResultId      = newResultId,
                    log.StudentId,
                    log.WordId,
                    log.QuestionType,
                    log.CorrectAnswer,
                    log.StudentAnswer,
                    log.IsCorrect,
                    log.Score,
                    log.IsNewWord,
                    log.ExamStep,
                    log.AnsweredAt
                });

                // Dapper runs this INSERT once per element of logs. Any ResultId sent by the
                // client is replaced by newResultId, while StudentId comes from each log entry,
                // not from dto. The whole step is skipped when Logs is null or empty.
                await conn.ExecuteAsync(@"
                    INSERT INTO DATA_WORD_LOG
                        (result_id, student_id, word_id, question_type,
                         correct_answer, student_answer, is_correct, score, is_new_word,
                         exam_step, answered_at)
                    VALUES
                        (@ResultId, @StudentId, @WordId, @QuestionType,
                         @CorrectAnswer, @StudentAnswer, @IsCorrect, @Score, @IsNewWord,
                         @ExamStep, @AnsweredAt);",
                    logs,
                    transaction: tx);
            }

            // 3. STATUS UPSERT (PK: student_id+word_id)
            if (dto.Statuses != null && dto.Statuses.Count > 0)
            {
                // Runs once per status entry. On an existing (student_id, word_id) pair, every
                // listed column is overwritten with the incoming value rather than added to: a
                // stored wrong_count of 3 with an incoming 1 leaves 1.
                await conn.ExecuteAsync(@"
                    INSERT INTO DATA_WORD_STATUS
                        (student_id, word_id, mastery_level, next_review_date,
                         wrong_count, correct_streak, first_seen_date, last_seen_date,
                         total_exposed_count, in_error_pool, error_weight,
                         test_mastery, final_exposed)
                    VALUES
                        (@StudentId, @WordId, @MasteryLevel, @NextReviewDate,
                         @WrongCount, @CorrectStreak, @FirstSeenDate, @LastSeenDate,
                         @TotalExposedCount, @InErrorPool, @ErrorWeight,
                         @TestMastery, @FinalExposed)
                    ON CONFLICT(student_id, word_id) DO UPDATE SET
                        mastery_level       = excluded.mastery_level,
                        next_review_date    = excluded.next_review_date,
                        wrong_count         = excluded.wrong_count,
                        correct_streak      = excluded.correct_streak,
                        first_seen_date     = excluded.first_seen_date,
                        last_seen_date      = excluded.last_seen_date,
                        total_exposed_count = excluded.total_exposed_count,
                        in_error_pool       = excluded.in_error_pool,
                        error_weight        = excluded.error_weight,
                        test_mastery        = excluded.test_mastery,
                        final_exposed       = excluded.final_exposed;",
                    dto.Statuses,
                    transaction: tx);
            }

            // Commits only after all three steps succeed; the console line and the success
            // response come after it, so success is reported only for committed data.
            await tx.CommitAsync();

            Console.WriteLine($"[수신] StudentId={dto.StudentId}, ScoreFinal={dto.ScoreFinal}, " +
                              $"Logs={dto.Logs?.Count ?? 0}, Statuses={dto.Statuses?.Count ?? 0}, " +
                              $"NewResultId={newResultId}");

            return Ok(new { success = true, resultId = newResultId });
        }
        catch (Exception ex)
        {
            // Rolling back also removes the session row, so a failed log or status insert leaves
            // no result without its logs; the exception message is returned to the caller in the
            // 500 body.
            await tx.RollbackAsync();
            Console.WriteLine($"[오류] WordResult POST: {ex.Message}");
            return StatusCode(500, new { success = false, message = ex.Message });
        }
    }


    // ─── GET /api/wordresult/{studentId} ──────────────────────
    // 미니서버 DB 조회 (테스트/확인용, 학원 sync 에서는 사용 안 함)
    [HttpGet("{studentId}")]
    public async Task<IActionResult> Get(int studentId)
    {
        await using var conn = new SqliteConnection(_db.ConnectionString);
        await conn.OpenAsync();

        // Only session columns are selected, so Logs and Statuses on each returned dto stay
        // unfilled; a student with no rows yields an empty list with 200, not 404.
        var results = await conn.QueryAsync<WordResultDto>(
            @"
            SELECT
                student_id    AS StudentId,
                level         AS Level,
                unit_no       AS UnitNo,
                total_count   AS TotalCount,
                correct_count AS CorrectCount,
                score_final   AS ScoreFinal,
                score_first   AS ScoreFirst,
                session_type  AS SessionType,
                completed_at  AS CompletedAt,
                inning        AS Inning
            FROM DATA_WORD_RESULT
            WHERE student_id = @id
            ORDER BY result_id DESC;",
            new { id = studentId });

        return Ok(results.ToList());
    }

    // ── GET /api/wordresults/{resultId}/logs
    // 특정 단어 세션의 로그 조회
    // 경로가 /api/wordresults 이므로 메서드에 절대 경로 직접 지정
    [HttpGet("/api/wordresults/{resultId:long}/logs")]
    public async Task<ActionResult<List<WordLogDto>>> GetLogs(long resultId)
    {
        // The connection is not opened explicitly; Dapper opens a closed connection for the query
        // and closes it afterwards.
        await using var conn = new SqliteConnection(_db.ConnectionString);
        // Sorting by log_id ascending returns answers in the order they were inserted; an unknown
        // resultId gives an empty list.
        var logs = await conn.QueryAsync<WordLogDto>(@"
            SELECT log_id         AS LogId,
                   result_id      AS ResultId,
                   student_id     AS StudentId,
                   word_id        AS WordId,
                   question_type  AS QuestionType,
                   correct_answer AS CorrectAnswer,
                   student_answer AS StudentAnswer,
                   is_correct     AS IsCorrect,
                   score          AS Score,
                   is_new_word    AS IsNewWord,
                   exam_step      AS ExamStep,
                   answered_at    AS AnsweredAt
            FROM DATA_WORD_LOG
            WHERE result_id = @resultId
            ORDER BY log_id ASC",
            new { resultId });
        return Ok(logs.ToList());
    }
}
