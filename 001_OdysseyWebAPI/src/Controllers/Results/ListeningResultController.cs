/*
 * Receives listening-lesson results and serves them back. Post first checks that the student
 * exists. In one transaction it then upserts the result row, deletes that result's earlier logs
 * and inserts the submitted word-test and dictation logs, committing only if every step succeeds.
 * Get lists a student's result rows newest first, and GetLogs returns both kinds of log for one
 * result id. Each action builds its own connection and disposes it before returning.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Microsoft.Data.Sqlite;
using System;
using Odyssey.WebAPI.Models.Log;
using Odyssey.WebAPI.Models.Result;
using Odyssey.WebAPI.Services.Database;

namespace Odyssey.WebAPI.Controllers.Results;

[ApiController]
[Route("api/[controller]")]
public class ListeningResultController : ControllerBase
{
    private readonly MiniServerDataDb _db;

    public ListeningResultController(MiniServerDataDb db)
    {
        _db = db;
    }

    // POST /api/ListeningResult
    [HttpPost]
    public async Task<IActionResult> Post([FromBody] ListeningResultDto dto)
    {
        // The connection is disposed in the outer finally, so it is released on the 404 path, on
        // success and after a rollback alike.
        var conn = new SqliteConnection(_db.ConnectionString);

        try
        {
            await conn.OpenAsync();

            // student_id 존재 확인
            var exists = await conn.ExecuteScalarAsync<long>(@"
                SELECT COUNT(1)
                FROM DATA_STUDENT_INFO
                WHERE student_id = @id",
                new { id = dto.StudentId });

            // The check runs before the transaction starts, so an unknown student gets 404 with
            // nothing written. An exception thrown by the check itself is not caught, because the
            // outer try has only a finally.
            if (exists == 0L)
            {
                return NotFound(new { success = false, message = $"student_id={dto.StudentId} not found" });
            }

            // The same tx is passed to every _db helper, so the upsert, the delete and the inserts
            // commit or roll back together.
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();

            // The delete comes before the inserts so that, when the upsert returns an existing
            // resultId, a resend replaces that result's logs instead of duplicating them.
            try
            {
                // 1) 듣기 결과 UPSERT
                var resultId = await _db.UpsertListeningResultAsync(conn, tx, dto);

                // 2) 기존 로그 DELETE (재시도 대비)
                await _db.DeleteListeningLogsByResultIdAsync(conn, tx, resultId);

	                // 3) 단어 시험 로그 INSERT (있을 때만)
	                var insertedTest = 0;
	                // Null and empty lists are both skipped. The logged counts are list sizes: 20
	                // test logs with DictationLogs null log TestLogs=20 and DictationLogs=0.
	                if (dto.TestLogs != null && dto.TestLogs.Count > 0)
	                {
	                    await _db.InsertListeningTestLogsAsync(conn, tx, resultId, dto.TestLogs);
	                    insertedTest = dto.TestLogs.Count;
	                }

	                // 4) 받아쓰기 로그 INSERT (있을 때만)
	                var insertedDict = 0;
	                if (dto.DictationLogs != null && dto.DictationLogs.Count > 0)
	                {
	                    await _db.InsertListeningDictationLogsAsync(conn, tx, resultId, dto.DictationLogs);
	                    insertedDict = dto.DictationLogs.Count;
	                }

	                await tx.CommitAsync();

                Console.WriteLine(
                    $"[수신-듣기] StudentId={dto.StudentId}, UnitNo={dto.UnitNo}, " +
                    $"Score={dto.ScoreFinal}, " +
                    $"TestLogs={insertedTest}, DictationLogs={insertedDict}, " +
                    $"NewResultId={resultId}");

                return Ok(new { success = true, resultId });
            }
            catch (Exception ex)
            {
                // Rolling back leaves the result row and its logs as they were before the request.
                await tx.RollbackAsync();
                Console.WriteLine("[오류] ListeningResult POST: " + ex.Message);
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }

    // GET /api/ListeningResult/{studentId}
    [HttpGet("{studentId}")]
    public async Task<IActionResult> Get(int studentId)
    {
        var conn = new SqliteConnection(_db.ConnectionString);

        try
        {
            await conn.OpenAsync();

            // result_id sets the order but is not selected into the DTO. An unknown student gets
            // 200 with an empty list. There is no catch, so a database error propagates out of the
            // action.
            var results = await conn.QueryAsync<ListeningResultDto>(@"
            SELECT
                student_id    AS StudentId,
                unit_no       AS UnitNo,
                step1_passed  AS Step1Passed,
                step2_passed  AS Step2Passed,
                step3_passed  AS Step3Passed,
                score_first   AS ScoreFirst,
                score_final   AS ScoreFinal,
                total_count   AS TotalCount,
                correct_count AS CorrectCount,
                started_at    AS StartedAt,
                completed_at  AS CompletedAt
            FROM DATA_LISTENING_RESULT
            WHERE student_id = @id
            ORDER BY result_id DESC;",
                new { id = studentId });

            var list = results.ToList();
            return Ok(list);
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }
    
    // GET /api/listeningresults/{resultId}/logs
    [HttpGet("/api/listeningresults/{resultId:long}/logs")]
    public async Task<IActionResult> GetLogs(long resultId)
    {
        // The leading slash in the route makes it absolute, so it ignores the controller prefix.
        // OpenAsync is not called here; Dapper opens the closed connection for each query and
        // closes it afterwards. An unknown resultId returns two empty lists rather than 404.
        await using var conn = new SqliteConnection(_db.ConnectionString);

        const string testSql = @"SELECT student_id      AS StudentId,
       list_id         AS ListId,
       que_no          AS QueNo,
       exam_step       AS ExamStep,
       student_answer  AS StudentAnswer,
       is_correct      AS IsCorrect,
       answered_at     AS AnsweredAt
FROM DATA_LISTENING_LOG
WHERE result_id = @resultId
ORDER BY que_no ASC";

        const string dictSql = @"SELECT student_id     AS StudentId,
       sentence_id    AS SentenceId,
       attempt_count  AS AttemptCount,
       is_correct     AS IsCorrect,
       student_input  AS StudentInput,
       answered_at    AS AnsweredAt
FROM DATA_LISTENING_DICTATION_LOG
WHERE result_id = @resultId
ORDER BY log_id ASC";

        // 단어 시험 로그
        var testLogRows = await conn.QueryAsync<ListeningTestLogDto>(testSql, new { resultId });
        var testLogs = testLogRows.ToList();

        // 받아쓰기 로그
        var dictLogRows = await conn.QueryAsync<ListeningDictationLogDto>(dictSql, new { resultId });
        var dictLogs = dictLogRows.ToList();

        return Ok(new
        {
            testLogs,
            dictationLogs = dictLogs
        });
    }
}
