/*
 * Notification request and stored-item shapes, plus level-test submission data.
 * NotificationService copies a create request into an item, stamps CreatedAt, sets IsRead to false
 * and fills NotificationId from the insert.
 */
namespace Odyssey.WebAPI.Models.Notification;

public class NotificationCreateRequestDto
{
    /// <summary>
    /// AcademyCode starts every hub group name the notification is sent to. It must match the
    /// academyCode query value clients pass when connecting, or no connection receives the push.
    /// </summary>
    public string AcademyCode { get; set; } = "";
    /// <summary>teacher | all</summary>
    public string TargetUserType { get; set; } = "";
    /// <summary>null 이면 해당 유형 전원.</summary>
    public string? TargetUserCode { get; set; }
    public string Type { get; set; } = "";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>JSON 문자열 (예: {"submissionId":5}).</summary>
    public string? Payload { get; set; }
}

public class NotificationItemDto
{
    public int NotificationId { get; set; }
    public string AcademyCode { get; set; } = "";
    public string TargetUserType { get; set; } = "";
    public string? TargetUserCode { get; set; }
    public string Type { get; set; } = "";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public string? Payload { get; set; }
    /// <summary>
    /// IsRead is a bool here, while the insert always writes 0 to is_read.
    /// </summary>
    public bool IsRead { get; set; }
    public string CreatedAt { get; set; } = "";
    public string? ReadAt { get; set; }
}

public class LevelTestSubmissionDto
{
    public string AcademyCode { get; set; } = "";
    public string SubmissionCode { get; set; } = "";
    public string StudentName { get; set; } = "";
    public string Grade { get; set; } = "";
    public string StudyPeriod { get; set; } = "";
    public string SelfLevel { get; set; } = "";
    public int StartLevel { get; set; }
    /// <summary>
    /// Final levels are nullable per phase, so a submission can report only the phases that were
    /// taken.
    /// </summary>
    public int? WordFinalLevel { get; set; }
    public int? GrammarFinalLevel { get; set; }
    public int? ReadingFinalLevel { get; set; }
    public string StartedAt { get; set; } = "";
    public string? CompletedAt { get; set; }
    /// <summary>
    /// Logs is nullable, so a submission may arrive without its answers.
    /// </summary>
    public List<LevelTestLogDto>? Logs { get; set; }
}

public class LevelTestLogDto
{
    /// <summary>WORD | GRAMMAR | READING</summary>
    public string Phase { get; set; } = "";
    public int Level { get; set; }
    public int BatchNo { get; set; }
    public int QuestionId { get; set; }
    public string? StudentAnswer { get; set; }
    public bool IsCorrect { get; set; }
    public int? TimeSpentSec { get; set; }
    public string AnsweredAt { get; set; } = "";
}
