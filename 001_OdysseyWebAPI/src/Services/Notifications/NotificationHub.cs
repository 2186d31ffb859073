using Microsoft.AspNetCore.SignalR;

namespace Odyssey.WebAPI.Services.Notifications;

/// <summary>
/// 알림 푸시 허브 (/hubs/notifications). 연결은 쿼리스트링 academyCode, userType, userCode 로
/// 자기 그룹에 들어간다: academy_{code}, academy_{code}_{type}, academy_{code}_{type}_{userCode}.
/// 클라이언트 메서드는 ReceiveNotification(NotificationItemDto).
/// </summary>
public class NotificationHub : Hub
{
    public const string Path = "/hubs/notifications";
    public const string ClientMethod = "ReceiveNotification";

    /// <summary>academy_{code}[_{userType}[_{userCode}]] — the hub joins these, NotificationService sends to one.</summary>
    public static string GroupName(params string[] parts) => "academy_" + string.Join("_", parts);

    public override async Task OnConnectedAsync()
    {
        var query = Context.GetHttpContext()?.Request.Query;
        string academyCode = query?["academyCode"].ToString() ?? "";
        string userType = query?["userType"].ToString() ?? "";
        string userCode = query?["userCode"].ToString() ?? "";

        if (!string.IsNullOrWhiteSpace(academyCode))
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, GroupName(academyCode));
            if (!string.IsNullOrWhiteSpace(userType))
            {
                await Groups.AddToGroupAsync(Context.ConnectionId, GroupName(academyCode, userType));
                if (!string.IsNullOrWhiteSpace(userCode))
                    await Groups.AddToGroupAsync(Context.ConnectionId, GroupName(academyCode, userType, userCode));
            }
        }

        await base.OnConnectedAsync();
    }
}
