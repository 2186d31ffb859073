/*
 * Supports the review workflow for level-test submissions. One endpoint lists an academy's
 * finished but unreviewed submissions, one returns a submission's header with its answer log, and
 * one records the reviewer's confirmed levels. Each action opens its own SQLite connection from
 * the injected MiniServerDataDb connection string and disposes it when the action ends, so
 * requests share no connection state. The actions are linked only through
 * DATA_LEVELTEST_SUBMISSION: writing reviewed_at in SubmitReview is what takes a submission off
 * the pending list. Database errors are caught, written to the console and returned as 500 with
 * the exception message.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Microsoft.Data.Sqlite;
using Odyssey.WebAPI.Models.Review;
using Odyssey.WebAPI.Services.Database;

namespace Odyssey.WebAPI.Controllers.Results;

[ApiController]
[Route("api/level-test")]
public class LevelTestReviewController : ControllerBase
{
    /// <summary>
    /// Only its connection string is read; a new connection is created for every request.
    /// </summary>
    private readonly MiniServerDataDb _db;

    public LevelTestReviewController(MiniServerDataDb db)
    {
        _db = db;
    }

    // 2-1: GET /api/level-test/pending?academyCode={code}
    [HttpGet("pending")]
    public async Task<IActionResult> GetPending([FromQuery] string academyCode)
    {
        // Null, empty or whitespace-only codes get 400 before any database work is done.
        if (string.IsNullOrWhiteSpace(academyCode))
        {
            return BadRequest(new { success = false, message = "academyCode is required" });
        }

        // The connection is declared outside the try, so it is disposed on both the success and
        // the error return.
        await using var conn = new SqliteConnection(_db.ConnectionString);

        try
        {
            await conn.OpenAsync();

            // A submission is pending only when completed_at is set and reviewed_at is still null,
            // so both unfinished tests and already reviewed ones are left out. The newest
            // completion comes first.
            var rows = await conn.QueryAsync<LevelTestPendingItemDto>(@"
                SELECT submission_id        AS SubmissionId,
                       submission_code      AS SubmissionCode,
                       student_name         AS StudentName,
                       grade                AS Grade,
                       completed_at         AS CompletedAt,
                       word_final_level     AS WordFinalLevel,
                       grammar_final_level  AS GrammarFinalLevel,
                       reading_final_level  AS ReadingFinalLevel
                FROM DATA_LEVELTEST_SUBMISSION
                WHERE academy_code = @academyCode
                  AND completed_at IS NOT NULL
                  AND reviewed_at  IS NULL
                ORDER BY completed_at DESC;",
                new { academyCode });

            var list = rows.ToList();

            Console.WriteLine($"[검토-레벨테스트-Pending] academyCode={academyCode}, count={list.Count}");
            // An academy with no pending submissions gets 200 with an empty list, not 404.
            return Ok(list);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[오류] LevelTestReview Pending: " + ex.Message);
            return StatusCode(500, new { success = false, message = ex.Message });
        }
    }

    // 2-2: GET /api/level-test/{submissionId}/detail
    [HttpGet("{submissionId:int}/detail")]
    public async Task<IActionResult> GetDetail(int submissionId)
    {
        await using var conn = new SqliteConnection(_db.ConnectionString);

        try
        {
            await conn.OpenAsync();

            // 헤더 조회
            var header = await conn.QueryFirstOrDefaultAsync<LevelTestDetailHeaderDto>(@"
                SELECT submission_id        AS SubmissionId,
                       submission_code      AS SubmissionCode,
                       student_name         AS StudentName,
                       grade                AS Grade,
                       study_period         AS StudyPeriod,
                       self_level           AS SelfLevel,
                       start_level          AS StartLevel,
                       word_final_level     AS WordFinalLevel,
                       grammar_final_level  AS GrammarFinalLevel,
                       reading_final_level  AS ReadingFinalLevel,
                       started_at           AS StartedAt,
                       completed_at         AS CompletedAt
                FROM DATA_LEVELTEST_SUBMISSION
                WHERE submission_id = @submissionId;",
                new { submissionId });

            // A missing header ends the request with 404 before the log query runs, so logs are
            // never returned for an unknown submission.
            if (header == null)
            {
                return NotFound(new { success = false, message = $"submissionId={submissionId} not found" });
            }

            // 로그 목록 조회
            var logRows = await conn.QueryAsync<LevelTestDetailLogDto>(@"
                SELECT phase           AS Phase,
                       level           AS Level,
                       batch_no        AS BatchNo,
                       question_id     AS QuestionId,
                       NULL            AS QuestionText,
                       NULL            AS CorrectAnswer,
                       student_answer  AS StudentAnswer,
                       is_correct      AS IsCorrect,
                       time_spent_sec  AS TimeSpentSec,
                       answered_at     AS AnsweredAt
                FROM DATA_LEVELTEST_LOG
                WHERE submission_id = @submissionId
                ORDER BY log_id ASC;",
                new { submissionId });

            // QuestionText and CorrectAnswer are selected as NULL literals, so every log item
            // carries them empty. Rows keep insertion order through log_id. A submission with no
            // log rows still returns 200 with an empty Logs list.
            var logs = logRows.ToList();

            var detail = new LevelTestDetailDto
            {
                Header = header,
                Logs = logs
            };

            Console.WriteLine(
                $"[검토-레벨테스트-Detail] submissionId={submissionId}, " +
                $"studentName={header.StudentName}, logs={logs.Count}");

            return Ok(detail);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[오류] LevelTestReview Detail: " + ex.Message);
            return StatusCode(500, new { success = false, message = ex.Message });
        }
    }

    // 2-3: PUT /api/level-test/{submissionId}/review
    [HttpPut("{submissionId:int}/review")]
    public async Task<IActionResult> SubmitReview(
        int submissionId,
        [FromBody] LevelTestReviewRequestDto dto)
    {
        await using var conn = new SqliteConnection(_db.ConnectionString);

        try
        {
            await conn.OpenAsync();

            // This is local time in round-trip ISO 8601 format. It is also returned in the
            // response, so the client sees the exact value that was stored.
            var reviewedAt = DateTime.Now.ToString("o");

            // The three confirmed levels and reviewed_at are overwritten without conditions, so a
            // second PUT for the same submission replaces the earlier review. Completion is not
            // checked first.
            var rows = await conn.ExecuteAsync(@"
                UPDATE DATA_LEVELTEST_SUBMISSION
                SET word_confirmed_level    = @WordConfirmedLevel,
                    grammar_confirmed_level = @GrammarConfirmedLevel,
                    reading_confirmed_level = @ReadingConfirmedLevel,
                    reviewed_at             = @reviewedAt
                WHERE submission_id = @submissionId;",
                new
                {
                    dto.WordConfirmedLevel,
                    dto.GrammarConfirmedLevel,
                    dto.ReadingConfirmedLevel,
                    reviewedAt,
                    submissionId
                });

            // ExecuteAsync returns the number of affected rows, so 0 means no submission has this
            // id. For example, a PUT for id 999 with no such row returns 404 and writes nothing.
            if (rows == 0)
            {
                return NotFound(new { success = false, message = $"submissionId={submissionId} not found" });
            }

            Console.WriteLine(
                $"[검토-레벨테스트-Review] submissionId={submissionId}, " +
                $"word={dto.WordConfirmedLevel}, grammar={dto.GrammarConfirmedLevel}, " +
                $"reading={dto.ReadingConfirmedLevel}, reviewedAt={reviewedAt}");

            return Ok(new { success = true, reviewedAt });
        }
        catch (Exception ex)
        {
            Console.WriteLine("[오류] LevelTestReview SubmitReview: " + ex.Message);
            return StatusCode(500, new { success = false, message = ex.Message });
        }
    }
}
