using Dapper;
using Microsoft.Data.Sqlite;
using Odyssey.WPF.Common.Models.Content.Grammar;
using Odyssey.WPF.Common.Models.Content.LevelTest;
using Odyssey.WPF.Common.Models.Content.Listening;
using Odyssey.WPF.Common.Models.Content.Reading;
using Odyssey.WPF.Common.Models.Content.Speaking;
using Odyssey.WPF.Common.Models.Content.Syntax;
using Odyssey.WPF.Common.Models.Content.Word;
using Odyssey.WPF.Common.Models.Content.Writing;

namespace Odyssey.WPF.Common.Services.Database;

/// <summary>
/// 본사에서 내려받는 읽기 전용 콘텐츠 DB (%APPDATA%\Odyssey\Content\odyssey_content.db).
/// 열은 snake_case 이고 같은 이름의 PascalCase 속성으로 읽힌다. 파일이 없으면 조회 결과는 빈 목록이다.
/// </summary>
public class ContentDatabaseService
{
    private readonly string _versionPath;

    /// <summary>
    /// MatchNamesWithUnderscores is a Dapper setting for the whole process. It applies to every
    /// Dapper query in the app, not just this class. The static constructor runs before this type
    /// is first used.
    /// </summary>
    static ContentDatabaseService() => DefaultTypeMap.MatchNamesWithUnderscores = true;

    public ContentDatabaseService()
    {
        // The content folder sits under the shared root, not under each app type, so every app
        // reads the same content file.
        var folder = Path.Combine(Services.System.AppFolders.Root, "Content");
        // This does nothing if the folder already exists. It ensures Install's move has a target
        // folder.
        Directory.CreateDirectory(folder);
        DatabasePath = Path.Combine(folder, "odyssey_content.db");
        _versionPath = Path.Combine(folder, "odyssey_content.version");
    }

    public string DatabasePath { get; }

    /// <summary>설치된 콘텐츠 버전, 없으면 0.</summary>
    public int InstalledVersion =>
        File.Exists(DatabasePath) && File.Exists(_versionPath)
        && int.TryParse(File.ReadAllText(_versionPath).Trim(), out var v) ? v : 0;

    /// <summary>내려받은 파일로 교체하고 버전을 기록한다.</summary>
    public void Install(string downloadedFile, int version)
    {
        // Pooled connections keep the file open. Clearing the pools first lets the move replace
        // the file.
        SqliteConnection.ClearAllPools();
        File.Move(downloadedFile, DatabasePath, overwrite: true);
        // The version is written only after the move succeeds, so a failed move leaves the earlier
        // number in place.
        File.WriteAllText(_versionPath, version.ToString());
    }

    public void Discard()
    {
        SqliteConnection.ClearAllPools();
        // File.Delete does not throw for a missing file, so Discard also works after a partial
        // install.
        File.Delete(DatabasePath);
        File.Delete(_versionPath);
    }

    public async Task<bool> CanOpenAsync()
    {
        // A missing file returns false without trying to open it; read-only mode would throw
        // instead of creating the file.
        if (!File.Exists(DatabasePath)) return false;
        try
        {
            await using var conn = Open();
            // Building the connection does not touch the file. This query opens and reads it, so a
            // corrupt or non-database file fails here.
            await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM sqlite_master;");
            return true;
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    public Task<List<ContentWord>> GetWordsByIdsAsync(IEnumerable<int> ids) =>
        QueryAsync<ContentWord>("SELECT word_id, word, meaning FROM wrd_word WHERE word_id IN @ids", ids);

    public Task<List<GrammarItem>> GetItemsByIdsAsync(IEnumerable<int> ids) =>
        QueryAsync<GrammarItem>("SELECT * FROM grm_item WHERE grammar_id IN @ids", ids);

    public Task<List<SyntaxSentence>> GetSyntaxSentencesByIdsAsync(IEnumerable<int> ids) =>
        QueryAsync<SyntaxSentence>("SELECT sentence_id, eng_text, eng_chunk, kor_chunk, syntax_chunk FROM syn_solved WHERE sentence_id IN @ids", ids);

    public Task<List<SyntaxSentence>> GetSyntaxReviewSentencesByIdsAsync(IEnumerable<int> ids) =>
        QueryAsync<SyntaxSentence>("SELECT sentence_id, eng_text, eng_chunk, kor_chunk, syntax_chunk FROM syn_rv_solved WHERE sentence_id IN @ids", ids);

    public Task<List<ReadingWord>> GetReadingWordsByIdsAsync(IEnumerable<int> ids) =>
        QueryAsync<ReadingWord>("SELECT word_id, word, meaning FROM rdg_word WHERE word_id IN @ids", ids);

    public Task<List<ReadingSentence>> GetReadingSentencesByIdsAsync(IEnumerable<int> ids) =>
        QueryAsync<ReadingSentence>("SELECT sentence_id, eng_text, kor_text FROM rdg_sentence WHERE sentence_id IN @ids", ids);

    public Task<List<SpeakingSentence>> GetSpeakingSentencesByIdsAsync(IEnumerable<int> ids) =>
        QueryAsync<SpeakingSentence>("SELECT sentence_id, sentence_en, sentence_ko FROM spk_sentence WHERE sentence_id IN @ids", ids);

    public Task<List<WritingSentence>> GetWritingSentencesByUnitAsync(int unitId, string category) =>
        QueryAsync<WritingSentence>(
            "SELECT sentence_id, line_no, kor_text, eng_text FROM wrt_solved WHERE unit_id = @unitId AND category = @category ORDER BY line_no",
            new { unitId, category });

    public Task<List<WritingPatternSpeaking>> GetWritingPatternSpeakingByUnitAsync(int unitId) =>
        QueryAsync<WritingPatternSpeaking>(
            "SELECT pattern_id, sentence_ko, sentence_en FROM wrt_pattern_speaking WHERE unit_id = @unitId ORDER BY pattern_id",
            new { unitId });

    public Task<List<ListeningQuestion>> GetListeningQuestionsByUnitAsync(int unitId) =>
        QueryAsync<ListeningQuestion>(
            "SELECT list_id, direction, answer FROM lst_solved WHERE unit_id = @unitId ORDER BY list_id",
            new { unitId });

    public Task<List<LevelTestWord>> GetLevelTestWordsByIdsAsync(IEnumerable<int> ids) =>
        QueryAsync<LevelTestWord>("SELECT word_id, word, primary_meaning FROM lvt_word WHERE word_id IN @ids", ids);

    public Task<List<LevelTestGrammar>> GetLevelTestGrammarByIdsAsync(IEnumerable<int> ids) =>
        QueryAsync<LevelTestGrammar>("SELECT grammar_id, question_text, primary_answer FROM lvt_grammar WHERE grammar_id IN @ids", ids);

    public Task<List<LevelTestReading>> GetLevelTestReadingByIdsAsync(IEnumerable<int> ids) =>
        QueryAsync<LevelTestReading>("SELECT reading_id, sentence, primary_translation FROM lvt_reading WHERE reading_id IN @ids", ids);

    private Task<List<T>> QueryAsync<T>(string sql, IEnumerable<int> ids) => QueryAsync<T>(sql, new { ids = ids.ToList() });

    private async Task<List<T>> QueryAsync<T>(string sql, object param)
    {
        // Only a missing file gives an empty list. A file that exists but cannot be read, or has a
        // different schema, throws from the query.
        if (!File.Exists(DatabasePath)) return new List<T>();
        await using var conn = Open();
        return (await conn.QueryAsync<T>(sql, param)).ToList();
    }

    /// <summary>
    /// In read-only mode a missing file throws instead of being created, and writes are refused.
    /// </summary>
    private SqliteConnection Open() => new($"Data Source={DatabasePath};Mode=ReadOnly");
}
