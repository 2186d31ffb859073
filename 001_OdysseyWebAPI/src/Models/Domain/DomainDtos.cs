/*
 * Plain data shapes for an academy, a class with its StudentCount, a teacher and a
 * teacher-creation request; none of them holds logic.
 */
namespace Odyssey.WebAPI.Models.Domain;

public class AcademyDto
{
    public string AcademyCode { get; set; } = "";
    public string AcademyName { get; set; } = "";
    public string? MiniServerIp { get; set; }
    public string? MiniServerSecret { get; set; }
    public int DailyWordCount { get; set; }
    public string? BackupTime { get; set; }
    public int AttentionScoreThreshold { get; set; }
    public int WeeklyClassCount { get; set; }
}

public class ClassDto
{
    public int ClassId { get; set; }
    public string AcademyCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string ScheduleDays { get; set; } = "";
    public int IsSystem { get; set; }
    public string CreatedAt { get; set; } = "";
    public int SortOrder { get; set; }
    public int StudentCount { get; set; }
}

public class TeacherDto
{
    public int TeacherId { get; set; }
    public string AcademyCode { get; set; } = "";
    public string TeacherCode { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Role is free text; JwtAuthMiddleware copies a teacher's stored role into
    /// HttpContext.Items["CallerRole"].
    /// </summary>
    public string Role { get; set; } = "";
    public bool OrientationCompleted { get; set; }
    public bool IsActive { get; set; }
}

public class TeacherCreateDto
{
    public string AcademyCode { get; set; } = "";
    public string TeacherCode { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Role is nullable here, unlike TeacherDto.Role, so a creation request may leave it out.
    /// </summary>
    public string? Role { get; set; }
}
