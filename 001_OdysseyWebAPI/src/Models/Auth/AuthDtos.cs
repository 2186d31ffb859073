/*
 * Request and response shapes for student and teacher login. A student reply carries a
 * UserLocSyncDto per module in UserLocs, while a teacher reply carries Role and IsActive instead.
 * Both replies return AuthToken with TokenExpiresAt.
 */
namespace Odyssey.WebAPI.Models.Auth;

public class AuthLoginRequestDto
{
    public string? StudentCode { get; set; }
}

public class AuthLoginResponseDto
{
    public int StudentId { get; set; }
    public string AcademyCode { get; set; } = "";
    public string StudentCode { get; set; } = "";
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public bool OrientationCompleted { get; set; }
    /// <summary>
    /// JwtAuthMiddleware reads this token back from an "Authorization: Bearer" header and matches
    /// it against the stored auth_token. It accepts the token only while token_expires_at, compared
    /// as text, is later than the current UTC time in round-trip "o" format.
    /// </summary>
    public string AuthToken { get; set; } = "";
    public string TokenExpiresAt { get; set; } = "";
    public List<UserLocSyncDto> UserLocs { get; set; } = new();
}

public class UserLocSyncDto
{
    public string ModuleName { get; set; } = "";
    public int CurrentLevel { get; set; }
    public int CurrentUnitId { get; set; }
    public int CurrentWordNo { get; set; }
    public int DailyWordCount { get; set; }
    public string? StudyPhase { get; set; }
    public int IsStudy { get; set; }
    public string? ScheduleDays { get; set; }
    public int IsHomework { get; set; }
    public int Pace { get; set; }
}

public class TeacherAuthLoginRequestDto
{
    public string? TeacherCode { get; set; }
}

public class TeacherAuthLoginResponseDto
{
    public int TeacherId { get; set; }
    public string AcademyCode { get; set; } = "";
    public string TeacherCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public bool OrientationCompleted { get; set; }
    public bool IsActive { get; set; }
    public string AuthToken { get; set; } = "";
    public string TokenExpiresAt { get; set; } = "";
}
