/*
 * Data shapes for reviewing level tests: a pending submission in a list, a detail made of a header
 * and per-question logs, and the confirmed levels used to prefill the add-student dialog. Levels
 * are kept separately for word, grammar and reading in each of them.
 */
namespace Odyssey.WPF.Common.Models.Result;

public class LevelTestPendingItem
{
    public int SubmissionId { get; set; }
    public string SubmissionCode { get; set; } = "";
    public string StudentName { get; set; } = "";
    public string Grade { get; set; } = "";
    /// <summary>
    /// Times here are DateTime values, unlike the string timestamps in the diagnosis and domain
    /// rows.
    /// </summary>
    public DateTime CompletedAt { get; set; }
    public int WordFinalLevel { get; set; }
    public int GrammarFinalLevel { get; set; }
    public int ReadingFinalLevel { get; set; }
}

public class LevelTestDetail
{
    /// <summary>
    /// Header and Logs start as empty objects, so a detail without data still reads without null
    /// checks.
    /// </summary>
    public LevelTestDetailHeader Header { get; set; } = new();
    public List<LevelTestDetailLogItem> Logs { get; set; } = new();
}

public class LevelTestDetailHeader
{
    public int SubmissionId { get; set; }
    public string SubmissionCode { get; set; } = "";
    public string StudentName { get; set; } = "";
    public string Grade { get; set; } = "";
    public string StudyPeriod { get; set; } = "";
    public string SelfLevel { get; set; } = "";
    public int StartLevel { get; set; }
    public int WordFinalLevel { get; set; }
    public int GrammarFinalLevel { get; set; }
    public int ReadingFinalLevel { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime CompletedAt { get; set; }
}

public class LevelTestDetailLogItem
{
    /// <summary>WORD | GRAMMAR | READING</summary>
    public string Phase { get; set; } = "";
    public int Level { get; set; }
    public int BatchNo { get; set; }
    public int QuestionId { get; set; }
    /// <summary>콘텐츠 DB 에서 채운다.</summary>
    public string? QuestionText { get; set; }
    public string? CorrectAnswer { get; set; }
    public string StudentAnswer { get; set; } = "";
    public bool IsCorrect { get; set; }
    /// <summary>
    /// Nullable, so a logged answer may have no time spent.
    /// </summary>
    public int? TimeSpentSec { get; set; }
    public DateTime AnsweredAt { get; set; }
}

/// <summary>레벨테스트 검토 확정값으로 학생 추가 창을 미리 채울 때 넘기는 값.</summary>
public class LevelTestSubmissionForPrefill
{
    public string StudentName { get; set; } = "";
    public int WordConfirmedLevel { get; set; }
    public int GrammarConfirmedLevel { get; set; }
    public int ReadingConfirmedLevel { get; set; }
}
