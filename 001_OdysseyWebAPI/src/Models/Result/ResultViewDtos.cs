/*
 * Read-side result rows: a live row combining modules, an attention row with a Reason text, and
 * per-student word, grammar and syntax results. The syntax view extends the grammar view with a
 * nullable review score.
 */
namespace Odyssey.WebAPI.Models.Result;

/// <summary>7개 모듈 결과 통합 행 (실시간 결과 패널).</summary>
public class LiveResultDto
{
    public long ResultId { get; set; }
    public int StudentId { get; set; }
    /// <summary>
    /// StudentName, ClassId and ClassName are nullable, so a live row can exist without student or
    /// class details.
    /// </summary>
    public string? StudentName { get; set; }
    public string Module { get; set; } = "";
    public int Level { get; set; }
    public int UnitNo { get; set; }
    public int ScoreFirst { get; set; }
    public int ScoreFinal { get; set; }
    public int TotalCount { get; set; }
    public int CorrectCount { get; set; }
    public string SessionType { get; set; } = "";
    public string? CompletedAt { get; set; }
    public int? ClassId { get; set; }
    public string? ClassName { get; set; }
}

public class AttentionStudentDto
{
    public int StudentId { get; set; }
    public string StudentName { get; set; } = "";
    public int RecentScore { get; set; }
    public string? LastCompletedAt { get; set; }
    public string Reason { get; set; } = "";
}

public class StudentWordResultDto
{
    public long ResultId { get; set; }
    public int StudentId { get; set; }
    public string Module { get; set; } = "";
    public int Level { get; set; }
    public int UnitNo { get; set; }
    public int ScoreFirst { get; set; }
    public int ScoreFinal { get; set; }
    public int TotalCount { get; set; }
    public int CorrectCount { get; set; }
    public string SessionType { get; set; } = "";
    public string? CompletedAt { get; set; }
}

public class StudentGrammarResultDto
{
    public long ResultId { get; set; }
    public int StudentId { get; set; }
    public string Module { get; set; } = "";
    /// <summary>
    /// The grammar view has no Level or SessionType, unlike the word view.
    /// </summary>
    public int UnitNo { get; set; }
    public int ScoreFirst { get; set; }
    public int ScoreFinal { get; set; }
    public int TotalCount { get; set; }
    public int CorrectCount { get; set; }
    public string? CompletedAt { get; set; }
}

public class StudentSyntaxResultDto : StudentGrammarResultDto
{
    /// <summary>
    /// ScoreReview is nullable, and it is the only field the syntax view adds to the grammar view.
    /// </summary>
    public int? ScoreReview { get; set; }
}
