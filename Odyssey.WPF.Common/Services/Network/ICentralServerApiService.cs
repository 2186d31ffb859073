namespace Odyssey.WPF.Common.Services.Network;

/// <summary>
/// 본사 서버 클라이언트 (활성화, 학생 코드 발급, 앱·콘텐츠 버전). 기준 주소는 appsettings 의
/// CentralServerBaseUrl. 닿지 않으면 null (또는 Offline) 을 돌려준다.
/// </summary>
public interface ICentralServerApiService
{
    Task<ActivationResult?> ActivateAsync(string code, string appType, string fingerprint, bool forceReplace);
    Task<IssueStudentCodeResult> IssueStudentCodeAsync(string teacherCode, string fingerprint, string studentName);
    Task<AppVersionInfo?> GetAppVersionAsync(string appType);
    Task<int?> GetContentVersionAsync();
    /// <returns>targetPath 에 다 받았으면 true.</returns>
    Task<bool> DownloadContentAsync(string targetPath);
}

/// <summary>
/// Status: activated | already_active | replace_required | invalid_code | consumed | revoked |
/// academy_inactive | type_mismatch. 그 밖의 값이면 Message 를 보여준다.
/// </summary>
public class ActivationResult
{
    public string Status { get; set; } = "";
    public int? AcademyId { get; set; }
    public string? AcademyName { get; set; }
    public string? Message { get; set; }
}

public enum IssueStudentCodeStatus
{
    Success,
    /// <summary>이 선생님·기기에는 발급 권한이 없다.</summary>
    NotAllowed,
    Offline,
    Failed
}

public class IssueStudentCodeResult
{
    public IssueStudentCodeStatus Status { get; set; }
    public string? Code { get; set; }
}

public class AppVersionInfo
{
    public string? LatestVersion { get; set; }
    public string? MinimumVersion { get; set; }
}
