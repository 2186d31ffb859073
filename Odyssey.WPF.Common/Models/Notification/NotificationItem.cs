namespace Odyssey.WPF.Common.Models.Notification;

/// <summary>미니서버 알림 한 건 (GET /api/notifications 와 SignalR ReceiveNotification 이 같은 모양).</summary>
public class NotificationItem
{
    public int NotificationId { get; set; }
    public string AcademyCode { get; set; } = "";
    public string TargetUserType { get; set; } = "";
    public string? TargetUserCode { get; set; }
    /// <summary>예: LEVEL_TEST_COMPLETED</summary>
    public string Type { get; set; } = "";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>JSON 문자열, 예: {"submissionId":5}</summary>
    public string? Payload { get; set; }
    public bool IsRead { get; set; }
    public string CreatedAt { get; set; } = "";
    public string? ReadAt { get; set; }
}
