using Dapper;
using Microsoft.Data.Sqlite;
using Odyssey.WPF.Common.Models.Domain;

namespace Odyssey.WPF.Common.Services.Database;

/// <summary>
/// 앱별 로컬 Data DB (%APPDATA%\Odyssey\{appType}\odyssey_data.db): 로그인한 선생님 행과
/// 학생 사진 파일 이름. 학습 결과는 복제하지 않는다 (미니서버에서 읽는다).
/// </summary>
public class DataDatabaseService
{
    private readonly string _connectionString;

    public DataDatabaseService(string appType)
    {
        var path = Path.Combine(Services.System.AppFolders.ForApp(appType), "odyssey_data.db");
        // Without a Mode, opening creates the database file if it is missing, but it does not
        // create the folder.
        _connectionString = $"Data Source={path}";
    }

    /// <summary>
    /// This must run before the other calls. CREATE TABLE IF NOT EXISTS makes repeat calls
    /// harmless, but it never changes a table that already exists.
    /// </summary>
    public async Task InitializeAsync()
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS TEACHER_INFO (
                teacher_id            INTEGER PRIMARY KEY,
                academy_code          TEXT    NOT NULL,
                teacher_code          TEXT    NOT NULL UNIQUE,
                name                  TEXT    NOT NULL,
                role                  TEXT    NOT NULL DEFAULT 'teacher',
                auth_token            TEXT,
                token_expires_at      TEXT,
                orientation_completed INTEGER NOT NULL DEFAULT 0,
                is_active             INTEGER NOT NULL DEFAULT 1
            );
            CREATE TABLE IF NOT EXISTS STUDENT_PHOTO (
                student_id INTEGER PRIMARY KEY,
                file_name  TEXT    NOT NULL,
                updated_at TEXT    NOT NULL
            );");
    }

    /// <summary>
    /// teacher_id is the key the server sends, and teacher_code follows it. For example, a local
    /// row (7, "T01") and a server row (12, "T01") leave only row 12.
    /// </summary>
    public async Task UpsertTeacherFromServerAsync(
        int teacherId, string academyCode, string teacherCode, string name, string role,
        bool orientationCompleted, bool isActive, string authToken, string tokenExpiresAt)
    {
        await using var conn = new SqliteConnection(_connectionString);
        // A code that moved to another id (server DB rebuilt) must not block the new row.
        await conn.ExecuteAsync(@"
            DELETE FROM TEACHER_INFO WHERE teacher_code = @teacherCode AND teacher_id <> @teacherId;
            INSERT INTO TEACHER_INFO
                (teacher_id, academy_code, teacher_code, name, role, auth_token, token_expires_at,
                 orientation_completed, is_active)
            VALUES
                (@teacherId, @academyCode, @teacherCode, @name, @role, @authToken, @tokenExpiresAt,
                 @orientationCompleted, @isActive)
            ON CONFLICT(teacher_id) DO UPDATE SET
                academy_code = excluded.academy_code, teacher_code = excluded.teacher_code,
                name = excluded.name, role = excluded.role, auth_token = excluded.auth_token,
                token_expires_at = excluded.token_expires_at,
                orientation_completed = excluded.orientation_completed, is_active = excluded.is_active;",
            new { teacherId, academyCode, teacherCode, name, role, authToken, tokenExpiresAt, orientationCompleted, isActive });
    }

    public async Task<TeacherInfo?> GetTeacherByCodeAsync(string teacherCode)
    {
        await using var conn = new SqliteConnection(_connectionString);
        // Columns are aliased explicitly. Because teacher_code is UNIQUE, at most one row matches,
        // and no match gives null.
        return await conn.QuerySingleOrDefaultAsync<TeacherInfo>(@"
            SELECT teacher_id AS TeacherId, academy_code AS AcademyCode, teacher_code AS TeacherCode,
                   name AS Name, role AS Role, auth_token AS AuthToken, token_expires_at AS TokenExpiresAt,
                   orientation_completed AS OrientationCompleted, is_active AS IsActive
            FROM TEACHER_INFO WHERE teacher_code = @teacherCode;", new { teacherCode });
    }

    /// <param name="fileName">사진 폴더 안의 파일 이름, 예: "42.jpg"</param>
    public async Task UpdatePhotoPathAsync(int studentId, string fileName, string updatedAt)
    {
        await using var conn = new SqliteConnection(_connectionString);
        // One row per student: a new file name replaces the old one. updated_at is stored exactly
        // as the caller passes it.
        await conn.ExecuteAsync(@"
            INSERT INTO STUDENT_PHOTO (student_id, file_name, updated_at)
            VALUES (@studentId, @fileName, @updatedAt)
            ON CONFLICT(student_id) DO UPDATE SET
                file_name = excluded.file_name, updated_at = excluded.updated_at;",
            new { studentId, fileName, updatedAt });
    }
}
