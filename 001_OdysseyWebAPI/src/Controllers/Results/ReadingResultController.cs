/*
 * Stores and reads reading-exercise results in SQLite through Dapper. POST writes one result row,
 * then its logs, then each log's chunks, all inside one transaction. Each child row is linked to
 * its parent through the id that last_insert_rowid() returns. The two GET actions read results for
 * a student newest first, and read the logs of one result with their chunks attached. Each action
 * opens its own connection from the injected database object's connection string, so requests
 * share no state beyond that string.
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
    public class ReadingResultController : ControllerBase
    {
        /// <summary>
        /// Only its ConnectionString is used; connections are created and disposed per request.
        /// </summary>
        private readonly MiniServerDataDb _db;

        public ReadingResultController(MiniServerDataDb db)
        {
            _db = db;
        }

        // POST /api/readingresult
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] ReadingResultDto dto)
        {
            await using var conn = new SqliteConnection(_db.ConnectionString);
            await conn.OpenAsync();

            // When no row matches, QueryFirstOrDefaultAsync returns the default tuple (Id 0,
            // AcademyCode null), which the Id check below treats as not found.
            var student = await conn.QueryFirstOrDefaultAsync<(long Id, string? AcademyCode)>(
                "SELECT student_id AS Id, academy_code AS AcademyCode FROM DATA_STUDENT_INFO WHERE student_id = @id",
                new { id = dto.StudentId });

            if (student.Id == 0)
                return NotFound(new { Ok = false, Message = $"student_id={dto.StudentId} not found" });

            // The transaction starts only after the student lookup, so the 404 path never opens
            // one. The cast is needed because BeginTransactionAsync returns the base DbTransaction
            // type.
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();
            // Every insert below passes tx, so they succeed or fail together. The result row is
            // written with is_sent 0 and sent_at NULL, and academy_id is always 1 whatever the
            // student's academy_code is.
            try
            {
                // result_id는 AUTOINCREMENT 컬럼이므로 INSERT 후 last_insert_rowid()로 회수
                var newResultId = await conn.ExecuteScalarAsync<long>(@"
                INSERT INTO DATA_READING_RESULT
                    (student_id, academy_id, course_id, unit_no,
                     step1_score, step2_passed, step3_score, step4_score,
                     step5_score, step6_score, score_final,
                     completed_at, is_sent, sent_at)
                VALUES
                    (@StudentId, @AcademyId, @CourseId, @UnitNo,
                     @Step1Score, @Step2Passed, @Step3Score, @Step4Score,
                     @Step5Score, @Step6Score, @ScoreFinal,
                     @CompletedAt, 0, NULL);
                SELECT last_insert_rowid();",
                new
                {
                    dto.StudentId,
                    AcademyId = 1,
                    dto.CourseId,
                    dto.UnitNo,
                    dto.Step1Score,
                    dto.Step2Passed,
                    dto.Step3Score,
                    dto.Step4Score,
                    dto.Step5Score,
                    dto.Step6Score,
                    dto.ScoreFinal,
                    dto.CompletedAt
                }, transaction: tx);

                // These counters only feed the console line after commit.
                var logCount = 0;
                var chunkCount = 0;
                // This pattern is false for both a null and an empty Logs list, and in that case
                // the result row is committed on its own.
                if (dto.Logs is { Count: > 0 })
                {
                    foreach (var log in dto.Logs)
                    {
                        // DATA_READING_LOG도 log_id AUTOINCREMENT — RETURNING 대신 last_insert_rowid() 사용
                        var newLogId = await conn.ExecuteScalarAsync<long>(@"
                        INSERT INTO DATA_READING_LOG
                            (result_id, student_id, step_type, item_id,
                             student_input, is_correct, score, answered_at)
                        VALUES
                            (@ResultId, @StudentId, @StepType, @ItemId,
                             @StudentInput, @IsCorrect, @Score, @AnsweredAt);
                        SELECT last_insert_rowid();",
                        new
                        {
                            ResultId = newResultId,
                            dto.StudentId,
                            log.StepType,
                            log.ItemId,
                            log.StudentInput,
                            log.IsCorrect,
                            log.Score,
                            log.AnsweredAt
                        }, transaction: tx);

                        logCount++;

                        // As with logs, null or empty Chunks skips the insert.
                        if (log.Chunks is { Count: > 0 })
                        {
                            // Dapper runs this statement once for each element of the enumerable
                            // parameter. Each chunk row gets the newLogId of the log inserted just
                            // above, which is why this call sits inside the loop after that
                            // insert.
                            await conn.ExecuteAsync(@"
                            INSERT INTO DATA_READING_LOG_CHUNK
                                (log_id, chunk_idx, chunk_code,
                                 student_chunk_words, syntax_correct,
                                 student_kor_input, kor_correct, kor_score,
                                 grade_step, answered_at)
                            VALUES
                                (@LogId, @ChunkIdx, @ChunkCode,
                                 @StudentChunkWords, @SyntaxCorrect,
                                 @StudentKorInput, @KorCorrect, @KorScore,
                                 @GradeStep, @AnsweredAt);",
                            log.Chunks.Select(ch => new
                            {
                                LogId = newLogId,
                                ch.ChunkIdx,
                                ch.ChunkCode,
                                ch.StudentChunkWords,
                                ch.SyntaxCorrect,
                                ch.StudentKorInput,
                                ch.KorCorrect,
                                ch.KorScore,
                                ch.GradeStep,
                                ch.AnsweredAt
                            }), transaction: tx);

                            // For example, two logs with 3 and 0 chunks end with logCount 2 and
                            // chunkCount 3.
                            chunkCount += log.Chunks.Count;
                        }
                    }
                }

                // Nothing from this request is visible to other connections until this commit.
                await tx.CommitAsync();

                Console.WriteLine(
                    $"[수신] Reading StudentId={dto.StudentId}, ScoreFinal={dto.ScoreFinal}, " +
                    $"Logs={logCount}, Chunks={chunkCount}, NewResultId={newResultId}");
                return Ok(new { Ok = true, ResultId = newResultId });
            }
            catch (Exception ex)
            {
                // Rolling back removes the result, log and chunk rows written so far, so a failed
                // POST leaves no partial result. The exception message is returned in the 500
                // body.
                await tx.RollbackAsync();
                Console.WriteLine($"[오류] ReadingResult POST: {ex.Message}");
                return StatusCode(500, new { Ok = false, Message = ex.Message });
            }
        }

        // 조회용
        [HttpGet("{studentId}")]
        public async Task<IActionResult> Get(int studentId)
        {
            await using var conn = new SqliteConnection(_db.ConnectionString);
            await conn.OpenAsync();

            // Rows map onto the same DTO that POST accepts. result_id is used only for ordering,
            // so the most recently inserted results come first.
            var rows = await conn.QueryAsync<ReadingResultDto>(@"
            SELECT
                student_id    AS StudentId,
                course_id     AS CourseId,
                unit_no       AS UnitNo,
                step1_score   AS Step1Score,
                step2_passed  AS Step2Passed,
                step3_score   AS Step3Score,
                step4_score   AS Step4Score,
                step5_score   AS Step5Score,
                step6_score   AS Step6Score,
                score_final   AS ScoreFinal,
                completed_at  AS CompletedAt
            FROM DATA_READING_RESULT
            WHERE student_id = @id
            ORDER BY result_id DESC;",
                new { id = studentId });

            // A student with no results gets an empty list with 200, not a 404.
            return Ok(rows.ToList());
        }

        /// <summary>
        /// 특정 Result의 도메인별 이벤트 로그 조회 (RL은 청크 포함)
        /// GET /api/readingresults/{resultId}/logs
        /// </summary>
        [HttpGet("/api/readingresults/{resultId:long}/logs")]
        public async Task<ActionResult<List<ReadingLogDto>>> GetLogs(long resultId)
        {
            // The connection is not opened here. Dapper opens a closed connection for each query
            // and closes it again afterwards.
            await using var conn = new SqliteConnection(_db.ConnectionString);

            // 로그 조회
            var logSql = @"SELECT log_id        AS LogId,
       step_type     AS StepType,
       item_id       AS ItemId,
       student_input AS StudentInput,
       is_correct    AS IsCorrect,
       score         AS Score,
       answered_at   AS AnsweredAt
FROM DATA_READING_LOG
WHERE result_id = @resultId
ORDER BY log_id ASC";

            var logs = (await conn.QueryAsync<ReadingLogDto>(logSql, new { resultId })).ToList();
            // Returning early avoids running the chunk query with an empty id list.
            if (logs.Count == 0) return Ok(logs);

            // 청크 조회 (해당 결과 속 로그들에 달린 청크만)
            var logIds = logs.Select(l => l.LogId).ToList();
            // Dapper expands IN @logIds into one parameter per id in the list.
            var chunkSql = @"SELECT log_id              AS LogId,
       chunk_idx           AS ChunkIdx,
       chunk_code          AS ChunkCode,
       student_chunk_words AS StudentChunkWords,
       syntax_correct      AS SyntaxCorrect,
       student_kor_input   AS StudentKorInput,
       kor_correct         AS KorCorrect,
       kor_score           AS KorScore,
       grade_step          AS GradeStep,
       answered_at         AS AnsweredAt
FROM DATA_READING_LOG_CHUNK
WHERE log_id IN @logIds
ORDER BY log_id ASC, chunk_idx ASC";

            // ChunkRow carries LogId for grouping. The ReadingLogChunkDto objects built below are
            // filled without it.
            var chunks = (await conn.QueryAsync<ChunkRow>(chunkSql, new { logIds })).ToList();

            // log_id → 청크들 매핑
            var byLog = chunks
                .GroupBy(c => c.LogId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(c => new ReadingLogChunkDto
                    {
                        ChunkIdx = c.ChunkIdx,
                        ChunkCode = c.ChunkCode,
                        StudentChunkWords = c.StudentChunkWords,
                        SyntaxCorrect = c.SyntaxCorrect,
                        StudentKorInput = c.StudentKorInput,
                        KorCorrect = c.KorCorrect,
                        KorScore = c.KorScore,
                        GradeStep = c.GradeStep,
                        AnsweredAt = c.AnsweredAt
                    }).ToList());

            // GroupBy keeps the source order, so each list keeps the chunk_idx order from SQL. A
            // log with no chunks gets an empty list, not null. For example, with logs 10 and 11
            // and chunks only under 10, log 11 gets an empty list.
            foreach (var log in logs)
                log.Chunks = byLog.TryGetValue(log.LogId, out var logChunks) ? logChunks : new();

            return Ok(logs);
        }

        // 청크 조회용 임시 매핑 클래스
        private class ChunkRow
        {
            public long LogId { get; set; }
            public int ChunkIdx { get; set; }
            public string ChunkCode { get; set; }
            public string? StudentChunkWords { get; set; }
            /// <summary>
            /// SyntaxCorrect is nullable here, while KorCorrect and KorScore are not, so a NULL in
            /// those columns is read by Dapper as a non-nullable value.
            /// </summary>
            public int? SyntaxCorrect { get; set; }
            public string? StudentKorInput { get; set; }
            public int KorCorrect { get; set; }
            public double KorScore { get; set; }
            public string GradeStep { get; set; } = "";
            public string AnsweredAt { get; set; } = "";
        }
    }
}
