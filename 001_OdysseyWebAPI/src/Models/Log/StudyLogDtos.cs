/*
 * Per-answer log rows for each study module, plus the word status row. Syntax and reading logs
 * nest per-chunk rows in Chunks. Correctness flags are ints rather than bools, and they are
 * nullable in the speaking log.
 */
namespace Odyssey.WebAPI.Models.Log;

public class WordLogDto
{
    public long LogId { get; set; }
    public long ResultId { get; set; }
    public int StudentId { get; set; }
    public int WordId { get; set; }
    public string QuestionType { get; set; } = "";
    public string CorrectAnswer { get; set; } = "";
    public string StudentAnswer { get; set; } = "";
    public int IsCorrect { get; set; }
    public int Score { get; set; }
    public int IsNewWord { get; set; }
    /// <summary>
    /// ExamStep is an int stage number that appears in the word, grammar, listening-test and
    /// writing logs.
    /// </summary>
    public int ExamStep { get; set; }
    public string AnsweredAt { get; set; } = "";
}

/// <summary>DATA_WORD_STATUS 한 행 (student_id + word_id 기준 UPSERT).</summary>
public class WordStatusDto
{
    /// <summary>
    /// StudentId and WordId form the upsert key named in the type comment; the remaining fields are
    /// the values stored for that pair.
    /// </summary>
    public int StudentId { get; set; }
    public int WordId { get; set; }
    public int MasteryLevel { get; set; }
    public string? NextReviewDate { get; set; }
    public int WrongCount { get; set; }
    public int CorrectStreak { get; set; }
    public string? FirstSeenDate { get; set; }
    public string? LastSeenDate { get; set; }
    public int TotalExposedCount { get; set; }
    public int InErrorPool { get; set; }
    public int ErrorWeight { get; set; }
    /// <summary>
    /// TestMastery is the only nullable int among the word status fields; NextReviewDate,
    /// FirstSeenDate and LastSeenDate are nullable strings.
    /// </summary>
    public int? TestMastery { get; set; }
    public int FinalExposed { get; set; }
}

public class GrammarLogDto
{
    public long LogId { get; set; }
    public long ResultId { get; set; }
    public int StudentId { get; set; }
    public int GrammarId { get; set; }
    public int ExamStep { get; set; }
    public int IsCorrect { get; set; }
    public string? StudentAnswer { get; set; }
    public string AnsweredAt { get; set; } = "";
}

public class SyntaxLogDto
{
    public long LogId { get; set; }
    public long ResultId { get; set; }
    public int StudentId { get; set; }
    public int SentenceId { get; set; }
    public string ListType { get; set; } = "";
    public int StepType { get; set; }
    public string TagCode { get; set; } = "";
    public int IsCorrect { get; set; }
    public double SyntaxScore { get; set; }
    /// <summary>
    /// Syntax logs keep three double scores next to the int IsCorrect flag, and each chunk repeats
    /// its own KorScore.
    /// </summary>
    public double KorScore { get; set; }
    public double SentenceScore { get; set; }
    public string AnsweredAt { get; set; } = "";
    /// <summary>
    /// Chunks starts as an empty list, so a syntax log with no chunk rows serializes as [] rather
    /// than null.
    /// </summary>
    public List<SyntaxLogChunkDto> Chunks { get; set; } = new();
}

public class SyntaxLogChunkDto
{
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

public class ReadingLogDto
{
    public long LogId { get; set; }
    /// <summary>
    /// StepType is a string here but an int in SyntaxLogDto.
    /// </summary>
    public string StepType { get; set; } = "";
    public int ItemId { get; set; }
    public string? StudentInput { get; set; }
    public int IsCorrect { get; set; }
    public double Score { get; set; }
    public string AnsweredAt { get; set; } = "";
    public List<ReadingLogChunkDto> Chunks { get; set; } = new();
}

public class ReadingLogChunkDto
{
    public int ChunkIdx { get; set; }
    public string? ChunkCode { get; set; }
    public string? StudentChunkWords { get; set; }
    /// <summary>
    /// ChunkCode and SyntaxCorrect are nullable in reading chunks, unlike the syntax chunk, so a
    /// reading chunk may carry no syntax grading.
    /// </summary>
    public int? SyntaxCorrect { get; set; }
    public string? StudentKorInput { get; set; }
    public int KorCorrect { get; set; }
    public double KorScore { get; set; }
    public string GradeStep { get; set; } = "";
    public string AnsweredAt { get; set; } = "";
}

public class SpeakingLogDto
{
    public long LogId { get; set; }
    public long ResultId { get; set; }
    public int StudentId { get; set; }
    public int SentenceId { get; set; }
    public string Step { get; set; } = "";
    public string? RecognizedText { get; set; }
    /// <summary>
    /// MatchRate, IsCorrect and both mastery values are nullable, so a speaking row can hold
    /// recognized text without any grading values.
    /// </summary>
    public int? MatchRate { get; set; }
    public int? IsCorrect { get; set; }
    public int? MasteryBefore { get; set; }
    public int? MasteryAfter { get; set; }
    public string AnsweredAt { get; set; } = "";
}

/// <summary>
/// The listening and writing logs have no LogId or ResultId fields, unlike the word, grammar,
/// syntax and speaking logs.
/// </summary>
public class ListeningTestLogDto
{
    public int StudentId { get; set; }
    public int ListId { get; set; }
    public int QueNo { get; set; }
    public int ExamStep { get; set; }
    public string? StudentAnswer { get; set; }
    public int IsCorrect { get; set; }
    public string AnsweredAt { get; set; } = "";
}

public class ListeningDictationLogDto
{
    public int StudentId { get; set; }
    public int SentenceId { get; set; }
    public string? StudentInput { get; set; }
    public int AttemptCount { get; set; }
    public int IsCorrect { get; set; }
    public string AnsweredAt { get; set; } = "";
}

public class WritingLogDto
{
    public int StudentId { get; set; }
    public int SentenceId { get; set; }
    public int ExamStep { get; set; }
    public string? StudentAnswer { get; set; }
    public int IsCorrect { get; set; }
    public int Score { get; set; }
    /// <summary>
    /// GradingSource is free text; these models fix no set of values for it.
    /// </summary>
    public string GradingSource { get; set; } = "";
    public string AnsweredAt { get; set; } = "";
}

public class WritingLogSpeakingDto
{
    public int StudentId { get; set; }
    public int SentenceId { get; set; }
    public int ExamStep { get; set; }
    /// <summary>
    /// The speaking part of writing keeps RecognizedText and a nullable MatchRate, but IsCorrect
    /// and Score are required ints.
    /// </summary>
    public string? RecognizedText { get; set; }
    public int? MatchRate { get; set; }
    public int IsCorrect { get; set; }
    public int Score { get; set; }
    public string AnsweredAt { get; set; } = "";
}
