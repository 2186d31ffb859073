/*
 * Per-question answer logs for grammar and listening exams. Each row points at its result by
 * ResultId and records the step, the answer and whether it was correct.
 */
namespace Odyssey.WPF.Common.Models.Exam;

/// <summary>문법 시험 문항 한 건의 풀이 로그.</summary>
public class GrammarLogEntry
{
    public long LogId { get; set; }
    public long ResultId { get; set; }
    public int GrammarId { get; set; }
    public int ExamStep { get; set; }
    public bool IsCorrect { get; set; }
    public string StudentAnswer { get; set; } = "";
    public string AnsweredAt { get; set; } = "";
}

/// <summary>듣기 시험 문항 한 건의 풀이 로그.</summary>
public class ListeningLogEntry
{
    public long LogId { get; set; }
    public long ResultId { get; set; }
    public int StudentId { get; set; }
    public int ListId { get; set; }
    public int QueNo { get; set; }
    public int ExamStep { get; set; }
    /// <summary>
    /// Nullable here, while the grammar log's answer defaults to empty, so readers of listening
    /// logs must handle a missing answer.
    /// </summary>
    public string? StudentAnswer { get; set; }
    public bool IsCorrect { get; set; }
    public string AnsweredAt { get; set; } = "";
}
