/*
 * Log rows for reviewing a student's answers module by module. Word, speaking and writing logs are
 * flat rows, one per answer. Syntax and reading entries each carry a list of per-chunk details.
 */
namespace Odyssey.WPF.Common.Models.Log;

public class WordLogEntry
{
    public long LogId { get; set; }
    public long ResultId { get; set; }
    public int StudentId { get; set; }
    public int WordId { get; set; }
    public string QuestionType { get; set; } = "";
    public string CorrectAnswer { get; set; } = "";
    public string StudentAnswer { get; set; } = "";
    public bool IsCorrect { get; set; }
    public bool IsNewWord { get; set; }
    public int ExamStep { get; set; }
    public string AnsweredAt { get; set; } = "";

    /// <summary>콘텐츠 DB 에서 채운다.</summary>
    public string Word { get; set; } = "";
    /// <summary>
    /// Starts empty, like Word, until it is filled from content data.
    /// </summary>
    public string Meaning { get; set; } = "";
}

public class SyntaxLogDetail
{
    public long LogId { get; set; }
    public int SentenceId { get; set; }
    /// <summary>REVIEW 이면 복습 문장.</summary>
    public string ListType { get; set; } = "";
    public int StepType { get; set; }
    public string TagCode { get; set; } = "";
    public bool IsCorrect { get; set; }
    public double SyntaxScore { get; set; }
    public double KorScore { get; set; }
    public double SentenceScore { get; set; }
    /// <summary>
    /// Starts as an empty list, so an entry without chunks iterates without a null check.
    /// </summary>
    public List<SyntaxLogChunkDetail> Chunks { get; set; } = new();
}

public class SyntaxLogChunkDetail
{
    public int ChunkIdx { get; set; }
    public string ChunkCode { get; set; } = "";
    public string StudentChunkWords { get; set; } = "";
    public bool SyntaxCorrect { get; set; }
    public string? StudentKorInput { get; set; }
    public bool KorCorrect { get; set; }
    public double KorScore { get; set; }
}

public class ReadingLogDetail
{
    public long LogId { get; set; }
    public long ResultId { get; set; }
    /// <summary>WORD | SYNTAX | KOR_EXAM | READ_ALONG</summary>
    public string StepType { get; set; } = "";
    public int ItemId { get; set; }
    public string? StudentInput { get; set; }
    public bool IsCorrect { get; set; }
    public double Score { get; set; }
    public string CreatedDt { get; set; } = "";
    /// <summary>
    /// Also starts empty; each chunk row below adds a GradeStep that the syntax chunk row lacks.
    /// </summary>
    public List<ReadingLogChunkDetail> Chunks { get; set; } = new();
}

public class ReadingLogChunkDetail
{
    public int ChunkIdx { get; set; }
    public string? ChunkCode { get; set; }
    public string? StudentChunkWords { get; set; }
    /// <summary>
    /// Nullable here, unlike SyntaxLogChunkDetail.SyntaxCorrect, so a reading chunk may carry no
    /// syntax verdict.
    /// </summary>
    public bool? SyntaxCorrect { get; set; }
    public string? StudentKorInput { get; set; }
    public bool KorCorrect { get; set; }
    public double KorScore { get; set; }
    public string GradeStep { get; set; } = "";
}

public class SpeakingLogEntry
{
    public int SentenceId { get; set; }
    /// <summary>step1 | step2 | step3</summary>
    public string Step { get; set; } = "";
    public string? RecognizedText { get; set; }
    /// <summary>
    /// Every field besides SentenceId and Step is nullable, so a step may have no recognized text,
    /// rate, verdict or mastery values.
    /// </summary>
    public int? MatchRate { get; set; }
    public bool? IsCorrect { get; set; }
    public int? MasteryBefore { get; set; }
    public int? MasteryAfter { get; set; }
}

public class WritingLogEntry
{
    public int StudentId { get; set; }
    public int SentenceId { get; set; }
    public int ExamStep { get; set; }
    /// <summary>1 = 정답</summary>
    public int IsCorrect { get; set; }
    /// <summary>
    /// An int score kept apart from IsCorrect, unlike the double scores in the syntax and reading
    /// rows.
    /// </summary>
    public int Score { get; set; }
    public string GradingSource { get; set; } = "";
    public string? StudentAnswer { get; set; }
    public string AnsweredAt { get; set; } = "";
}

/// <summary>
/// Same layout as WritingLogEntry, but speech recognition fields replace the typed answer and
/// grading source.
/// </summary>
public class WritingLogSpeakingEntry
{
    public int StudentId { get; set; }
    public int SentenceId { get; set; }
    public int ExamStep { get; set; }
    /// <summary>1 = 정답</summary>
    public int IsCorrect { get; set; }
    public int Score { get; set; }
    public string? RecognizedText { get; set; }
    public int? MatchRate { get; set; }
    public string AnsweredAt { get; set; } = "";
}
