/*
 * Plain data rows shared across the app: students, classes, academy settings, teachers, students
 * flagged for attention and the study position per module. The word module also has its own, more
 * detailed position row.
 */
namespace Odyssey.WPF.Common.Models.Domain;

public class StudentInfo
{
    public int StudentId { get; set; }
    public string AcademyCode { get; set; } = "";
    public string StudentCode { get; set; } = "";
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public bool OrientationCompleted { get; set; }
    public int ClassId { get; set; }
}

public class ClassInfo
{
    public int ClassId { get; set; }
    public string AcademyCode { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>요일 숫자 문자열 (1=월 ~ 7=일), 예: "135".</summary>
    public string ScheduleDays { get; set; } = "";
    /// <summary>미배정 반.</summary>
    public bool IsSystem { get; set; }
    /// <summary>
    /// Kept as a string, like the other timestamps in these rows, and not parsed here.
    /// </summary>
    public string CreatedAt { get; set; } = "";
    public int SortOrder { get; set; }
}

public class AcademyInfo
{
    public string AcademyCode { get; set; } = "";
    public string AcademyName { get; set; } = "";
    public string? MiniServerIp { get; set; }
    public string? MiniServerSecret { get; set; }
    public string? BackupTime { get; set; }
    public int DailyWordCount { get; set; }
    public int AttentionScoreThreshold { get; set; }
    public int WeeklyClassCount { get; set; }
}

/// <summary>로컬 Data DB 의 선생님 행 (미니서버 DATA_TEACHER_INFO 와 같은 모양).</summary>
public class TeacherInfo
{
    public int TeacherId { get; set; }
    public string AcademyCode { get; set; } = "";
    public string TeacherCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "teacher";
    public string? AuthToken { get; set; }
    public string? TokenExpiresAt { get; set; }
    public bool OrientationCompleted { get; set; }
    public bool IsActive { get; set; }
}

public class AttentionStudent
{
    public int StudentId { get; set; }
    public string StudentName { get; set; } = "";
    public int RecentScore { get; set; }
    public string LastCompletedAt { get; set; } = "";
    public string Reason { get; set; } = "";
}

public class UserLocSummary
{
    public long LocId { get; set; }
    /// <summary>
    /// The progress tab picks the entry whose ModuleName is exactly "WORD", falling back to the
    /// first entry.
    /// </summary>
    public string ModuleName { get; set; } = "";
    public int CurrentLevel { get; set; }
    public int CurrentWordNo { get; set; }
    public string? StudyPhase { get; set; }
    public string? PrepStartDate { get; set; }
    public string? UpdatedAt { get; set; }
}

/// <summary>
/// Unlike UserLocSummary, StudyPhase defaults to "daily" and PrepStartDate is a DateTime rather
/// than a string.
/// </summary>
public class WordUserLoc
{
    public long LocId { get; set; }
    public int StudentId { get; set; }
    public int CurrentLevel { get; set; }
    public int CurrentWordNo { get; set; }
    public int DailyWordCount { get; set; }
    public string StudyPhase { get; set; } = "daily";
    public DateTime? PrepStartDate { get; set; }
}
