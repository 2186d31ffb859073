/*
 * Upload shapes for one finished session per module, each with its scores and nested answer logs;
 * word, grammar and syntax results also carry status or mastery rows. Step, score and count fields
 * differ by module. Listening splits test logs from dictation logs, and writing splits written
 * logs from spoken logs.
 */
using Odyssey.WebAPI.Models.Log;
using Odyssey.WebAPI.Models.Mastery;

namespace Odyssey.WebAPI.Models.Result;

public class WordResultDto
{
    public int StudentId { get; set; }
    public int Level { get; set; }
    public int UnitNo { get; set; }
    public int TotalCount { get; set; }
    public int CorrectCount { get; set; }
    public int ScoreFinal { get; set; }
    public int ScoreFirst { get; set; }
    public string SessionType { get; set; } = "";
    /// <summary>
    /// CompletedAt is nullable for the word, listening and writing results. It is a required
    /// string, defaulting to empty, for the grammar, syntax, reading and speaking results.
    /// </summary>
    public string? CompletedAt { get; set; }
    /// <summary>
    /// Inning stays 1 when a request omits it, because JSON binding keeps the initializer value.
    /// </summary>
    public int Inning { get; set; } = 1;
    /// <summary>
    /// Logs and Statuses are nullable lists, so a client may send a result with either one missing;
    /// code reading them has to handle null.
    /// </summary>
    public List<WordLogDto>? Logs { get; set; }
    public List<WordStatusDto>? Statuses { get; set; }
}

public class GrammarResultDto
{
    public int StudentId { get; set; }
    public int UnitNo { get; set; }
    public int ScoreFirst { get; set; }
    public int ScoreFinal { get; set; }
    public int TotalCount { get; set; }
    public int CorrectCount { get; set; }
    public string CompletedAt { get; set; } = "";
    public List<GrammarLogDto>? Logs { get; set; }
    public List<TagMasteryDto>? Masteries { get; set; }
}

public class SyntaxResultDto
{
    public int StudentId { get; set; }
    public int UnitNo { get; set; }
    public int ScoreFirst { get; set; }
    public int ScoreFinal { get; set; }
    public int? ScoreReview { get; set; }
    public int TotalCount { get; set; }
    public int CorrectCount { get; set; }
    public string CompletedAt { get; set; } = "";
    public List<SyntaxLogDto>? Logs { get; set; }
    public List<TagMasteryDto>? Masteries { get; set; }
}

public class ReadingResultDto
{
    public int StudentId { get; set; }
    public int CourseId { get; set; }
    public int UnitNo { get; set; }
    /// <summary>
    /// Reading mixes nullable step scores with Step2Passed, which is a pass flag rather than a
    /// score, and ScoreFinal itself may be null.
    /// </summary>
    public int? Step1Score { get; set; }
    public int? Step2Passed { get; set; }
    public int? Step3Score { get; set; }
    public int? Step4Score { get; set; }
    public int? Step5Score { get; set; }
    public int? Step6Score { get; set; }
    public int? ScoreFinal { get; set; }
    public string CompletedAt { get; set; } = "";
    public List<ReadingLogDto>? Logs { get; set; }
}

public class SpeakingResultDto
{
    public int StudentId { get; set; }
    public int UnitNo { get; set; }
    public int Level { get; set; }
    /// <summary>
    /// IsTestMode is an int flag. Speaking counts steps 1 and 2 separately and tracks step 3 as a
    /// total and a correct count.
    /// </summary>
    public int IsTestMode { get; set; }
    public int Step1Count { get; set; }
    public int Step2Count { get; set; }
    public int Step3Total { get; set; }
    public int Step3Correct { get; set; }
    public int ScoreFinal { get; set; }
    public int MasteryUpCount { get; set; }
    public string StartedAt { get; set; } = "";
    public string CompletedAt { get; set; } = "";
    public List<SpeakingLogDto>? Logs { get; set; }
}

public class ListeningResultDto
{
    public int StudentId { get; set; }
    public int UnitNo { get; set; }
    /// <summary>
    /// Listening and writing record each step only as an int pass flag, and their first and final
    /// scores are nullable.
    /// </summary>
    public int Step1Passed { get; set; }
    public int Step2Passed { get; set; }
    public int Step3Passed { get; set; }
    public int? ScoreFirst { get; set; }
    public int? ScoreFinal { get; set; }
    public int TotalCount { get; set; }
    public int CorrectCount { get; set; }
    public string StartedAt { get; set; } = "";
    public string? CompletedAt { get; set; }
    public List<ListeningTestLogDto>? TestLogs { get; set; }
    public List<ListeningDictationLogDto>? DictationLogs { get; set; }
}

public class WritingResultDto
{
    public int StudentId { get; set; }
    public int UnitNo { get; set; }
    public int Step1Passed { get; set; }
    public int Step2Passed { get; set; }
    public int Step3Passed { get; set; }
    /// <summary>
    /// Writing keeps separate first and final scores and separate counts for its written and spoken
    /// parts.
    /// </summary>
    public int? WriteScoreFirst { get; set; }
    public int? WriteScoreFinal { get; set; }
    public int? SpeakScoreFirst { get; set; }
    public int? SpeakScoreFinal { get; set; }
    public int WriteTotalCount { get; set; }
    public int WriteCorrectCount { get; set; }
    public int SpeakTotalCount { get; set; }
    public int SpeakCorrectCount { get; set; }
    public string StartedAt { get; set; } = "";
    public string? CompletedAt { get; set; }
    public List<WritingLogDto>? WriteLogs { get; set; }
    public List<WritingLogSpeakingDto>? SpeakLogs { get; set; }
}
