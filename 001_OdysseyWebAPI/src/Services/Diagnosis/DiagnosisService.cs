/*
 * Produces a diagnosis and prescription for a student's wrong answers and queues it for a teacher
 * to review. It first looks for a stored diagnosis in the learned database, matched exactly on
 * module, problem type and wrong pattern. If none is found, it builds a student context, asks the
 * OpenAI-backed service, and stores the reply for reuse. Either way it writes a pending row to the
 * data database. The two read methods list that row until AcknowledgeAsync stamps it. Each helper
 * opens and disposes its own SQLite connection per call.
 */
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using Odyssey.WebAPI.Models.Diagnosis;
using Odyssey.WebAPI.Services.Database;
using Odyssey.WebAPI.Services.External;

namespace Odyssey.WebAPI.Services.Diagnosis;

public class DiagnosisService : IDiagnosisService
{
    /// <summary>
    /// Holds student info and the pending-diagnosis queue.
    /// </summary>
    private readonly MiniServerDataDb _dataDb;
    /// <summary>
    /// Holds reusable diagnoses keyed by module, problem type and wrong pattern, with a hit count
    /// per row.
    /// </summary>
    private readonly MiniServerLearnedDb _learnedDb;
    private readonly OpenAiService _openAi;
    private readonly ILogger<DiagnosisService> _logger;

    public DiagnosisService(
        MiniServerDataDb dataDb,
        MiniServerLearnedDb learnedDb,
        OpenAiService openAi,
        ILogger<DiagnosisService> logger)
    {
        _dataDb = dataDb;
        _learnedDb = learnedDb;
        _openAi = openAi;
        _logger = logger;
    }

    public async Task TriggerDiagnosisAsync(
        long resultId,
        string module,
        int studentId,
        int score,
        string problemType,
        string wrongPattern,
        List<WrongItemDto> wrongItems)
    {
        // Every failure, including database errors, is logged by the catch below and never
        // rethrown, so callers cannot tell success from failure.
        try
        {
            // A null list becomes empty, so the GPT call gets a list and the stored wrong_items
            // JSON becomes "[]" rather than "null".
            wrongItems ??= new List<WrongItemDto>();
            // One timestamp is shared by the learned-table write and the pending row's created_at.
            // This format sorts as text in time order, so ORDER BY created_at DESC lists the
            // newest rows first.
            var nowIso = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // (1) LEARNED_DIAGNOSIS 캐시 조회
            var cached = await LookupLearnedAsync(module, problemType, wrongPattern);

            string diagnosisText;
            string prescriptionText;
            long? diagnosisId;
            string source;

            if (cached != null)
            {
                diagnosisText = cached.DiagnosisText;
                prescriptionText = cached.PrescriptionText;
                diagnosisId = cached.DiagnosisId;
                source = "CACHE";

                // A cache hit still counts as a use of the stored diagnosis.
                await IncrementHitCountAsync(cached.DiagnosisId, nowIso);

                _logger.LogInformation(
                    "[Diagnosis] CACHE HIT diagnosisId={Id} module={Module} type={Type}",
                    cached.DiagnosisId, module, problemType);
            }
            else
            {
                // (2) 학생 컨텍스트 + GPT 호출
                var ctx = await BuildStudentContextAsync(studentId);
                var gpt = await _openAi.GetDiagnosisAsync(module, problemType, wrongPattern, wrongItems, ctx);

                if (!gpt.Success)
                {
                    _logger.LogWarning(
                        "[Diagnosis] GPT FAIL resultId={ResultId} module={Module} error={Error}",
                        resultId, module, gpt.Error);
                    // Returning here stores nothing in either database, so a failed GPT call
                    // leaves no pending row for the teacher.
                    return;
                }

                diagnosisText = gpt.DiagnosisText;
                prescriptionText = gpt.PrescriptionText;
                source = "GPT";

                // If another call stored the same key after the lookup above, the upsert only
                // bumps that row's hit_count and returns its id. The pending row written below
                // still carries this call's GPT texts.
                var newId = await InsertLearnedAsync(
                    module, problemType, wrongPattern, diagnosisText, prescriptionText, nowIso);
                diagnosisId = newId;
            }

            // (3) DATA_DIAGNOSIS_PENDING 적재 (교사 확인 대기)
            var wrongItemsJson = JsonSerializer.Serialize(wrongItems);
            // The pending row records whether the texts came from the cache or from GPT, plus the
            // learned-table id, for the teacher's review.
            await InsertPendingAsync(
                studentId, module, resultId, diagnosisId,
                diagnosisText, prescriptionText, wrongItemsJson,
                score, source, nowIso);

            _logger.LogInformation(
                "[Diagnosis] PENDING inserted studentId={StudentId} module={Module} score={Score} source={Source}",
                studentId, module, score, source);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[Diagnosis] TriggerDiagnosisAsync 실패 resultId={ResultId} module={Module} studentId={StudentId}",
                resultId, module, studentId);
        }
    }

    /// <summary>
    /// Lists unacknowledged diagnoses for one academy, newest first, by joining each pending row to
    /// its student. Because this is an inner join, a pending row whose student is missing from
    /// DATA_STUDENT_INFO is not returned.
    /// </summary>
    public async Task<List<PendingDiagnosisDto>> GetPendingAsync(string academyCode)
    {
        await using var conn = new SqliteConnection(_dataDb.ConnectionString);
        var rows = await conn.QueryAsync<PendingDiagnosisDto>(@"
            SELECT
                p.pending_id        AS PendingId,
                p.student_id        AS StudentId,
                s.name              AS StudentName,
                p.module            AS Module,
                p.result_id         AS ResultId,
                p.diagnosis_id      AS DiagnosisId,
                p.diagnosis_text    AS DiagnosisText,
                p.prescription_text AS PrescriptionText,
                p.wrong_items       AS WrongItems,
                p.score             AS Score,
                p.source            AS Source,
                p.created_at        AS CreatedAt,
                p.acknowledged_at   AS AcknowledgedAt,
                p.acknowledged_by   AS AcknowledgedBy
            FROM DATA_DIAGNOSIS_PENDING p
            JOIN DATA_STUDENT_INFO s ON s.student_id = p.student_id
            WHERE s.academy_code = @academyCode
              AND p.acknowledged_at IS NULL
            ORDER BY p.created_at DESC;",
            new { academyCode });

        return rows.ToList();
    }

    /// <summary>
    /// Same columns, order and inner join as GetPendingAsync, but filtered by student instead of
    /// academy.
    /// </summary>
    public async Task<List<PendingDiagnosisDto>> GetPendingByStudentAsync(int studentId)
    {
        await using var conn = new SqliteConnection(_dataDb.ConnectionString);
        var rows = await conn.QueryAsync<PendingDiagnosisDto>(@"
            SELECT
                p.pending_id        AS PendingId,
                p.student_id        AS StudentId,
                s.name              AS StudentName,
                p.module            AS Module,
                p.result_id         AS ResultId,
                p.diagnosis_id      AS DiagnosisId,
                p.diagnosis_text    AS DiagnosisText,
                p.prescription_text AS PrescriptionText,
                p.wrong_items       AS WrongItems,
                p.score             AS Score,
                p.source            AS Source,
                p.created_at        AS CreatedAt,
                p.acknowledged_at   AS AcknowledgedAt,
                p.acknowledged_by   AS AcknowledgedBy
            FROM DATA_DIAGNOSIS_PENDING p
            JOIN DATA_STUDENT_INFO s ON s.student_id = p.student_id
            WHERE p.student_id = @studentId
              AND p.acknowledged_at IS NULL
            ORDER BY p.created_at DESC;",
            new { studentId });

        return rows.ToList();
    }

    /// <summary>
    /// Marks one pending row as reviewed by a teacher, which drops it from both pending queries.
    /// </summary>
    public async Task<bool> AcknowledgeAsync(long pendingId, int teacherId)
    {
        var nowIso = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        await using var conn = new SqliteConnection(_dataDb.ConnectionString);
        // The IS NULL guard makes a second acknowledgement a no-op, so the first teacher and time
        // are kept.
        var affected = await conn.ExecuteAsync(@"
            UPDATE DATA_DIAGNOSIS_PENDING
            SET acknowledged_at = @nowIso,
                acknowledged_by = @teacherId
            WHERE pending_id = @pendingId
              AND acknowledged_at IS NULL;",
            new { nowIso, teacherId, pendingId });

        // False when pendingId does not exist or was already acknowledged.
        return affected > 0;
    }

    // ===== 내부 SQLite 헬퍼 =====

    private async Task<LearnedDiagnosisHit?> LookupLearnedAsync(
        string module, string problemType, string wrongPattern)
    {
        await using var conn = new SqliteConnection(_learnedDb.ConnectionString);
        // Returns null when no row matches, which sends the caller to GPT. LIMIT 1 keeps
        // QuerySingleOrDefault from throwing if several rows match.
        return await conn.QuerySingleOrDefaultAsync<LearnedDiagnosisHit>(@"
            SELECT diagnosis_id      AS DiagnosisId,
                   diagnosis_text    AS DiagnosisText,
                   prescription_text AS PrescriptionText
            FROM LEARNED_DIAGNOSIS
            WHERE module        = @module
              AND problem_type  = @problemType
              AND wrong_pattern = @wrongPattern
            LIMIT 1;",
            new { module, problemType, wrongPattern });
    }

    /// <summary>
    /// For a new key, the insert stores the texts with source 'GPT', hit_count 1 and
    /// is_synced_to_hq 0. For an existing key, only hit_count and updated_at change and the stored
    /// texts stay. In both cases, the trailing SELECT supplies the scalar, so the row's id is
    /// returned.
    /// </summary>
    private async Task<long> InsertLearnedAsync(
        string module, string problemType, string wrongPattern,
        string diagnosisText, string prescriptionText, string nowIso)
    {
        await using var conn = new SqliteConnection(_learnedDb.ConnectionString);

        // UPSERT 후 재조회 (ON CONFLICT 케이스에서도 id 반환을 위해)
        var id = await conn.ExecuteScalarAsync<long>(@"
            INSERT INTO LEARNED_DIAGNOSIS
                (module, problem_type, wrong_pattern,
                 diagnosis_text, prescription_text, source,
                 hit_count, is_synced_to_hq, created_at, updated_at)
            VALUES
                (@module, @problemType, @wrongPattern,
                 @diagnosisText, @prescriptionText, 'GPT',
                 1, 0, @nowIso, @nowIso)
            ON CONFLICT(module, problem_type, wrong_pattern) DO UPDATE SET
                hit_count  = hit_count + 1,
                updated_at = excluded.updated_at;

            SELECT diagnosis_id FROM LEARNED_DIAGNOSIS
            WHERE module        = @module
              AND problem_type  = @problemType
              AND wrong_pattern = @wrongPattern;",
            new { module, problemType, wrongPattern,
                  diagnosisText, prescriptionText, nowIso });

        return id;
    }

    /// <summary>
    /// An unknown diagnosisId updates no rows and raises no error.
    /// </summary>
    private async Task IncrementHitCountAsync(long diagnosisId, string nowIso)
    {
        await using var conn = new SqliteConnection(_learnedDb.ConnectionString);
        await conn.ExecuteAsync(@"
            UPDATE LEARNED_DIAGNOSIS
            SET hit_count  = hit_count + 1,
                updated_at = @nowIso
            WHERE diagnosis_id = @diagnosisId;",
            new { diagnosisId, nowIso });
    }

    /// <summary>
    /// acknowledged_at and acknowledged_by start as NULL, which is what the pending queries and
    /// AcknowledgeAsync filter on.
    /// </summary>
    private async Task InsertPendingAsync(
        int studentId, string module, long resultId,
        long? diagnosisId,
        string diagnosisText, string prescriptionText,
        string wrongItemsJson, int score, string source, string createdAt)
    {
        await using var conn = new SqliteConnection(_dataDb.ConnectionString);
        await conn.ExecuteAsync(@"
            INSERT INTO DATA_DIAGNOSIS_PENDING
                (student_id, module, result_id,
                 diagnosis_id, diagnosis_text, prescription_text,
                 wrong_items, score, source, created_at,
                 acknowledged_at, acknowledged_by)
            VALUES
                (@studentId, @module, @resultId,
                 @diagnosisId, @diagnosisText, @prescriptionText,
                 @wrongItemsJson, @score, @source, @createdAt,
                 NULL, NULL);",
            new
            {
                studentId,
                module,
                resultId,
                diagnosisId,
                diagnosisText,
                prescriptionText,
                wrongItemsJson,
                score,
                source,
                createdAt
            });
    }

    private async Task<StudentContextDto> BuildStudentContextAsync(int studentId)
    {
        await using var conn = new SqliteConnection(_dataDb.ConnectionString);
        var ctx = await conn.QuerySingleOrDefaultAsync<StudentContextDto>(@"
            SELECT student_id AS StudentId,
                   name       AS Name,
                   level      AS Level
            FROM DATA_STUDENT_INFO
            WHERE student_id = @studentId
            LIMIT 1;",
            new { studentId });

        // An unknown student still gets a context, with an empty name and level 0, so the GPT call
        // is not skipped.
        return ctx ?? new StudentContextDto
        {
            StudentId = studentId,
            Name = string.Empty,
            Level = 0
        };
    }

    /// <summary>
    /// Receives the three aliased columns from LookupLearnedAsync.
    /// </summary>
    private record LearnedDiagnosisHit(
        long DiagnosisId,
        string DiagnosisText,
        string PrescriptionText);
}
