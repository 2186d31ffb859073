/*
 * Records a finished level test and notifies the academy's teachers. Submit first looks for a row
 * with the same academy code and submission code; if one exists, it returns that row's id and
 * writes nothing. Otherwise it inserts the submission row and its answer logs in one transaction.
 * A teacher notification is created only after the commit. The response carries the submission id
 * on both paths.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Odyssey.WebAPI.Models.Notification;
using Odyssey.WebAPI.Models.Result;
using Odyssey.WebAPI.Services.Database;
using Odyssey.WebAPI.Services.Notifications;
using System.Text.Json;

namespace Odyssey.WebAPI.Controllers.Results
{
    [ApiController]
    [Route("api/level-test")]
    public class LevelTestController : ControllerBase
    {
        /// <summary>
        /// Supplies the connection string; each request opens its own SQLite connection from it.
        /// </summary>
        private readonly MiniServerDataDb _db;
        private readonly NotificationService _notificationService;

        public LevelTestController(MiniServerDataDb db, NotificationService notificationService)
        {
            _db = db;
            _notificationService = notificationService;
        }

        // POST /api/level-test/submit
        [HttpPost("submit")]
        public async Task<IActionResult> Submit([FromBody] LevelTestSubmissionDto dto)
        {
            await using var conn = new SqliteConnection(_db.ConnectionString);
            await conn.OpenAsync();

            // This lookup runs before the transaction, and the academy code plus the submission
            // code identify one submission.
            var existingId = await conn.ExecuteScalarAsync<long?>(@"
            SELECT submission_id FROM DATA_LEVELTEST_SUBMISSION
            WHERE academy_code = @AcademyCode AND submission_code = @SubmissionCode
            LIMIT 1;", new { dto.AcademyCode, dto.SubmissionCode });

            if (existingId.HasValue)
            {
                Console.WriteLine(
                    $"[수신-레벨테스트] 중복 송신 — 기존 submission_id={existingId.Value} 반환 " +
                    $"(academy={dto.AcademyCode}, code={dto.SubmissionCode})");
                // A duplicate gets the same response shape as a fresh insert, so the client sees
                // its original id and no second notification is sent.
                return Ok(new { success = true, submission_id = existingId.Value });
            }

            // The submission row and its log rows share this transaction, so a failing log insert
            // also removes the new submission row.
            await using var tx = await conn.BeginTransactionAsync();

            try
            {
                // Calling last_insert_rowid() in the same batch returns the new row's id, which
                // every log row below uses as its submission_id. Dapper binds each @-name to the
                // dto property with that name.
                var newSubmissionId = await conn.ExecuteScalarAsync<long>(@"
                INSERT INTO DATA_LEVELTEST_SUBMISSION
                    (academy_code, submission_code,
                     student_name, grade, study_period, self_level,
                     start_level,
                     word_final_level, grammar_final_level, reading_final_level,
                     started_at, completed_at)
                VALUES
                    (@AcademyCode, @SubmissionCode,
                     @StudentName, @Grade, @StudyPeriod, @SelfLevel,
                     @StartLevel,
                     @WordFinalLevel, @GrammarFinalLevel, @ReadingFinalLevel,
                     @StartedAt, @CompletedAt);
                SELECT last_insert_rowid();", dto, tx);

                // A null or empty log list still commits a submission that has no log rows.
                if (dto.Logs != null && dto.Logs.Count > 0)
                {
                    // Dapper runs the statement once for each projected element. IsCorrect maps
                    // null and true to 1 and only false to 0, so [true, null, false] is stored as
                    // 1, 1, 0.
                    await conn.ExecuteAsync(@"
                    INSERT INTO DATA_LEVELTEST_LOG
                        (submission_id, phase, level, batch_no, question_id,
                         student_answer, is_correct, time_spent_sec, answered_at)
                    VALUES
                        (@SubmissionId, @Phase, @Level, @BatchNo, @QuestionId,
                         @StudentAnswer, @IsCorrect, @TimeSpentSec, @AnsweredAt);",
                        dto.Logs.Select(log => new
                        {
                            SubmissionId = newSubmissionId,
                            log.Phase,
                            log.Level,
                            log.BatchNo,
                            log.QuestionId,
                            log.StudentAnswer,
                            IsCorrect = log.IsCorrect != false ? 1 : 0,
                            log.TimeSpentSec,
                            log.AnsweredAt
                        }), tx);
                }

                // The commit comes before the notification, so a notification error cannot undo
                // the stored rows. That error still reaches the catch and returns 500, and a
                // resend with the same codes takes the duplicate path.
                await tx.CommitAsync();

                // ── 송신 완료 알림 발화 (teacher 그룹에 단일 알림 — 담당자 미정) ──
                // 신규 insert 성공 경로에서만 호출(위에서 중복 access 시 Ok 후 return).
                await _notificationService.CreateAsync(new NotificationCreateRequestDto
                {
                    AcademyCode = dto.AcademyCode,
                    TargetUserType = "teacher",
                    TargetUserCode = null,                                       // 그룹 알림 (담당자 미정)
                    Type = "LEVEL_TEST_COMPLETED",
                    Title = "레벨테스트 완료",
                    Message = $"{dto.StudentName} 학생의 레벨테스트가 완료되었습니다.",
                    Payload = JsonSerializer.Serialize(new { submissionId = newSubmissionId })
                });
                Console.WriteLine($"[알림-발화] LEVEL_TEST_COMPLETED — submissionId={newSubmissionId}, student={dto.StudentName}");

                Console.WriteLine(
                    $"[수신-레벨테스트] AcademyCode={dto.AcademyCode}, " +
                    $"SubmissionCode={dto.SubmissionCode}, StudentName={dto.StudentName}, " +
                    $"WordFinalLevel={dto.WordFinalLevel}, Logs={dto.Logs?.Count ?? 0}, " +
                    $"NewSubmissionId={newSubmissionId}");

                return Ok(new { success = true, submission_id = newSubmissionId });
            }
            catch (Exception ex)
            {
                // After the commit (a failed notification) there is nothing to roll back.
                if (tx.Connection != null)
                    await tx.RollbackAsync();
                Console.WriteLine("[오류] LevelTest Submit: " + ex.Message);
                // The exception message is sent to the client in the error field.
                return StatusCode(500, new { success = false, error = ex.Message });
            }
        }
    }
}
