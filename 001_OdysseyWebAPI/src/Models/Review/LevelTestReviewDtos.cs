/*
 * Teacher-side level-test review: a pending-list item, and a detail made of a header plus answer
 * logs that add question text and correct answer. It also has a request carrying an optional
 * confirmed level per phase.
 */
namespace Odyssey.WebAPI.Models.Review;

// The teacher client reads the final levels as int (an untaken phase is 0) and the times as
// DateTime, so they are typed that way here and go out as ISO 8601 whatever text was stored.

public class LevelTestPendingItemDto
{
    public int SubmissionId { get; set; }
    public string SubmissionCode { get; set; } = "";
    public string StudentName { get; set; } = "";
    public string Grade { get; set; } = "";
    /// <summary>
    /// CompletedAt is a DateTime here, although LevelTestSubmissionDto keeps it as a nullable
    /// string.
    /// </summary>
    public DateTime CompletedAt { get; set; }
    public int WordFinalLevel { get; set; }
    public int GrammarFinalLevel { get; set; }
    public int ReadingFinalLevel { get; set; }
}

public class LevelTestDetailHeaderDto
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

public class LevelTestDetailLogDto
{
    public string Phase { get; set; } = "";
    public int Level { get; set; }
    public int BatchNo { get; set; }
    public int QuestionId { get; set; }
    /// <summary>
    /// QuestionText and CorrectAnswer are nullable, so a log row may carry no question data.
    /// </summary>
    public string? QuestionText { get; set; }
    public string? CorrectAnswer { get; set; }
    public string? StudentAnswer { get; set; }
    public bool IsCorrect { get; set; }
    public int? TimeSpentSec { get; set; }
    public DateTime AnsweredAt { get; set; }
}

public class LevelTestDetailDto
{
    /// <summary>
    /// Header and Logs start as a new object and an empty list, so a detail built without them
    /// serializes as an empty header and [] rather than null.
    /// </summary>
    public LevelTestDetailHeaderDto Header { get; set; } = new();
    public List<LevelTestDetailLogDto> Logs { get; set; } = new();
}

public class LevelTestReviewRequestDto
{
    /// <summary>
    /// Each confirmed level is nullable, so a review request may confirm some phases and leave the
    /// others null.
    /// </summary>
    public int? WordConfirmedLevel { get; set; }
    public int? GrammarConfirmedLevel { get; set; }
    public int? ReadingConfirmedLevel { get; set; }
}
