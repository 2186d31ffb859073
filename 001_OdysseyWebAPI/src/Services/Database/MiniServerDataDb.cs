/*
 * Creates and migrates a SQLite database file for the mini server, and stores writing and
 * listening results inside transactions that callers own. The constructor fixes the file location,
 * and InitializeAsync must run before anything else uses the file: it creates every table and
 * index that is missing, adds columns that older tables lack, and seeds one academy, one admin
 * teacher and one system class. The remaining public methods take an already open connection and
 * transaction from the caller and never open their own. For each module, the caller upserts the
 * unit's result row to get its result_id, deletes the log rows under that id, and then inserts the
 * new logs, so a resent unit replaces its earlier data within one transaction. The path and the
 * connection string are the only state the instance keeps.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Odyssey.WebAPI.Models.Log;
using Odyssey.WebAPI.Models.Result;

namespace Odyssey.WebAPI.Services.Database;

/// <summary>
/// Holds no open connection. Each instance only computes where the database file lives, so it can
/// be created freely, and every method that touches data either opens its own short-lived
/// connection or uses the one the caller passes in.
/// </summary>
public class MiniServerDataDb
{
    /// <summary>
    /// Full path of the database file. It is fixed in the constructor and exposed through DbPath so
    /// other code can find the same file.
    /// </summary>
    private readonly string _dbPath;
    /// <summary>
    /// Built once from _dbPath with no other keywords, so connections use Microsoft.Data.Sqlite
    /// defaults, including creating the file on first open if it does not exist.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// Does only file-system work and never touches the database itself. This means constructing
    /// the class has no SQL side effects, and InitializeAsync is still required before the tables
    /// can be used.
    /// </summary>
    public MiniServerDataDb()
    {
        // Resolves the per-user roaming application-data folder, so the database location depends
        // on which account runs the process, and two accounts on the same machine get separate
        // files.
        var appData = Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData);
        // Nests the database two folders deep under application data. Every instance computes the
        // same folder, so all of them share one file.
        var folder = Path.Combine(appData, "SollaVex", "MiniServer");

        // Creates the folder and any missing parents, and does nothing if it already exists.
        // SQLite can create a missing file but not a missing directory, so the first open would
        // fail without this step.
        Directory.CreateDirectory(folder);

        // The file name is fixed, so this folder can hold only one database.
        _dbPath = Path.Combine(folder, "odyssey_data.db");
        // Because the path is interpolated as is, a folder path that contains a semicolon would
        // split the connection string.
        _connectionString = $"Data Source={_dbPath}";
    }

    /// <summary>
    /// Exposed so callers can open their own SqliteConnection and transaction, which the upsert,
    /// delete and insert methods below all require.
    /// </summary>
    public string ConnectionString => _connectionString;
    /// <summary>
    /// Read-only view of the same file path the connection string points to.
    /// </summary>
    public string DbPath => _dbPath;

    /// <summary>
    /// Intended to run at startup, before other database use. Every statement is idempotent (CREATE
    /// IF NOT EXISTS, a column check before ALTER, a count check before each seed INSERT), so
    /// running it again on an existing file leaves existing data untouched. The order is schema,
    /// then column patches, then seed data.
    /// </summary>
    public async Task InitializeAsync()
    {
        // This connection belongs to this method alone and is disposed when the method returns,
        // whether it succeeds or throws.
        await using var conn = new SqliteConnection(_connectionString);
        // Opening creates the file if it is missing, so a brand-new installation gets an empty
        // database here, and the script below fills it.
        await conn.OpenAsync();

        // A single command carries the whole schema script. It runs without a transaction, so each
        // statement takes effect on its own.
        await using var cmd = conn.CreateCommand();
        // CREATE TABLE IF NOT EXISTS does not change a table that already exists. Columns added to
        // a definition here reach only new databases, and existing files get them through the
        // EnsureColumnAsync calls that follow. The CHECK and UNIQUE clauses are the only
        // constraints SQLite enforces here; there are no FOREIGN KEY clauses, so result_id and
        // student_id links between tables are not checked by the database.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS DATA_STUDENT_INFO (
                student_id            INTEGER PRIMARY KEY AUTOINCREMENT,
                academy_code          TEXT    NOT NULL,
                student_code          TEXT    NOT NULL UNIQUE,
                name                  TEXT    NOT NULL,
                level                 INTEGER NOT NULL DEFAULT 0,
                auth_token            TEXT,
                token_expires_at      TEXT,
                orientation_completed INTEGER NOT NULL DEFAULT 0,
                class_id              INTEGER
            );

            CREATE TABLE IF NOT EXISTS DATA_TEACHER_INFO (
                teacher_id            INTEGER PRIMARY KEY AUTOINCREMENT,
                academy_code          TEXT    NOT NULL,
                teacher_code          TEXT    NOT NULL UNIQUE,
                name                  TEXT    NOT NULL,
                role                  TEXT    NOT NULL DEFAULT 'teacher',
                auth_token            TEXT,
                token_expires_at      TEXT,
                orientation_completed INTEGER NOT NULL DEFAULT 0,
                is_active             INTEGER NOT NULL DEFAULT 1
            );

            CREATE TABLE IF NOT EXISTS DATA_ACADEMY_INFO (
                academy_code              TEXT    PRIMARY KEY,
                academy_name              TEXT    NOT NULL,
                mini_server_ip            TEXT,
                mini_server_secret        TEXT,
                daily_word_count          INTEGER NOT NULL DEFAULT 0,
                backup_time               TEXT,
                attention_score_threshold INTEGER NOT NULL DEFAULT 60,
                weekly_class_count        INTEGER NOT NULL DEFAULT 0
            );

            CREATE TABLE IF NOT EXISTS DATA_CLASS_INFO (
                class_id       INTEGER PRIMARY KEY AUTOINCREMENT,
                academy_code   TEXT    NOT NULL,
                name           TEXT    NOT NULL,
                schedule_days  TEXT    NOT NULL DEFAULT '12345',
                is_system      INTEGER NOT NULL DEFAULT 0,
                created_at     TEXT    NOT NULL,
                sort_order     INTEGER NOT NULL DEFAULT 0
            );

            CREATE TABLE IF NOT EXISTS DATA_WORD_RESULT (
                result_id      INTEGER PRIMARY KEY AUTOINCREMENT,
                student_id     INTEGER NOT NULL,
                level          INTEGER NOT NULL,
                unit_no        INTEGER NOT NULL,
                total_count    INTEGER NOT NULL DEFAULT 0,
                correct_count  INTEGER NOT NULL DEFAULT 0,
                score_final    INTEGER NOT NULL DEFAULT 0,
                score_first    INTEGER NOT NULL DEFAULT 0,
                session_type   TEXT    NOT NULL DEFAULT 'daily',
                completed_at   TEXT,
                is_sent        INTEGER NOT NULL DEFAULT 0,
                sent_at        TEXT,
                inning         INTEGER NOT NULL DEFAULT 1,
                step1_1_passed INTEGER NOT NULL DEFAULT 0,
                step1_2_passed INTEGER NOT NULL DEFAULT 0,
                step1_3_passed INTEGER NOT NULL DEFAULT 0,
                is_completed   INTEGER NOT NULL DEFAULT 0
            );

            CREATE TABLE IF NOT EXISTS DATA_WORD_LOG (
                log_id         INTEGER PRIMARY KEY AUTOINCREMENT,
                result_id      INTEGER NOT NULL,
                student_id     INTEGER NOT NULL,
                word_id        INTEGER NOT NULL,
                question_type  TEXT    NOT NULL,
                correct_answer TEXT    NOT NULL,
                student_answer TEXT    NOT NULL,
                is_correct     INTEGER NOT NULL DEFAULT 0,
                score          INTEGER NOT NULL DEFAULT 0,
                is_new_word    INTEGER NOT NULL DEFAULT 0,
                exam_step      INTEGER NOT NULL DEFAULT 2,
                answered_at    TEXT    NOT NULL
            );

            CREATE TABLE IF NOT EXISTS DATA_GRAMMAR_RESULT (
                result_id     INTEGER PRIMARY KEY AUTOINCREMENT,
                student_id    INTEGER NOT NULL,
                unit_no       INTEGER NOT NULL,
                score_first   INTEGER NOT NULL DEFAULT 0,
                score_final   INTEGER NOT NULL DEFAULT 0,
                total_count   INTEGER NOT NULL DEFAULT 0,
                correct_count INTEGER NOT NULL DEFAULT 0,
                completed_at  TEXT    NOT NULL,
                is_sent       INTEGER NOT NULL DEFAULT 0,
                sent_at       TEXT
            );

            CREATE TABLE IF NOT EXISTS DATA_GRAMMAR_LOG (
                log_id         INTEGER PRIMARY KEY AUTOINCREMENT,
                result_id      INTEGER NOT NULL,
                student_id     INTEGER NOT NULL,
                grammar_id     INTEGER NOT NULL,
                exam_step      INTEGER NOT NULL DEFAULT 1,
                is_correct     INTEGER NOT NULL DEFAULT 0,
                student_answer TEXT,
                answered_at    TEXT    NOT NULL
            );

            CREATE TABLE IF NOT EXISTS DATA_SYNTAX_RESULT (
                result_id      INTEGER PRIMARY KEY AUTOINCREMENT,
                student_id     INTEGER NOT NULL,
                unit_no        INTEGER NOT NULL,
                score_first    INTEGER NOT NULL,
                score_review   INTEGER,
                score_final    INTEGER NOT NULL,
                total_count    INTEGER NOT NULL,
                correct_count  INTEGER NOT NULL,
                completed_at   TEXT    NOT NULL,
                is_sent        INTEGER NOT NULL DEFAULT 0,
                sent_at        TEXT
            );

            CREATE TABLE IF NOT EXISTS DATA_SYNTAX_LOG (
                log_id          INTEGER PRIMARY KEY AUTOINCREMENT,
                result_id       INTEGER NOT NULL,
                student_id      INTEGER NOT NULL,
                sentence_id     INTEGER NOT NULL,
                list_type       TEXT    NOT NULL CHECK(list_type IN ('-', 'REVIEW')),
                step_type       INTEGER NOT NULL CHECK(step_type IN (1, 2)),
                tag_code        TEXT    NOT NULL,
                is_correct      INTEGER NOT NULL,
                syntax_score    REAL    NOT NULL,
                kor_score       REAL    NOT NULL,
                sentence_score  REAL    NOT NULL,
                answered_at     TEXT    NOT NULL
            );

            CREATE TABLE IF NOT EXISTS DATA_SYNTAX_LOG_CHUNK (
                chunk_log_id         INTEGER PRIMARY KEY AUTOINCREMENT,
                log_id               INTEGER NOT NULL,
                chunk_idx            INTEGER NOT NULL,
                chunk_code           TEXT    NOT NULL,
                student_chunk_words  TEXT,
                syntax_correct       INTEGER NOT NULL,
                student_kor_input    TEXT,
                kor_correct          INTEGER NOT NULL,
                kor_score            REAL    NOT NULL,
                grade_step           TEXT    NOT NULL CHECK(grade_step IN ('CACHE', 'ADMIN', 'MORPH', 'GPT_1', 'GPT_2', 'WRONG')),
                answered_at          TEXT    NOT NULL
            );

            CREATE TABLE IF NOT EXISTS DATA_READING_RESULT (
                result_id      INTEGER PRIMARY KEY AUTOINCREMENT,
                student_id     INTEGER NOT NULL,
                academy_id     INTEGER NOT NULL,
                course_id      INTEGER NOT NULL,
                unit_no        INTEGER NOT NULL,
                step1_score    INTEGER,
                step2_passed   INTEGER,
                step3_score    INTEGER,
                step4_score    INTEGER,
                step5_score    INTEGER,
                step6_score    INTEGER,
                score_final    INTEGER,
                completed_at   TEXT    NOT NULL,
                is_sent        INTEGER NOT NULL DEFAULT 0,
                sent_at        TEXT
            );

            CREATE TABLE IF NOT EXISTS DATA_READING_LOG (
                log_id         INTEGER PRIMARY KEY AUTOINCREMENT,
                result_id      INTEGER NOT NULL,
                student_id     INTEGER NOT NULL,
                step_type      TEXT    NOT NULL CHECK(step_type IN ('WORD','READ','KOR_EXAM','READ_ALONG','GRAMMAR','SYNTAX')),
                item_id        INTEGER NOT NULL,
                student_input  TEXT,
                is_correct     INTEGER NOT NULL,
                score          REAL    NOT NULL,
                answered_at    TEXT    NOT NULL
            );

            CREATE TABLE IF NOT EXISTS DATA_READING_LOG_CHUNK (
                chunk_log_id         INTEGER PRIMARY KEY AUTOINCREMENT,
                log_id               INTEGER NOT NULL,
                chunk_idx            INTEGER NOT NULL,
                chunk_code           TEXT    CHECK(chunk_code IS NULL OR chunk_code IN ('S','V','O','SC','OC','M')),
                student_chunk_words  TEXT,
                syntax_correct       INTEGER,
                student_kor_input    TEXT,
                kor_correct          INTEGER NOT NULL,
                kor_score            REAL    NOT NULL,
                grade_step           TEXT    NOT NULL CHECK(grade_step IN ('CACHE','ADMIN','MORPH','GPT_1','GPT_2','WRONG')),
                answered_at          TEXT    NOT NULL
            );

            CREATE TABLE IF NOT EXISTS DATA_USER_LOC (
                loc_id            INTEGER PRIMARY KEY AUTOINCREMENT,
                student_id        INTEGER NOT NULL,
                module_name       TEXT    NOT NULL,
                current_level     INTEGER NOT NULL DEFAULT 1,
                current_word_no   INTEGER NOT NULL DEFAULT 0,
                daily_word_count  INTEGER NOT NULL DEFAULT 10,
                study_phase       TEXT    NOT NULL DEFAULT 'daily',
                prep_start_date   TEXT,
                updated_at        TEXT,
                current_unit_id   INTEGER NOT NULL DEFAULT 1,
                is_study          INTEGER NOT NULL DEFAULT 1,
                schedule_days     TEXT    NOT NULL DEFAULT '12345',
                is_homework       INTEGER NOT NULL DEFAULT 1,
                pace              INTEGER NOT NULL DEFAULT 1 CHECK (pace BETWEEN 1 AND 4),
                UNIQUE (student_id, module_name)
            );

            CREATE TABLE IF NOT EXISTS DATA_WORD_STATUS (
                status_id            INTEGER PRIMARY KEY AUTOINCREMENT,
                student_id           INTEGER NOT NULL,
                word_id              INTEGER NOT NULL,
                mastery_level        INTEGER NOT NULL DEFAULT 0,
                next_review_date     TEXT,
                wrong_count          INTEGER NOT NULL DEFAULT 0,
                correct_streak       INTEGER NOT NULL DEFAULT 0,
                first_seen_date      TEXT,
                last_seen_date       TEXT,
                total_exposed_count  INTEGER NOT NULL DEFAULT 0,
                in_error_pool        INTEGER NOT NULL DEFAULT 0,
                error_weight         INTEGER NOT NULL DEFAULT 0,
                test_mastery         INTEGER,
                final_exposed        INTEGER NOT NULL DEFAULT 0,
                UNIQUE (student_id, word_id)
            );

            CREATE TABLE IF NOT EXISTS DATA_GRAMMAR_MASTERY (
                mastery_id          INTEGER PRIMARY KEY AUTOINCREMENT,
                student_id          INTEGER NOT NULL,
                tag_code            TEXT    NOT NULL,
                mastery             INTEGER NOT NULL,
                next_review_unit    INTEGER NOT NULL,
                last_reviewed_unit  INTEGER,
                UNIQUE (student_id, tag_code)
            );

            CREATE TABLE IF NOT EXISTS DATA_SYNTAX_MASTERY (
                mastery_id          INTEGER PRIMARY KEY AUTOINCREMENT,
                student_id          INTEGER NOT NULL,
                tag_code            TEXT    NOT NULL,
                mastery             INTEGER NOT NULL,
                next_review_unit    INTEGER NOT NULL,
                last_reviewed_unit  INTEGER,
                UNIQUE (student_id, tag_code)
            );

            -- 선생님 ↔ 담당 학생 매핑 (권한 필터링용)
            -- 원장(admin) 은 이 테이블과 무관하게 전체 학생 조회 가능
            CREATE TABLE IF NOT EXISTS DATA_TEACHER_STUDENT_MAP (
                map_id      INTEGER PRIMARY KEY AUTOINCREMENT,
                teacher_id  INTEGER NOT NULL,
                student_id  INTEGER NOT NULL,
                assigned_at TEXT    NOT NULL,
                UNIQUE (teacher_id, student_id)
            );

            -- ===== Speaking 학습 결과 (5차 후속 — 옵션 A: STATUS 동기화 안 함) =====
            CREATE TABLE IF NOT EXISTS DATA_SPEAKING_RESULT (
                result_id         INTEGER PRIMARY KEY AUTOINCREMENT,
                student_id        INTEGER NOT NULL,
                unit_no           INTEGER NOT NULL,
                level             INTEGER NOT NULL,
                is_test_mode      INTEGER NOT NULL DEFAULT 0,
                step1_count       INTEGER NOT NULL DEFAULT 0,
                step2_count       INTEGER NOT NULL DEFAULT 0,
                step3_total       INTEGER NOT NULL DEFAULT 0,
                step3_correct     INTEGER NOT NULL DEFAULT 0,
                score_final       INTEGER NOT NULL DEFAULT 0,
                mastery_up_count  INTEGER NOT NULL DEFAULT 0,
                started_at        TEXT    NOT NULL,
                completed_at      TEXT    NOT NULL,
                is_sent           INTEGER NOT NULL DEFAULT 0,
                sent_at           TEXT
            );

            CREATE TABLE IF NOT EXISTS DATA_SPEAKING_LOG (
                log_id           INTEGER PRIMARY KEY AUTOINCREMENT,
                result_id        INTEGER NOT NULL,
                student_id       INTEGER NOT NULL,
                sentence_id      INTEGER NOT NULL,
                step             TEXT    NOT NULL CHECK(step IN ('step1', 'step2', 'step3')),
                recognized_text  TEXT,
                match_rate       INTEGER,
                is_correct       INTEGER,
                mastery_before   INTEGER,
                mastery_after    INTEGER,
                answered_at      TEXT    NOT NULL
            );

-- ===== 영작 (Writing) 모듈 — 영작_테이블_구조_V2.md §4 =====
            -- Unit 단위 통합 결과 (Step 1·2·3 pass + Step 4 영작 + Step 6 패턴 말하기 점수 1행).
            -- 학생 PC 와 동일 컬럼. is_sent/sent_at 은 본사 동기화용으로 미리 박아둠
            -- (다른 미니서버 RESULT 테이블 일관성).
            -- UNIQUE(student_id, unit_id) 로 같은 Unit 재송신 시 UPSERT 보장.
            CREATE TABLE IF NOT EXISTS DATA_WRITING_RESULT (
                result_id            INTEGER PRIMARY KEY AUTOINCREMENT,
                student_id           INTEGER NOT NULL,
                unit_no              INTEGER NOT NULL,
                step1_passed         INTEGER NOT NULL DEFAULT 0,
                step2_passed         INTEGER NOT NULL DEFAULT 0,
                step3_passed         INTEGER NOT NULL DEFAULT 0,
                write_score_first    INTEGER,
                write_score_final    INTEGER,
                write_total_count    INTEGER NOT NULL DEFAULT 0,
                write_correct_count  INTEGER NOT NULL DEFAULT 0,
                speak_score_first    INTEGER,
                speak_score_final    INTEGER,
                speak_total_count    INTEGER NOT NULL DEFAULT 0,
                speak_correct_count  INTEGER NOT NULL DEFAULT 0,
                started_at           TEXT    NOT NULL,
                completed_at         TEXT,
                is_sent              INTEGER NOT NULL DEFAULT 0,
                sent_at              TEXT,
                UNIQUE(student_id, unit_no)
            );

            -- Step 4 영작 시험 LOG (5문항). grading_source: 4단계 채점 출처.
            CREATE TABLE IF NOT EXISTS DATA_WRITING_LOG (
                log_id          INTEGER PRIMARY KEY AUTOINCREMENT,
                result_id       INTEGER NOT NULL,
                student_id      INTEGER NOT NULL,
                sentence_id     INTEGER NOT NULL,
                exam_step       INTEGER NOT NULL DEFAULT 1,
                is_correct      INTEGER NOT NULL DEFAULT 0,
                score           INTEGER NOT NULL,
                grading_source  TEXT    NOT NULL
                                CHECK(grading_source IN ('CACHE','ORIGIN','SYN','GPT')),
                student_answer  TEXT,
                answered_at     TEXT    NOT NULL
            );

            -- Step 6 패턴 말하기 LOG (10문항). sentence_id 는 pattern_id 를 가리킴 (V1 결정).
            CREATE TABLE IF NOT EXISTS DATA_WRITING_LOG_SPEAKING (
                log_id           INTEGER PRIMARY KEY AUTOINCREMENT,
                result_id        INTEGER NOT NULL,
                student_id       INTEGER NOT NULL,
                sentence_id      INTEGER NOT NULL,
                exam_step        INTEGER NOT NULL DEFAULT 1,
                is_correct       INTEGER NOT NULL DEFAULT 0,
                score            INTEGER NOT NULL,
                recognized_text  TEXT,
                match_rate       INTEGER,
                answered_at      TEXT    NOT NULL
            );

            -- ===== 듣기 (Listening) 모듈 =====
            -- 학생 PC 측 DataDatabaseService 의 DATA_LISTENING_* 와 정확히 동일 스키마.
            -- UNIQUE(student_id, unit_id) 로 같은 Unit 재송신 시 UPSERT 보장.
            CREATE TABLE IF NOT EXISTS DATA_LISTENING_RESULT (
                result_id     INTEGER PRIMARY KEY AUTOINCREMENT,
                student_id    INTEGER NOT NULL,
                unit_no       INTEGER NOT NULL,
                step1_passed  INTEGER NOT NULL DEFAULT 0,
                step2_passed  INTEGER NOT NULL DEFAULT 0,
                step3_passed  INTEGER NOT NULL DEFAULT 0,
                score_first   INTEGER,
                score_final   INTEGER,
                total_count   INTEGER NOT NULL DEFAULT 0,
                correct_count INTEGER NOT NULL DEFAULT 0,
                started_at    TEXT    NOT NULL,
                completed_at  TEXT,
                is_sent       INTEGER NOT NULL DEFAULT 0,
                sent_at       TEXT,
                UNIQUE(student_id, unit_no)
            );

            -- Step 1 듣기 시험 LOG (10문항).
            CREATE TABLE IF NOT EXISTS DATA_LISTENING_LOG (
                log_id          INTEGER PRIMARY KEY AUTOINCREMENT,
                result_id       INTEGER NOT NULL,
                student_id      INTEGER NOT NULL,
                list_id         INTEGER NOT NULL,
                que_no          INTEGER NOT NULL,
                exam_step       INTEGER NOT NULL DEFAULT 1,
                student_answer  TEXT,
                is_correct      INTEGER NOT NULL DEFAULT 0,
                answered_at     TEXT    NOT NULL
            );

            CREATE TABLE IF NOT EXISTS DATA_LISTENING_DICTATION_LOG (
                log_id          INTEGER PRIMARY KEY AUTOINCREMENT,
                result_id       INTEGER NOT NULL,
                student_id      INTEGER NOT NULL,
                sentence_id     INTEGER NOT NULL,
                attempt_count   INTEGER NOT NULL DEFAULT 0,
                is_correct      INTEGER NOT NULL DEFAULT 0,
                student_input   TEXT,
                answered_at     TEXT    NOT NULL
            );

            -- ===== D-3 진단/처방 — 미확인 진단 큐 (화면설계서 V3 §7-1) =====
            -- 학생별 미확인 진단 보관. 사진 빨강 판정의 source of truth.
            -- 빨강 판정 쿼리:
            --   SELECT COUNT(*) FROM DATA_DIAGNOSIS_PENDING
            --   WHERE student_id = ? AND acknowledged_at IS NULL;
            -- (1 이상이면 사진 빨강)
            -- diagnosis_id 는 LEARNED_DIAGNOSIS FK (있으면). 캐시 MISS → GPT 호출 후
            -- LEARNED 에 저장하면서 그 PK 를 여기 참조. ADMIN/HQ 출처 진단도 동일.
            CREATE TABLE IF NOT EXISTS DATA_DIAGNOSIS_PENDING (
                pending_id        INTEGER PRIMARY KEY AUTOINCREMENT,
                student_id        INTEGER NOT NULL,
                module            TEXT    NOT NULL,
                result_id         INTEGER NOT NULL,
                diagnosis_id      INTEGER,
                diagnosis_text    TEXT    NOT NULL,
                prescription_text TEXT,
                wrong_items       TEXT,
                score             INTEGER NOT NULL,
                source            TEXT    NOT NULL
                                  CHECK(source IN ('CACHE','GPT')),
                created_at        TEXT    NOT NULL,
                acknowledged_at   TEXT,
                acknowledged_by   INTEGER
            );

            CREATE INDEX IF NOT EXISTS idx_diag_pending_student
                ON DATA_DIAGNOSIS_PENDING(student_id, acknowledged_at);
            CREATE INDEX IF NOT EXISTS idx_diag_pending_result
                ON DATA_DIAGNOSIS_PENDING(result_id);

            -- ===== D-3 진단/처방 — GPT 호출 실패 재시도 큐 (화면설계서 V3 §7-1) =====
            -- 안정성 보강 목적. D-3-1 에서는 테이블만 만들어 두고 실제 재시도 워커는
            -- D-3-4 단계에서 구현 (스키마만 미리 박아 두면 그 시점에 INSERT 만 추가하면 됨).
            -- completed_at IS NULL = 미완료. next_retry_at 이후 워커가 픽업.
            CREATE TABLE IF NOT EXISTS DATA_DIAGNOSIS_QUEUE (
                queue_id          INTEGER PRIMARY KEY AUTOINCREMENT,
                result_id         INTEGER NOT NULL,
                module            TEXT    NOT NULL,
                retry_count       INTEGER NOT NULL DEFAULT 0,
                last_error        TEXT,
                next_retry_at     TEXT,
                created_at        TEXT    NOT NULL,
                completed_at      TEXT
            );

            CREATE INDEX IF NOT EXISTS idx_diag_queue_pending
                ON DATA_DIAGNOSIS_QUEUE(completed_at, next_retry_at);

            -- ===== D-3-2c 학습중 상태 추적 — 학습 세션 (학습중_설계_계획서 §2-1) =====
            -- 학생이 모듈 카드를 클릭한 순간부터 학습을 마치거나 빠져나오는 순간까지의 세션 기록.
            -- 모니터링 화면의 '학습중 / 재학습중' 표시의 source of truth.
            --
            -- 세션 상태 판정:
            --   진행중 (InProgress)  : started_at IS NOT NULL AND ended_at IS NULL
            --   완료   (Completed)   : ended_at IS NOT NULL AND end_reason = 'completed'
            --   중단   (Abandoned)   : ended_at IS NOT NULL AND end_reason = 'abandoned'
            --   대체   (Superseded)  : 같은 학생·모듈 새 세션 시작으로 자동 마감
            --   만료   (Stale)       : 자정 클리어 BackgroundService 가 일괄 마감
            --
            -- is_re_study:
            --   세션 시작 시점에 오늘 같은 모듈 RESULT 가 1건 이상이면 1, 아니면 0.
            --   모니터링 SQL 에서 RESULT 를 다시 조회하지 않고 '재학습중' 판정 가능 → SQL 단순화.
            --
            -- 시간 컬럼 (started_at / ended_at / created_at):
            --   전부 LearningSessionController 가 DateTime.Now 로 결정해 명시 INSERT.
            --   SQLite DEFAULT (datetime('now','localtime')) 미사용 — 시간 기록 책임을
            --   C# 한 곳으로 모아 모니터링 쿼리(@today)와 시간 기준 일치 보장.
            --
            -- 위치: 미니서버 DB (학생 PC 로컬 DB X). 학원 전체 학생 세션을 통합 관리.
            -- 학생 PC 는 모듈 진입/이탈 시 LearningSessionController 의 start / end API 호출.
            CREATE TABLE IF NOT EXISTS DATA_LEARNING_SESSION (
                session_id    INTEGER PRIMARY KEY AUTOINCREMENT,
                academy_code  TEXT    NOT NULL,
                student_id    INTEGER NOT NULL,
                module_name   TEXT    NOT NULL,
                started_at    TEXT    NOT NULL,
                ended_at      TEXT,
                end_reason    TEXT    CHECK(end_reason IS NULL OR end_reason IN
                                      ('completed','abandoned','superseded','stale')),
                is_re_study   INTEGER NOT NULL DEFAULT 0,
                created_at    TEXT    NOT NULL
            );

            -- 모니터링 화면 폴링 — 학생의 진행중 세션 조회용.
            -- WHERE student_id = ? AND module_name = ? AND ended_at IS NULL
            -- 같은 student_id + module_name 조합에서 ended_at IS NULL 인 행은 항상 1개 이하라는
            -- 불변식을 정책으로 보장 (start 시 superseded 처리).
            CREATE INDEX IF NOT EXISTS idx_session_active
                ON DATA_LEARNING_SESSION(student_id, module_name, ended_at);

            -- 자정 클리어 BackgroundService 가 어제 이전 진행중 세션을 일괄 stale 처리할 때 사용.
            -- WHERE academy_code = ? AND substr(started_at,1,10) < date('now','localtime')
            CREATE INDEX IF NOT EXISTS idx_session_today
                ON DATA_LEARNING_SESSION(academy_code, started_at);

            -- ===== 레벨테스트 (LevelTest) 모듈 =====
            -- 비로그인 응시 — Academy 앱 로그인 화면에서 진입.
            -- 학생 PC 와 동일 컬럼이되, 미니서버는 영구 저장이므로 is_sent / sent_at 제외.
            -- 응시 1건 = SUBMISSION 1행 + LOG N행 (Phase 별 문항).
            CREATE TABLE IF NOT EXISTS DATA_LEVELTEST_SUBMISSION (
                submission_id        INTEGER PRIMARY KEY AUTOINCREMENT,
                academy_code         TEXT    NOT NULL,
                submission_code      TEXT    NOT NULL,
                student_name         TEXT    NOT NULL,
                grade                TEXT    NOT NULL,
                study_period         TEXT    NOT NULL,
                self_level           TEXT    NOT NULL,
                start_level          INTEGER NOT NULL,
                word_final_level     INTEGER,
                grammar_final_level  INTEGER,
                reading_final_level  INTEGER,
                started_at           TEXT    NOT NULL,
                completed_at         TEXT,
                UNIQUE (academy_code, submission_code)
            );

            CREATE TABLE IF NOT EXISTS DATA_LEVELTEST_LOG (
                log_id          INTEGER PRIMARY KEY AUTOINCREMENT,
                submission_id   INTEGER NOT NULL,
                phase           TEXT    NOT NULL CHECK(phase IN ('WORD','GRAMMAR','READING')),
                level           INTEGER NOT NULL,
                batch_no        INTEGER NOT NULL,
                question_id     INTEGER NOT NULL,
                student_answer  TEXT,
                is_correct      INTEGER NOT NULL,
                time_spent_sec  INTEGER,
                answered_at     TEXT    NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_leveltest_log_submission
                ON DATA_LEVELTEST_LOG(submission_id);

            -- ===== 알림 (Notification) 모듈 — 알림시스템_작업계획_V1.md §5-1 =====
            -- 미니서버 → 선생님 PC / 학생 PC 단방향 푸시 알림의 영속화 테이블.
            -- SignalR 푸시와 함께 DB INSERT 되어, Teacher PC 재시작 시 GET 으로
            -- 미읽음 알림을 다시 받아올 수 있게 한다 (재연결 누락 방지).
            --
            -- 위치: 미니서버 DB 단독 (학생 PC / 선생님 PC 로컬 DB 에는 추가 없음).
            -- 학원당 미니서버 1대 = DB 1개 = 알림 누적 1세트.
            --
            -- target_user_type / target_user_code 의미:
            --   target_user_type = 'teacher' AND target_user_code IS NULL
            --     → 학원의 선생님 전원 (SignalR 그룹 academy_{code}_teacher)
            --   target_user_type = 'teacher' AND target_user_code = 'T001'
            --     → 특정 선생님 1명 (SignalR 그룹 academy_{code}_teacher_T001)
            --   target_user_type = 'all'
            --     → 학원의 학생 + 선생님 모두 (SignalR 그룹 academy_{code})
            --
            -- payload: 클릭 시 이동에 필요한 ID 등을 JSON 문자열로 저장.
            --   예: '{""submissionId"":5}' — 결정 61 (Step 7-3-A-b 에서 확정).
            --
            -- 보존 정책 (결정 63 — 30일 자동 삭제):
            --   NotificationCleanupService 가 24시간 주기로 created_at 30일 이전 행을
            --   is_read 무관 무조건 DELETE.
            CREATE TABLE IF NOT EXISTS DATA_NOTIFICATION (
                notification_id   INTEGER PRIMARY KEY AUTOINCREMENT,
                academy_code      TEXT    NOT NULL,
                target_user_type  TEXT    NOT NULL,
                target_user_code  TEXT,
                type              TEXT    NOT NULL,
                title             TEXT    NOT NULL,
                message           TEXT    NOT NULL,
                payload           TEXT,
                is_read           INTEGER NOT NULL DEFAULT 0,
                created_at        TEXT    NOT NULL,
                read_at           TEXT
            );

            -- GET /api/notifications 의 주 조회 패턴 커버:
            -- WHERE academy_code = ? AND target_user_type = ? AND is_read = ?
            -- ORDER BY created_at DESC
            CREATE INDEX IF NOT EXISTS idx_notification_target
                ON DATA_NOTIFICATION(academy_code, target_user_type, is_read, created_at DESC);

            -- NotificationCleanupService 의 만료 삭제 쿼리 커버:
            -- DELETE FROM DATA_NOTIFICATION WHERE created_at < ?
            CREATE INDEX IF NOT EXISTS idx_notification_created_at
                ON DATA_NOTIFICATION(created_at);
        ";

        // Microsoft.Data.Sqlite runs every semicolon-separated statement in the script in turn. If
        // one statement fails, the statements before it stay applied and the method throws before
        // any column patch or seed step.
        await cmd.ExecuteNonQueryAsync();

        // None of the four level-test review columns appear in the CREATE statement for
        // DATA_LEVELTEST_SUBMISSION, so these ALTERs run on every new database as well as on old
        // ones. All four are nullable, so existing rows simply read NULL.
        await EnsureColumnAsync(conn, "DATA_LEVELTEST_SUBMISSION",
            "word_confirmed_level",    "INTEGER");
        await EnsureColumnAsync(conn, "DATA_LEVELTEST_SUBMISSION",
            "grammar_confirmed_level", "INTEGER");
        await EnsureColumnAsync(conn, "DATA_LEVELTEST_SUBMISSION",
            "reading_confirmed_level", "INTEGER");
        await EnsureColumnAsync(conn, "DATA_LEVELTEST_SUBMISSION",
            "reviewed_at",             "TEXT");

        // The word-result and word-log columns below already appear in the CREATE script, so on a
        // fresh file each check finds the column and skips it. An existing table gets them here.
        // SQLite only allows ADD COLUMN with NOT NULL when a non-null DEFAULT is given, which is
        // why each definition carries its own default.
        await EnsureColumnAsync(conn, "DATA_WORD_RESULT", "inning",
            "INTEGER NOT NULL DEFAULT 1");
        // The three step-pass flags get default 0, so existing rows read as not passed.
        await EnsureColumnAsync(conn, "DATA_WORD_RESULT", "step1_1_passed",
            "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnAsync(conn, "DATA_WORD_RESULT", "step1_2_passed",
            "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnAsync(conn, "DATA_WORD_RESULT", "step1_3_passed",
            "INTEGER NOT NULL DEFAULT 0");
        // Existing result rows read as not completed.
        await EnsureColumnAsync(conn, "DATA_WORD_RESULT", "is_completed",
            "INTEGER NOT NULL DEFAULT 0");
        // Existing log rows get score 0.
        await EnsureColumnAsync(conn, "DATA_WORD_LOG",    "score",
            "INTEGER NOT NULL DEFAULT 0");

        // Seeding comes after the column patches so that any seed INSERT sees the final table
        // shapes.
        await EnsureInitialSeedAsync(conn);
    }

    /// <summary>
    /// Adds a column only if it is absent, which makes repeated startups harmless. columnDef is
    /// written directly into the ALTER statement, so it has to be a complete SQLite column
    /// definition, for example "INTEGER NOT NULL DEFAULT 0".
    /// </summary>
    private static async Task EnsureColumnAsync(
        SqliteConnection conn,
        string tableName,
        string columnName,
        string columnDef)
    {
        var exists = await conn.QueryFirstOrDefaultAsync<string>(
            $"SELECT name FROM pragma_table_info('{tableName}') " +
            $"WHERE name = @columnName",
            new { columnName });

        // The name comparison in SQL uses the default binary collation, so this check is
        // case-sensitive while SQLite column names are not. A call whose casing differs from the
        // existing column would reach the ALTER, and SQLite would reject it as a duplicate.
        if (exists is null)
        {
            // Table and column names cannot be bound as SQL parameters, so they are interpolated.
            // Every call in this class passes fixed literals.
            await conn.ExecuteAsync(
                $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnDef}");
        }
    }

    /// <summary>
    /// Gives a new database the minimum rows the other code expects: an academy with code TEST, an
    /// admin teacher and a system class. Each step checks its own condition, so a partly seeded
    /// file is completed on the next run instead of getting duplicates.
    /// </summary>
    private async Task EnsureInitialSeedAsync(SqliteConnection conn)
    {
        // Counts every academy, whatever its code. Any academy row at all, even one with a
        // different code, suppresses the TEST academy seed.
        var academyCount = await conn.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM DATA_ACADEMY_INFO;");

        // COUNT(*) always returns a row, so ExecuteScalarAsync<long> yields 0 rather than null on
        // an empty table.
        if (academyCount == 0)
        {
            // Supplies only the code, the name, a daily word count of 10 and a weekly class count
            // of 3. The other columns take their defaults (attention_score_threshold 60) or NULL
            // (server IP, secret, backup time).
            await conn.ExecuteAsync(@"
                INSERT INTO DATA_ACADEMY_INFO
                    (academy_code, academy_name, daily_word_count, weekly_class_count)
                VALUES
                    (@code, @name, 10, @weekly);",
                new { code = "TEST", name = "테스트 학원", weekly = 3 });

            // Writes to standard output only, not to any logging framework.
            Console.WriteLine("[Seed] DATA_ACADEMY_INFO 초기화 — academy_code=TEST");
        }

        // Looks for an admin in any academy, not only TEST. If any teacher row has role 'admin',
        // no admin is seeded.
        var adminCount = await conn.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM DATA_TEACHER_INFO WHERE role = 'admin';");

        // teacher_code is UNIQUE across the table. If a non-admin teacher already uses code
        // "admin", this INSERT raises a constraint error, and InitializeAsync throws at this
        // point.
        if (adminCount == 0)
        {
            // orientation_completed = 0 marks the seeded admin as not yet having completed
            // orientation, and is_active = 1 lets it appear as active. No auth token is set, so
            // auth_token and token_expires_at stay NULL.
            await conn.ExecuteAsync(@"
                INSERT INTO DATA_TEACHER_INFO
                    (academy_code, teacher_code, name, role,
                     is_active, orientation_completed)
                VALUES
                    (@academyCode, @teacherCode, @name, 'admin', 1, 0);",
                new
                {
                    academyCode = "TEST",
                    teacherCode = "admin",
                    name = "원장"
                });

            // The message records the seeded code and the orientation state for whoever reads the
            // console.
            Console.WriteLine("[Seed] 원장 계정 초기화 — code=admin (orientation 미완료)");
        }

        // Unlike the two checks above, this one is scoped to academy TEST and to system classes
        // (is_system = 1). Other academies therefore never get a system class from this method.
        var unassignedCount = await conn.ExecuteScalarAsync<long>(@"
            SELECT COUNT(*) FROM DATA_CLASS_INFO
            WHERE academy_code = @code AND is_system = 1;",
            new { code = "TEST" });

        // With exactly one system class per academy, GetDefaultClassIdAsync below has a single row
        // to return.
        if (unassignedCount == 0)
        {
            // schedule_days '12345' matches the column default. sort_order 0 puts the class first
            // wherever sort_order is used for ordering.
            await conn.ExecuteAsync(@"
                INSERT INTO DATA_CLASS_INFO
                    (academy_code, name, schedule_days, is_system, created_at, sort_order)
                VALUES
                    (@code, '미배정', '12345', 1, @now, 0);",
                new { code = "TEST", now = DateTime.UtcNow.ToString("o") });

            // Logged once, on the run that inserts the class.
            Console.WriteLine("[Seed] 미배정 반 초기화 — academy_code=TEST");
        }
    }

    /// <summary>
    /// Returns the class_id of the academy's system class, which is the row the seed inserts for
    /// TEST. The query runs inside the caller's transaction, so it sees that transaction's
    /// uncommitted writes, and tx must belong to conn.
    /// </summary>
    public async Task<int> GetDefaultClassIdAsync(
        SqliteConnection conn, SqliteTransaction tx, string academyCode)
    {
        // LIMIT 1 keeps QuerySingleOrDefaultAsync from throwing if an academy has several system
        // classes. Since there is no ORDER BY, which of them is returned is then not defined.
        var classId = await conn.QuerySingleOrDefaultAsync<int?>(@"
            SELECT class_id FROM DATA_CLASS_INFO
            WHERE academy_code = @academyCode AND is_system = 1
            LIMIT 1;
        ", new { academyCode }, tx);

        // -1 means the academy has no system class. No real class_id can be -1, because
        // AUTOINCREMENT ids start at 1. For example, a call with an academy code that was never
        // seeded returns -1, and callers must check for it before storing it in class_id.
        return classId ?? -1;
    }

    // =====================================================================
    // 영작 (Writing) 모듈
    // WritingResultController 에서 받은 데이터를 트랜잭션으로 저장.
    // =====================================================================

    /// <summary>
    /// DATA_WRITING_RESULT 를 UPSERT (UNIQUE(student_id, unit_no) 기반).
    /// 같은 Unit 재송신 시 기존 행 덮어쓰기.
    /// 반환값: 새로 INSERT 되거나 UPDATE 된 행의 result_id (하위 LOG 행의 FK).
    /// </summary>
    public async Task<long> UpsertWritingResultAsync(
        SqliteConnection conn,
        SqliteTransaction tx,
        WritingResultDto dto)
    {
        // excluded.* refers to the values this INSERT tried to write, so on a conflict every data
        // column is overwritten with the resent values. is_sent and sent_at are reset to 0 and
        // NULL on both the insert and the update path, which marks the row as not yet sent again.
        // Dapper binds each @Name to the DTO property with that name.
        await conn.ExecuteAsync(@"
            INSERT INTO DATA_WRITING_RESULT
                (student_id, unit_no,
                 step1_passed, step2_passed, step3_passed,
                 write_score_first, write_score_final,
                 write_total_count, write_correct_count,
                 speak_score_first, speak_score_final,
                 speak_total_count, speak_correct_count,
                 started_at, completed_at, is_sent, sent_at)
            VALUES
                (@StudentId, @UnitNo,
                 @Step1Passed, @Step2Passed, @Step3Passed,
                 @WriteScoreFirst, @WriteScoreFinal,
                 @WriteTotalCount, @WriteCorrectCount,
                 @SpeakScoreFirst, @SpeakScoreFinal,
                 @SpeakTotalCount, @SpeakCorrectCount,
                 @StartedAt, @CompletedAt, 0, NULL)
            ON CONFLICT(student_id, unit_no) DO UPDATE SET
                step1_passed         = excluded.step1_passed,
                step2_passed         = excluded.step2_passed,
                step3_passed         = excluded.step3_passed,
                write_score_first    = excluded.write_score_first,
                write_score_final    = excluded.write_score_final,
                write_total_count    = excluded.write_total_count,
                write_correct_count  = excluded.write_correct_count,
                speak_score_first    = excluded.speak_score_first,
                speak_score_final    = excluded.speak_score_final,
                speak_total_count    = excluded.speak_total_count,
                speak_correct_count  = excluded.speak_correct_count,
                started_at           = excluded.started_at,
                completed_at         = excluded.completed_at,
                is_sent              = 0,
                sent_at              = NULL;", dto, tx);

        // INSERT 또는 UPDATE 둘 다 영향 행의 result_id 를 회수해야 LOG FK 연결 가능.
        var resultId = await conn.ExecuteScalarAsync<long>(@"
            SELECT result_id FROM DATA_WRITING_RESULT
            WHERE student_id = @StudentId AND unit_no = @UnitNo;",
            new { dto.StudentId, dto.UnitNo }, tx);

        // ON CONFLICT DO UPDATE modifies the existing row in place, so a resend keeps the original
        // result_id. For example, the first send for student 7, unit 3 might create result_id 12,
        // and every later resend returns 12 again. This lets the caller delete the old logs under
        // that id before inserting new ones.
        return resultId;
    }

    /// <summary>
    /// 같은 Unit 재송신 시 기존 LOG 행 일괄 삭제. 호출자(Controller)는 곧이어
    /// 새 logs 를 INSERT 해 통째로 교체 — UPSERT 와 함께 쓰는 패턴.
    /// </summary>
    public async Task DeleteWritingLogsByResultIdAsync(
        SqliteConnection conn, SqliteTransaction tx, long resultId)
    {
        // Both deletes run inside the caller's transaction. If the transaction is rolled back, the
        // old logs come back along with the previous result values.
        await conn.ExecuteAsync(
            "DELETE FROM DATA_WRITING_LOG WHERE result_id = @resultId;",
            new { resultId }, tx);

        // The speaking log is cleared together with the writing log, even when the resend carries
        // only one kind of log. After this call both tables are empty for this result_id.
        await conn.ExecuteAsync(
            "DELETE FROM DATA_WRITING_LOG_SPEAKING WHERE result_id = @resultId;",
            new { resultId }, tx);
    }

    /// <summary>
    /// Expects the result_id returned by UpsertWritingResultAsync. Each inserted row takes its
    /// result_id from this argument, not from the DTO, so every log is attached to the row that was
    /// just upserted.
    /// </summary>
    public async Task InsertWritingLogsAsync(
        SqliteConnection conn,
        SqliteTransaction tx,
        long resultId,
        IEnumerable<WritingLogDto> logs)
    {
        // When Dapper's ExecuteAsync receives a sequence of parameter objects, it runs the INSERT
        // once per element and returns the total rows affected. An empty sequence inserts nothing
        // and does not fail. The Select is lazy and is enumerated by Dapper during this call.
        // grading_source must be one of CACHE, ORIGIN, SYN or GPT, or the CHECK constraint rejects
        // the row and the whole call throws.
        await conn.ExecuteAsync(@"
            INSERT INTO DATA_WRITING_LOG
                (result_id, student_id, sentence_id,
                 exam_step, is_correct, score, grading_source,
                 student_answer, answered_at)
            VALUES
                (@ResultId, @StudentId, @SentenceId,
                 @ExamStep, @IsCorrect, @Score, @GradingSource,
                 @StudentAnswer, @AnsweredAt);",
            logs.Select(l => new
            {
                ResultId      = resultId,
                l.StudentId,
                l.SentenceId,
                l.ExamStep,
                l.IsCorrect,
                l.Score,
                l.GradingSource,
                l.StudentAnswer,
                l.AnsweredAt,
            }),
            tx);
    }

    /// <summary>
    /// Same contract as InsertWritingLogsAsync, applied to the speaking log: the result_id comes
    /// from the argument, and there is one INSERT per element.
    /// </summary>
    public async Task InsertWritingLogSpeakingsAsync(
        SqliteConnection conn,
        SqliteTransaction tx,
        long resultId,
        IEnumerable<WritingLogSpeakingDto> logs)
    {
        // RecognizedText and MatchRate may be null because those columns are nullable. Score is
        // NOT NULL, so a null score fails the insert, and within the caller's transaction that
        // fails the whole resend.
        await conn.ExecuteAsync(@"
            INSERT INTO DATA_WRITING_LOG_SPEAKING
                (result_id, student_id, sentence_id,
                 exam_step, is_correct, score,
                 recognized_text, match_rate, answered_at)
            VALUES
                (@ResultId, @StudentId, @SentenceId,
                 @ExamStep, @IsCorrect, @Score,
                 @RecognizedText, @MatchRate, @AnsweredAt);",
            logs.Select(l => new
            {
                ResultId      = resultId,
                l.StudentId,
                l.SentenceId,
                l.ExamStep,
                l.IsCorrect,
                l.Score,
                l.RecognizedText,
                l.MatchRate,
                l.AnsweredAt,
            }),
            tx);
    }

    // =====================================================================
    // 듣기 (Listening) 모듈
    // ListeningResultController 에서 받은 3개 테이블(RESULT + 2 LOG) 데이터를 트랜잭션으로 저장.
    // =====================================================================

    /// <summary>
    /// DATA_LISTENING_RESULT 를 UPSERT (UNIQUE(student_id, unit_no) 기반).
    /// 반환값: 새로 INSERT 되거나 UPDATE 된 행의 result_id (LOG 의 FK).
    /// </summary>
    public async Task<long> UpsertListeningResultAsync(
        SqliteConnection conn,
        SqliteTransaction tx,
        ListeningResultDto dto)
    {
        // Follows the same upsert pattern as the writing result: conflicting rows are overwritten
        // column by column from excluded, and is_sent and sent_at are reset. The columns here are
        // score_first, score_final, total_count and correct_count, without a write or speak
        // prefix.
        await conn.ExecuteAsync(@"
            INSERT INTO DATA_LISTENING_RESULT
                (student_id, unit_no,
                 step1_passed, step2_passed, step3_passed,
                 score_first, score_final,
                 total_count, correct_count,
                 started_at, completed_at, is_sent, sent_at)
            VALUES
                (@StudentId, @UnitNo,
                 @Step1Passed, @Step2Passed, @Step3Passed,
                 @ScoreFirst, @ScoreFinal,
                 @TotalCount, @CorrectCount,
                 @StartedAt, @CompletedAt, 0, NULL)
            ON CONFLICT(student_id, unit_no) DO UPDATE SET
                step1_passed  = excluded.step1_passed,
                step2_passed  = excluded.step2_passed,
                step3_passed  = excluded.step3_passed,
                score_first   = excluded.score_first,
                score_final   = excluded.score_final,
                total_count   = excluded.total_count,
                correct_count = excluded.correct_count,
                started_at    = excluded.started_at,
                completed_at  = excluded.completed_at,
                is_sent       = 0,
                sent_at       = NULL;", dto, tx);

        // Reads the id back inside the same transaction, so a unit inserted moments ago is already
        // visible. On an update the id is the one the row already had.
        var resultId = await conn.ExecuteScalarAsync<long>(@"
            SELECT result_id FROM DATA_LISTENING_RESULT
            WHERE student_id = @StudentId AND unit_no = @UnitNo;",
            new { dto.StudentId, dto.UnitNo }, tx);

        // The caller passes this id to the delete call and to both listening log inserts, in that
        // order.
        return resultId;
    }

    /// <summary>
    /// 같은 Unit 재송신 시 기존 LOG 행 일괄 삭제 (TEST + DICTATION 두 테이블 모두).
    /// </summary>
    public async Task DeleteListeningLogsByResultIdAsync(
        SqliteConnection conn, SqliteTransaction tx, long resultId)
    {
        // Clears the test-question log for this result.
        await conn.ExecuteAsync(
            "DELETE FROM DATA_LISTENING_LOG WHERE result_id = @resultId;",
            new { resultId }, tx);

        // The dictation log shares the same result_id, so it is cleared too, leaving both tables
        // ready for a full replacement.
        await conn.ExecuteAsync(
            "DELETE FROM DATA_LISTENING_DICTATION_LOG WHERE result_id = @resultId;",
            new { resultId }, tx);
    }

    /// <summary>
    /// Writes one DATA_LISTENING_LOG row per DTO under the given result_id. A null or empty
    /// StudentAnswer is accepted because the column is nullable.
    /// </summary>
    public async Task InsertListeningTestLogsAsync(
        SqliteConnection conn,
        SqliteTransaction tx,
        long resultId,
        IEnumerable<ListeningTestLogDto> logs)
    {
        // Runs once per element through Dapper's sequence handling, and an empty list writes
        // nothing. IsCorrect and AnsweredAt have to be present, because is_correct and answered_at
        // are NOT NULL.
        await conn.ExecuteAsync(@"
            INSERT INTO DATA_LISTENING_LOG
                (result_id, student_id, list_id, que_no,
                 exam_step, student_answer, is_correct, answered_at)
            VALUES
                (@ResultId, @StudentId, @ListId, @QueNo,
                 @ExamStep, @StudentAnswer, @IsCorrect, @AnsweredAt);",
            logs.Select(l => new
            {
                ResultId      = resultId,
                l.StudentId,
                l.ListId,
                l.QueNo,
                l.ExamStep,
                l.StudentAnswer,
                l.IsCorrect,
                l.AnsweredAt,
            }),
            tx);
    }

    /// <summary>
    /// Writes one dictation row per DTO. AttemptCount is stored exactly as given, with no limit
    /// applied here.
    /// </summary>
    public async Task InsertListeningDictationLogsAsync(
        SqliteConnection conn,
        SqliteTransaction tx,
        long resultId,
        IEnumerable<ListeningDictationLogDto> logs)
    {
        // Runs one INSERT per element inside the caller's transaction, and StudentInput may be
        // null. If any row fails, the exception reaches the caller, which decides whether to roll
        // back the upsert and deletes that came before.
        await conn.ExecuteAsync(@"
            INSERT INTO DATA_LISTENING_DICTATION_LOG
                (result_id, student_id, sentence_id,
                 attempt_count, is_correct, student_input, answered_at)
            VALUES
                (@ResultId, @StudentId, @SentenceId,
                 @AttemptCount, @IsCorrect, @StudentInput, @AnsweredAt);",
            logs.Select(l => new
            {
                ResultId      = resultId,
                l.StudentId,
                l.SentenceId,
                l.AttemptCount,
                l.IsCorrect,
                l.StudentInput,
                l.AnsweredAt,
            }),
            tx);
    }
}
