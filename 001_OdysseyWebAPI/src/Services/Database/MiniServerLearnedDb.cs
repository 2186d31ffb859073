/*
 * Keeps a local SQLite cache of learned results on the mini server. It holds one diagnosis and
 * prescription table keyed by module, problem type and wrong pattern, and three level-test grading
 * tables (word, grammar, reading) keyed by an item id plus the normalized student answer.
 * InitializeAsync creates the tables, and the lookup and upsert methods rely on them existing.
 * Each grading area has a Get method, which returns the stored verdict and bumps its usage
 * counters, and an Upsert method, which records a verdict. Every method opens and disposes its own
 * connection, so the only state the methods share is the connection string fixed in the
 * constructor.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace Odyssey.WebAPI.Services.Database;

/// <summary>
/// Mini 서버 전용 학습 캐시 DB
/// - 위치: %APPDATA%\OdysseyEnglish\MiniServer\odyssey_learned.db
/// - D-3 진단/처방 캐시 (LEARNED_DIAGNOSIS)
/// </summary>
public class MiniServerLearnedDb
{
    /// <summary>
    /// Full path of the database file, fixed once in the constructor under the current user's
    /// application data folder.
    /// </summary>
    private readonly string _dbPath;
    /// <summary>
    /// Built from the path alone with no other options; every method creates a fresh
    /// SqliteConnection from this string.
    /// </summary>
    private readonly string _connectionString;

    public MiniServerLearnedDb()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string dir = Path.Combine(appData, "OdysseyEnglish", "MiniServer");
        // CreateDirectory does nothing if the folder exists and creates missing parent folders, so
        // constructing the class repeatedly is harmless and the later open never fails for lack of
        // a directory.
        Directory.CreateDirectory(dir);
        _dbPath = Path.Combine(dir, "odyssey_learned.db");
        _connectionString = $"Data Source={_dbPath}";
    }

    /// <summary>
    /// Exposed so other code can open its own connections to the same file.
    /// </summary>
    public string ConnectionString => _connectionString;
    public string DbPath => _dbPath;

    /// <summary>
    /// DB 초기화 — 테이블 생성 (앱 시작 시 1회)
    /// </summary>
    public async Task InitializeAsync()
    {
        // On first run SQLite creates the database file when this connection opens; the connection
        // is disposed when the method returns.
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        // Every statement uses IF NOT EXISTS, so running this on each start never drops or
        // rewrites existing tables or data, and a column added to a CREATE TABLE here will not
        // appear in a file created earlier. The UNIQUE constraints are the targets of the ON
        // CONFLICT clauses in the upsert methods, so a key changed here must be changed there too.
        cmd.CommandText = """
            -- ===== D-3 진단/처방 캐시 (화면설계서 V3 §7-1) =====
            -- 캐시 키: module + problem_type + wrong_pattern
            -- source: GPT (학원에서 생성) / ADMIN (수동 입력) / HQ (본사에서 push)
            -- 본사 동기화: is_synced_to_hq=0 인 행만 본사에 push, 성공 시 1로 갱신
            CREATE TABLE IF NOT EXISTS LEARNED_DIAGNOSIS (
                diagnosis_id      INTEGER PRIMARY KEY AUTOINCREMENT,
                module            TEXT    NOT NULL,
                problem_type      TEXT    NOT NULL,
                wrong_pattern     TEXT    NOT NULL,
                diagnosis_text    TEXT    NOT NULL,
                prescription_text TEXT,
                source            TEXT    NOT NULL
                                  CHECK(source IN ('GPT','ADMIN','HQ')),
                hit_count         INTEGER NOT NULL DEFAULT 1,
                is_synced_to_hq   INTEGER NOT NULL DEFAULT 0,
                created_at        TEXT    NOT NULL,
                updated_at        TEXT    NOT NULL,
                UNIQUE(module, problem_type, wrong_pattern)
            );
            CREATE INDEX IF NOT EXISTS idx_learned_diag_lookup
                ON LEARNED_DIAGNOSIS(module, problem_type, wrong_pattern);
            CREATE INDEX IF NOT EXISTS idx_learned_diag_sync
                ON LEARNED_DIAGNOSIS(is_synced_to_hq);

            -- ===== 레벨테스트 채점 캐시 — 단어 (Step 4) =====
            -- 캐시 키: word_id + student_answer (정규화된 답안)
            -- is_correct: 1=정답, 0=오답 (둘 다 저장하여 GPT 호출 절감)
            -- usage_count: 사용 빈도 추적 (분석용)
            CREATE TABLE IF NOT EXISTS LEARNED_LEVELTEST_WORD_ANSWER (
                answer_id        INTEGER PRIMARY KEY AUTOINCREMENT,
                word_id          INTEGER NOT NULL,
                student_answer   TEXT    NOT NULL,
                is_correct       INTEGER NOT NULL,
                usage_count      INTEGER NOT NULL DEFAULT 1,
                created_at       TEXT    NOT NULL,
                last_used_at     TEXT    NOT NULL,
                UNIQUE(word_id, student_answer)
            );
            CREATE INDEX IF NOT EXISTS idx_learned_lt_word_lookup
                ON LEARNED_LEVELTEST_WORD_ANSWER(word_id, student_answer);

            -- ===== 레벨테스트 채점 캐시 — 문법 (Step 6) =====
            -- question_id: CONTENT_LEVELTEST_GRAMMAR 의 PK (구조 미확정, 중립명)
            CREATE TABLE IF NOT EXISTS LEARNED_LEVELTEST_GRAMMAR_ANSWER (
                answer_id        INTEGER PRIMARY KEY AUTOINCREMENT,
                question_id      INTEGER NOT NULL,
                student_answer   TEXT    NOT NULL,
                is_correct       INTEGER NOT NULL,
                usage_count      INTEGER NOT NULL DEFAULT 1,
                created_at       TEXT    NOT NULL,
                last_used_at     TEXT    NOT NULL,
                UNIQUE(question_id, student_answer)
            );
            CREATE INDEX IF NOT EXISTS idx_learned_lt_grammar_lookup
                ON LEARNED_LEVELTEST_GRAMMAR_ANSWER(question_id, student_answer);

            -- ===== 레벨테스트 채점 캐시 — 독해 (Step 6) =====
            -- question_id: CONTENT_LEVELTEST_READING 의 PK (구조 미확정, 중립명)
            CREATE TABLE IF NOT EXISTS LEARNED_LEVELTEST_READING_ANSWER (
                answer_id        INTEGER PRIMARY KEY AUTOINCREMENT,
                question_id      INTEGER NOT NULL,
                student_answer   TEXT    NOT NULL,
                is_correct       INTEGER NOT NULL,
                usage_count      INTEGER NOT NULL DEFAULT 1,
                created_at       TEXT    NOT NULL,
                last_used_at     TEXT    NOT NULL,
                UNIQUE(question_id, student_answer)
            );
            CREATE INDEX IF NOT EXISTS idx_learned_lt_reading_lookup
                ON LEARNED_LEVELTEST_READING_ANSWER(question_id, student_answer);
        """;

        // The whole multi-statement script runs through this single call.
        await cmd.ExecuteNonQueryAsync();
    }

    // ===================================================
    // D-2 레벨테스트 GPT 채점 캐시 — 단어
    // ===================================================

    /// <summary>레벨테스트 단어 답안 캐시에서 채점 결과 조회. 캐시 미스 시 null.</summary>
    public async Task<bool?> GetLevelTestWordAnswerAsync(int wordId, string normalizedAnswer)
    {
        // A null or empty answer counts as a miss without touching the database, matching the
        // upsert, which never stores one.
        if (string.IsNullOrEmpty(normalizedAnswer)) return null;

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        // 캐시 히트 시 usage_count + last_used_at 갱신 (같은 트랜잭션 내)
        await using var tx = await conn.BeginTransactionAsync();
        // The read and the counter update share one transaction, so a hit is counted in the same
        // unit of work that returned its verdict; any failure rolls it back and the exception is
        // rethrown.
        try
        {
            // Reading into int? makes a missing row come back as null instead of 0, which keeps a
            // miss distinct from a stored wrong answer (is_correct = 0).
            var hit = await conn.QueryFirstOrDefaultAsync<int?>(@"
                SELECT is_correct
                FROM LEARNED_LEVELTEST_WORD_ANSWER
                WHERE word_id = @wordId AND student_answer = @studentAnswer
                LIMIT 1;
            ", new { wordId, studentAnswer = normalizedAnswer }, transaction: tx);

            if (!hit.HasValue)
            {
                // A miss still commits the transaction, which holds only the read, before
                // returning null.
                await tx.CommitAsync();
                return null;
            }

            // Counters change only on a hit. The timestamp is local time in the round-trip "o"
            // format, which includes the UTC offset.
            await conn.ExecuteAsync(@"
                UPDATE LEARNED_LEVELTEST_WORD_ANSWER
                SET usage_count = usage_count + 1,
                    last_used_at = @nowIso
                WHERE word_id = @wordId AND student_answer = @studentAnswer;
            ", new
            {
                wordId,
                studentAnswer = normalizedAnswer,
                nowIso = DateTime.Now.ToString("o")
            }, transaction: tx);

            await tx.CommitAsync();
            // Stored 1 gives true and stored 0 gives false; any other stored integer would also
            // give false.
            return hit.Value == 1;
        }
        catch
        {
            await tx.RollbackAsync();
            // A bare throw rethrows the original exception with its stack trace after the
            // rollback.
            throw;
        }
    }

    /// <summary>GPT 채점 결과를 캐시에 저장. 같은 키가 있으면 usage_count 증가 + last_used_at 갱신.</summary>
    public async Task UpsertLevelTestWordAnswerAsync(int wordId, string normalizedAnswer, bool isCorrect)
    {
        // Null or empty answers are silently skipped, so no row is ever keyed by an empty answer.
        if (string.IsNullOrEmpty(normalizedAnswer)) return;

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        // Example: the first call for word 12 with answer "apple" inserts usage_count 1 and sets
        // created_at and last_used_at to now. A second call with the same pair takes the conflict
        // branch, raising usage_count to 2 and moving last_used_at. is_correct and created_at keep
        // their first values even if the new isCorrect differs.
        await conn.ExecuteAsync(@"
            INSERT INTO LEARNED_LEVELTEST_WORD_ANSWER
                (word_id, student_answer, is_correct, usage_count, created_at, last_used_at)
            VALUES
                (@wordId, @studentAnswer, @isCorrect, 1, @nowIso, @nowIso)
            ON CONFLICT(word_id, student_answer) DO UPDATE SET
                usage_count = usage_count + 1,
                last_used_at = excluded.last_used_at;
        ", new
        {
            wordId,
            studentAnswer = normalizedAnswer,
            isCorrect = isCorrect ? 1 : 0,
            nowIso = DateTime.Now.ToString("o")
        });
    }

    // ===================================================
    // D-2 레벨테스트 GPT 채점 캐시 — 문법 (Step 6)
    // ===================================================

    /// <summary>레벨테스트 문법 답안 캐시에서 채점 결과 조회. 캐시 미스 시 null.</summary>
    public async Task<bool?> GetLevelTestGrammarAnswerAsync(int grammarId, string normalizedAnswer)
    {
        // Same contract as the word lookup: null on an empty answer or a miss; otherwise the
        // verdict, with its counters bumped.
        if (string.IsNullOrEmpty(normalizedAnswer)) return null;

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // grammarId is matched against the question_id column; the table has the same layout
            // as the word cache.
            var hit = await conn.QueryFirstOrDefaultAsync<int?>(@"
                SELECT is_correct
                FROM LEARNED_LEVELTEST_GRAMMAR_ANSWER
                WHERE question_id = @grammarId AND student_answer = @studentAnswer
                LIMIT 1;
            ", new { grammarId, studentAnswer = normalizedAnswer }, transaction: tx);

            if (!hit.HasValue)
            {
                // As with words, a miss commits the read-only transaction and returns null.
                await tx.CommitAsync();
                return null;
            }

            // Usage is recorded only for an existing row, inside the same transaction as the read.
            await conn.ExecuteAsync(@"
                UPDATE LEARNED_LEVELTEST_GRAMMAR_ANSWER
                SET usage_count = usage_count + 1,
                    last_used_at = @nowIso
                WHERE question_id = @grammarId AND student_answer = @studentAnswer;
            ", new
            {
                grammarId,
                studentAnswer = normalizedAnswer,
                nowIso = DateTime.Now.ToString("o")
            }, transaction: tx);

            await tx.CommitAsync();
            return hit.Value == 1;
        }
        catch
        {
            // Rollback then rethrow, so a failed update leaves usage_count and last_used_at
            // unchanged.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>문법 답안 채점 결과 캐시 저장 (UPSERT)</summary>
    public async Task UpsertLevelTestGrammarAnswerAsync(int grammarId, string normalizedAnswer, bool isCorrect)
    {
        // Empty answers are not stored, so they are never returned as hits.
        if (string.IsNullOrEmpty(normalizedAnswer)) return;

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        // Conflicts on (question_id, student_answer) only raise usage_count and move last_used_at;
        // the first stored is_correct stays in place.
        await conn.ExecuteAsync(@"
            INSERT INTO LEARNED_LEVELTEST_GRAMMAR_ANSWER
                (question_id, student_answer, is_correct, usage_count, created_at, last_used_at)
            VALUES
                (@grammarId, @studentAnswer, @isCorrect, 1, @nowIso, @nowIso)
            ON CONFLICT(question_id, student_answer) DO UPDATE SET
                usage_count = usage_count + 1,
                last_used_at = excluded.last_used_at;
        ", new
        {
            grammarId,
            studentAnswer = normalizedAnswer,
            isCorrect = isCorrect ? 1 : 0,
            nowIso = DateTime.Now.ToString("o")
        });
    }

    // ===================================================
    // D-2 레벨테스트 GPT 채점 캐시 — 독해 (Step 6)
    // ===================================================

    /// <summary>레벨테스트 독해 답안 캐시에서 채점 결과 조회. 캐시 미스 시 null.</summary>
    public async Task<bool?> GetLevelTestReadingAnswerAsync(int readingId, string normalizedAnswer)
    {
        // Same contract as the word and grammar lookups, against the reading table.
        if (string.IsNullOrEmpty(normalizedAnswer)) return null;

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // readingId is matched against the question_id column of the reading table.
            var hit = await conn.QueryFirstOrDefaultAsync<int?>(@"
                SELECT is_correct
                FROM LEARNED_LEVELTEST_READING_ANSWER
                WHERE question_id = @readingId AND student_answer = @studentAnswer
                LIMIT 1;
            ", new { readingId, studentAnswer = normalizedAnswer }, transaction: tx);

            if (!hit.HasValue)
            {
                // A miss commits and returns null, leaving the table untouched.
                await tx.CommitAsync();
                return null;
            }

            // The hit is counted within the same transaction as the read that found it.
            await conn.ExecuteAsync(@"
                UPDATE LEARNED_LEVELTEST_READING_ANSWER
                SET usage_count = usage_count + 1,
                    last_used_at = @nowIso
                WHERE question_id = @readingId AND student_answer = @studentAnswer;
            ", new
            {
                readingId,
                studentAnswer = normalizedAnswer,
                nowIso = DateTime.Now.ToString("o")
            }, transaction: tx);

            await tx.CommitAsync();
            // Converts the stored integer back to the caller's boolean: 1 means correct.
            return hit.Value == 1;
        }
        catch
        {
            // Any error in the read or the update rolls both back before the exception propagates.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>독해 답안 채점 결과 캐시 저장 (UPSERT)</summary>
    public async Task UpsertLevelTestReadingAnswerAsync(int readingId, string normalizedAnswer, bool isCorrect)
    {
        // Skipping null or empty answers keeps this table consistent with the lookup's early null.
        if (string.IsNullOrEmpty(normalizedAnswer)) return;

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        // Same upsert as for words and grammar: insert with usage_count 1, or on a duplicate key
        // bump the count and timestamp while keeping the original verdict.
        await conn.ExecuteAsync(@"
            INSERT INTO LEARNED_LEVELTEST_READING_ANSWER
                (question_id, student_answer, is_correct, usage_count, created_at, last_used_at)
            VALUES
                (@readingId, @studentAnswer, @isCorrect, 1, @nowIso, @nowIso)
            ON CONFLICT(question_id, student_answer) DO UPDATE SET
                usage_count = usage_count + 1,
                last_used_at = excluded.last_used_at;
        ", new
        {
            readingId,
            studentAnswer = normalizedAnswer,
            isCorrect = isCorrect ? 1 : 0,
            nowIso = DateTime.Now.ToString("o")
        });
    }
}
