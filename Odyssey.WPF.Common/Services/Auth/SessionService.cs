namespace Odyssey.WPF.Common.Services.Auth;

/// <summary>현재 로그인한 사용자 (코드, 유형, 표시 이름).</summary>
public class SessionService
{
    /// <summary>
    /// The login state depends only on UserCode. Login always sets it to a non-null value, and
    /// Logout clears it.
    /// </summary>
    public bool IsLoggedIn => UserCode is not null;
    public string? UserCode { get; private set; }
    public string? UserType { get; private set; }
    public string? DisplayName { get; private set; }

    public void Login(string userCode, string userType, string? displayName)
    {
        // Any earlier session is overwritten without a check.
        UserCode = userCode;
        UserType = userType;
        DisplayName = displayName;
    }

    public void Logout()
    {
        UserCode = null;
        UserType = null;
        DisplayName = null;
    }
}
