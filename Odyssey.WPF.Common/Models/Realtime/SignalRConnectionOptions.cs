namespace Odyssey.WPF.Common.Models.Realtime;

/// <summary>
/// 미니서버 알림 허브 연결 정보. 로그인 때 AcademyCode / UserCode 가 채워진 뒤 연결한다.
/// </summary>
public class SignalRConnectionOptions
{
    public string BaseUrl { get; set; } = "";
    public string AcademyCode { get; set; } = "";
    /// <summary>teacher | student</summary>
    public string UserType { get; set; } = "";
    public string UserCode { get; set; } = "";
}
