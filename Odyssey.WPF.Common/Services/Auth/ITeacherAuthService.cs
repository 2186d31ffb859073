using Odyssey.WPF.Common.Models.Domain;

namespace Odyssey.WPF.Common.Services.Auth;

public interface ITeacherAuthService
{
    Task<TeacherLoginResult> LoginAsync(string teacherCode);
    Task LogoutAsync();
}

public class TeacherLoginResult
{
    /// <summary>
    /// With private init, only Ok and Fail can create a result.
    /// </summary>
    public bool Success { get; private init; }
    public string? ErrorMessage { get; private init; }
    /// <summary>
    /// On failure this is an empty TeacherInfo, never null. Check Success before using it.
    /// </summary>
    public TeacherInfo Teacher { get; private init; } = new();

    public static TeacherLoginResult Ok(TeacherInfo teacher) => new() { Success = true, Teacher = teacher };

    /// <summary>
    /// Success stays false by default.
    /// </summary>
    public static TeacherLoginResult Fail(string message) => new() { ErrorMessage = message };
}
