/*
 * Stores a student's writing-exercise result with its writing and speaking answer logs, and reads
 * results and logs back. The POST first confirms the student exists in DATA_STUDENT_INFO. It then
 * calls the database service helpers in a fixed order on one connection and transaction:
 * UpsertWritingResultAsync for the result id, DeleteWritingLogsByResultIdAsync, then the insert
 * helpers. All of these steps commit together or are rolled back. The GET actions return a
 * student's results newest result id first, and one result's logs in log_id order.
 */
using Microsoft.AspNetCore.Mvc;
using Odyssey.WebAPI.Models.Log;
using Odyssey.WebAPI.Models.Result;
using Odyssey.WebAPI.Services.Database;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Odyssey.WebAPI.Controllers.Results
{
    [ApiController]
    [Route("api/[controller]")]
    public class WritingResultController : ControllerBase
    {
        /// <summary>
        /// Supplies the connection string and the write helpers used by POST, which receive the
        /// connection and transaction opened here.
        /// </summary>
        private readonly MiniServerDataDb _db;

        public WritingResultController(MiniServerDataDb db)
        {
            _db = db;
        }

        [HttpPost]
        public async Task<IActionResult> Post([FromBody] WritingResultDto dto)
        {
            // The await using declaration disposes the connection when the method returns,
            // including on the early 404.
            await using var conn = new SqliteConnection(_db.ConnectionString);
            await conn.OpenAsync();

            // The check runs before the transaction begins, so an unknown StudentId returns 404
            // without starting one.
            var exists = await conn.ExecuteScalarAsync<long>(
                "SELECT COUNT(1) FROM DATA_STUDENT_INFO WHERE student_id = @id",
                new { id = dto.StudentId });
            if (exists == 0)
            {
                return NotFound(new { success = false, error = $"student_id={dto.StudentId} not found" });
            }

            // BeginTransactionAsync returns a DbTransaction, and the cast gives the
            // SqliteTransaction type that is handed to the helpers.
            await using var transaction = (SqliteTransaction)await conn.BeginTransactionAsync();
            try
            {
                // The result id returned first is the key for the delete and both inserts, so this
                // call must come first. The delete, scoped to that id, runs before the inserts.
                long resultId = await _db.UpsertWritingResultAsync(conn, transaction, dto);
                await _db.DeleteWritingLogsByResultIdAsync(conn, transaction, resultId);

                int writeCount = 0;
                int speakCount = 0;

                // Null or empty lists are skipped and their count stays 0; for example five
                // writing logs and no speaking logs are logged as WriteLogs=5, SpeakLogs=0.
                if (dto.WriteLogs != null && dto.WriteLogs.Count > 0)
                {
                    await _db.InsertWritingLogsAsync(conn, transaction, resultId, dto.WriteLogs);
                    writeCount = dto.WriteLogs.Count;
                }

                if (dto.SpeakLogs != null && dto.SpeakLogs.Count > 0)
                {
                    await _db.InsertWritingLogSpeakingsAsync(conn, transaction, resultId, dto.SpeakLogs);
                    speakCount = dto.SpeakLogs.Count;
                }

                // Nothing is durable until this commit, and an exception from any helper above
                // goes to the catch and rolls back every step, including the result row.
                await transaction.CommitAsync();

                Console.WriteLine($"[수신-영작] StudentId={dto.StudentId}, UnitNo={dto.UnitNo}, " +
                                  $"WriteScore={dto.WriteScoreFinal}, SpeakScore={dto.SpeakScoreFinal}, " +
                                  $"WriteLogs={writeCount}, SpeakLogs={speakCount}, " +
                                  $"NewResultId={resultId}");

                return Ok(new { success = true, resultId = resultId });
            }
            catch (Exception ex)
            {
                // The rollback runs before the 500 is returned. The transaction and connection are
                // then disposed by their await using declarations.
                await transaction.RollbackAsync();
                Console.WriteLine($"[오류] WritingResult POST: {ex.Message}");
                return StatusCode(500, new { success = false, error = ex.Message });
            }
        }

        [HttpGet("{studentId}")]
        public async Task<IActionResult> Get(int studentId)
        {
            var conn = new SqliteConnection(_db.ConnectionString);
            try
            {
                await conn.OpenAsync();

                // Rows map onto WritingResultDto through the column aliases, with all results for
                // the student and no limit. A student with no results gets an empty list rather
                // than 404.
                var sql = @"
            SELECT
                student_id           AS StudentId,
                unit_no              AS UnitNo,
                step1_passed         AS Step1Passed,
                step2_passed         AS Step2Passed,
                step3_passed         AS Step3Passed,
                write_score_first    AS WriteScoreFirst,
                write_score_final    AS WriteScoreFinal,
                write_total_count    AS WriteTotalCount,
                write_correct_count  AS WriteCorrectCount,
                speak_score_first    AS SpeakScoreFirst,
                speak_score_final    AS SpeakScoreFinal,
                speak_total_count    AS SpeakTotalCount,
                speak_correct_count  AS SpeakCorrectCount,
                started_at           AS StartedAt,
                completed_at         AS CompletedAt
            FROM DATA_WRITING_RESULT
            WHERE student_id = @id
            ORDER BY result_id DESC;";

                var results = await conn.QueryAsync<WritingResultDto>(sql, new { id = studentId });
                return Ok(results.ToList());
            }
            finally
            {
                await conn.DisposeAsync();
            }
        }

        /// <summary>
        /// The leading slash makes this an absolute route, so it is served at
        /// /api/writingresults/{resultId}/logs instead of under the controller's api/WritingResult
        /// prefix.
        /// </summary>
        [HttpGet("/api/writingresults/{resultId:long}/logs")]
        public async Task<IActionResult> GetLogs(long resultId)
        {
            // The connection is never opened explicitly; Dapper opens a closed connection for each
            // query and closes it afterwards.
            var conn = new SqliteConnection(_db.ConnectionString);
            try
            {
                const string writeSql = @"SELECT student_id      AS StudentId,
       sentence_id     AS SentenceId,
       exam_step       AS ExamStep,
       is_correct      AS IsCorrect,
       score           AS Score,
       grading_source  AS GradingSource,
       student_answer  AS StudentAnswer,
       answered_at     AS AnsweredAt
FROM DATA_WRITING_LOG
WHERE result_id = @resultId
ORDER BY log_id ASC";

                // An unknown result id yields two empty lists rather than a 404.
                var writeLogs = (await conn.QueryAsync<WritingLogDto>(
                    writeSql, new { resultId })).ToList();

                const string speakSql = @"SELECT student_id       AS StudentId,
       sentence_id      AS SentenceId,
       exam_step        AS ExamStep,
       is_correct       AS IsCorrect,
       score            AS Score,
       recognized_text  AS RecognizedText,
       match_rate       AS MatchRate,
       answered_at      AS AnsweredAt
FROM DATA_WRITING_LOG_SPEAKING
WHERE result_id = @resultId
ORDER BY log_id ASC";

                var speakLogs = (await conn.QueryAsync<WritingLogSpeakingDto>(
                    speakSql, new { resultId })).ToList();

                return Ok(new
                {
                    writeLogs = writeLogs,
                    speakLogs = speakLogs
                });
            }
            finally
            {
                await conn.DisposeAsync();
            }
        }
    }
}
