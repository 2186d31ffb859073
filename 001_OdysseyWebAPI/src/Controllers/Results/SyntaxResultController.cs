/*
 * Stores and reads syntax-practice results in SQLite through Dapper. The POST action checks that
 * the student exists, then inserts one result row, one row per log and each log's chunk rows, and
 * upserts mastery rows, all in one transaction. The GET by student returns result summaries newest
 * first. The logs GET loads the logs of one result and attaches their chunks, fetched in a second
 * query and grouped by log id. Each action opens its own connection from the injected connection
 * string, so no connection is shared between requests.
 */
using Microsoft.AspNetCore.Mvc;
using Odyssey.WebAPI.Models.Log;
using Odyssey.WebAPI.Models.Mastery;
using Odyssey.WebAPI.Models.Result;
using Dapper;
using Microsoft.Data.Sqlite;
using Odyssey.WebAPI.Services.Database;

namespace Odyssey.WebAPI.Controllers.Results
{
    [ApiController]
    [Route("api/[controller]")]
    public class SyntaxResultController : ControllerBase
    {
        /// <summary>
        /// Used here only for its ConnectionString; each action builds and disposes its own
        /// SqliteConnection from it.
        /// </summary>
        private readonly MiniServerDataDb _db;

        public SyntaxResultController(MiniServerDataDb db)
        {
            _db = db;
        }

        [HttpPost]
        public async Task<IActionResult> Post([FromBody] SyntaxResultDto dto)
        {
            await using var conn = new SqliteConnection(_db.ConnectionString);

            await conn.OpenAsync();

            // The existence check runs before any transaction is started, so an unknown student
            // returns 404 without writing anything.
            var exists = await conn.ExecuteScalarAsync<long>(
                "SELECT COUNT(1) FROM DATA_STUDENT_INFO WHERE student_id = @id",
                new { id = dto.StudentId });

            if (exists == 0)
                return NotFound(new { ok = false, message = $"student_id={dto.StudentId} not found" });

            // Every insert and upsert below passes this transaction, so a failure at any step
            // undoes all rows written by this request.
            await using var tx = await conn.BeginTransactionAsync();

            try
            {
                // is_sent and sent_at are always written as 0 and NULL, whatever the request
                // holds. last_insert_rowid() returns the rowid just inserted on this connection,
                // which becomes the new result id.
                const string insertResultSql = """
            INSERT INTO DATA_SYNTAX_RESULT
                (student_id, unit_no, score_first, score_review, score_final,
                 total_count, correct_count, completed_at, is_sent, sent_at)
            VALUES
                (@StudentId, @UnitNo, @ScoreFirst, @ScoreReview, @ScoreFinal,
                 @TotalCount, @CorrectCount, @CompletedAt, 0, NULL);
            SELECT last_insert_rowid();
            """;
                // newResultId is the key that links every log row inserted below to this result.
                var newResultId = await conn.ExecuteScalarAsync<long>(insertResultSql, dto, tx);
                // These counters only feed the console summary after commit.
                int logCount = 0, chunkCount = 0, masteryCount = 0;

                // With null or empty Logs the result row is still stored and the code moves on to
                // masteries.
                if (dto.Logs != null && dto.Logs.Count > 0)
                {
                    foreach (var log in dto.Logs)
                    {
                        const string insertLogSql = """
                    INSERT INTO DATA_SYNTAX_LOG
                        (result_id, student_id, sentence_id,
                         list_type, step_type, tag_code,
                         is_correct, syntax_score, kor_score, sentence_score,
                         answered_at)
                    VALUES
                        (@ResultId, @StudentId, @SentenceId,
                         @ListType, @StepType, @TagCode,
                         @IsCorrect, @SyntaxScore, @KorScore, @SentenceScore,
                         @AnsweredAt);
                    SELECT last_insert_rowid();
                    """;
                        // ResultId comes from the row just inserted, while StudentId is taken from
                        // each log as sent, not from the outer dto. The returned log id links this
                        // log's chunks.
                        var newLogId = await conn.ExecuteScalarAsync<long>(insertLogSql, new
                        {
                            ResultId = newResultId,
                            log.StudentId,
                            log.SentenceId,
                            log.ListType,
                            log.StepType,
                            log.TagCode,
                            log.IsCorrect,
                            log.SyntaxScore,
                            log.KorScore,
                            log.SentenceScore,
                            log.AnsweredAt
                        }, tx);
                        logCount++;

                        if (log.Chunks != null && log.Chunks.Count > 0)
                        {
                            const string insertChunkSql = """
                        INSERT INTO DATA_SYNTAX_LOG_CHUNK
                            (log_id, chunk_idx, chunk_code,
                             student_chunk_words, syntax_correct,
                             student_kor_input, kor_correct, kor_score,
                             grade_step, answered_at)
                        VALUES
                            (@LogId, @ChunkIdx, @ChunkCode,
                             @StudentChunkWords, @SyntaxCorrect,
                             @StudentKorInput, @KorCorrect, @KorScore,
                             @GradeStep, @AnsweredAt);
                        """;
                            // Given a sequence of parameter objects, Dapper runs the statement
                            // once per element, all inside the same transaction. Every chunk gets
                            // the LogId of the log inserted just above.
                            await conn.ExecuteAsync(insertChunkSql,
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
                                }), tx);
                            chunkCount += log.Chunks.Count;
                        }
                    }
                }

                if (dto.Masteries != null && dto.Masteries.Count > 0)
                {
                    // ON CONFLICT needs a unique key on (student_id, tag_code). If student 7
                    // already has a row for a tag with mastery 2 and the request sends mastery 3
                    // for that tag, the row is updated to 3 instead of a second row being added.
                    const string upsertMasterySql = """
                INSERT INTO DATA_SYNTAX_MASTERY
                    (student_id, tag_code, mastery, next_review_unit, last_reviewed_unit)
                VALUES
                    (@StudentId, @TagCode, @Mastery, @NextReviewUnit, @LastReviewedUnit)
                ON CONFLICT(student_id, tag_code) DO UPDATE SET
                    mastery            = excluded.mastery,
                    next_review_unit   = excluded.next_review_unit,
                    last_reviewed_unit = excluded.last_reviewed_unit;
                """;

                    foreach (var m in dto.Masteries)
                    {
                        await conn.ExecuteAsync(upsertMasterySql, new
                        {
                            m.StudentId,
                            m.TagCode,
                            m.Mastery,
                            m.NextReviewUnit,
                            m.LastReviewedUnit
                        }, tx);
                        masteryCount++;
                    }
                }

                // Rows become visible to other connections only after this commit.
                await tx.CommitAsync();

                // Logs a summary such as Logs=3, Chunks=12, Masteries=2 together with the
                // generated result id.
                Console.WriteLine($"[수신] StudentId={dto.StudentId}, ScoreFinal={dto.ScoreFinal}, " +
                                  $"Logs={logCount}, Chunks={chunkCount}, Masteries={masteryCount}, NewResultId={newResultId}");

                return Ok(new { ok = true, resultId = newResultId });
            }
            catch (Exception ex)
            {
                // Rolling back removes the result, log, chunk and mastery rows written so far. The
                // exception message is both printed and returned in the 500 body.
                await tx.RollbackAsync();
                Console.WriteLine($"[오류] SyntaxResult POST: {ex.Message}");
                return StatusCode(500, new { ok = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Answers GET api/SyntaxResult/{studentId}. A student with no results gets an empty list
        /// with 200, not 404.
        /// </summary>
        [HttpGet("{studentId}")]
        public async Task<IActionResult> Get(int studentId)
        {
            await using var conn = new SqliteConnection(_db.ConnectionString);

            await conn.OpenAsync();

            // Only summary columns are selected, and result_id is not among them. ORDER BY
            // result_id DESC puts the most recently inserted result first.
            const string sql = """
        SELECT
            student_id    AS StudentId,
            unit_no       AS UnitNo,
            score_first   AS ScoreFirst,
            score_review  AS ScoreReview,
            score_final   AS ScoreFinal,
            total_count   AS TotalCount,
            correct_count AS CorrectCount,
            completed_at  AS CompletedAt
        FROM DATA_SYNTAX_RESULT
        WHERE student_id = @id
        ORDER BY result_id DESC;
        """;
            var result = await conn.QueryAsync<SyntaxResultDto>(sql, new { id = studentId });
            var list = result.ToList();
            return Ok(list);
        }

        /// <summary>
        /// The leading slash makes this route absolute, ignoring the controller prefix. The :long
        /// constraint makes non-numeric ids fail to match this route.
        /// </summary>
        [HttpGet("/api/syntaxresults/{resultId:long}/logs")]
        public async Task<ActionResult<List<SyntaxLogDto>>> GetLogs(long resultId)
        {
            // The connection is never opened explicitly. Dapper opens a closed connection for each
            // query and closes it afterwards.
            await using var conn = new SqliteConnection(_db.ConnectionString);

            const string sqlLogs = """
                   SELECT log_id         AS LogId,
                          result_id      AS ResultId,
                          student_id     AS StudentId,
                          sentence_id    AS SentenceId,
                          list_type      AS ListType,
                          step_type      AS StepType,
                          tag_code       AS TagCode,
                          is_correct     AS IsCorrect,
                          syntax_score   AS SyntaxScore,
                          kor_score      AS KorScore,
                          sentence_score AS SentenceScore,
                          answered_at    AS AnsweredAt
                   FROM DATA_SYNTAX_LOG
                   WHERE result_id = @resultId
                   ORDER BY log_id ASC
                   """;
            var logs = (await conn.QueryAsync<SyntaxLogDto>(sqlLogs, new { resultId })).ToList();

            // Returning early skips the chunk query when there are no logs, so it never runs with
            // an empty id list.
            if (logs.Count == 0)
                return Ok(logs);

            // Dapper expands IN @logIds into one parameter per id, for example (@logIds1,
            // @logIds2) for two logs.
            var logIds = logs.Select(l => l.LogId).ToList();

            const string sqlChunks = """
                                         SELECT log_id              AS LogId,
                                                chunk_idx           AS ChunkIdx,
                                                chunk_code          AS ChunkCode,
                                                student_chunk_words AS StudentChunkWords,
                                                syntax_correct      AS SyntaxCorrect,
                                                student_kor_input   AS StudentKorInput,
                                                kor_correct         AS KorCorrect,
                                                kor_score           AS KorScore,
                                                grade_step          AS GradeStep,
                                                answered_at         AS AnsweredAt
                                         FROM DATA_SYNTAX_LOG_CHUNK
                                         WHERE log_id IN @logIds
                                         ORDER BY log_id ASC, chunk_idx ASC
                                     """;

            var chunkRows = (await conn.QueryAsync<ChunkRow>(sqlChunks, new { logIds })).ToList();

            // GroupBy keeps the SQL order inside each group, so chunks stay sorted by chunk_idx.
            // For example, rows (log 5, idx 0), (log 5, idx 1), (log 6, idx 0) give {5: [0, 1], 6:
            // [0]}.
            var map = chunkRows
                .GroupBy(c => c.LogId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(c => new SyntaxLogChunkDto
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
                    }).ToList()
                );

            // A log with no chunk rows gets an empty list, so Chunks is never left null in the
            // response.
            foreach (var log in logs)
                log.Chunks = map.TryGetValue(log.LogId, out var chunks) ? chunks : new List<SyntaxLogChunkDto>();

            return Ok(logs);
        }

        /// <summary>
        /// Row shape for the chunk query. It carries LogId so rows can be grouped, but LogId is not
        /// copied into SyntaxLogChunkDto. The correctness flags are read as ints, and the
        /// non-nullable strings default to empty.
        /// </summary>
        private class ChunkRow
        {
            public long LogId { get; set; }
            public int ChunkIdx { get; set; }
            public string ChunkCode { get; set; } = "";
            public string? StudentChunkWords { get; set; }
            public int SyntaxCorrect { get; set; }
            public string? StudentKorInput { get; set; }
            public int KorCorrect { get; set; }
            public double KorScore { get; set; }
            public string GradeStep { get; set; } = "";
            public string AnsweredAt { get; set; } = "";
        }
    }

}
