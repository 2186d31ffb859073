using Microsoft.AspNetCore.SignalR.Client;
using Odyssey.WPF.Common.Models.Notification;

namespace Odyssey.WPF.Common.Services.Realtime;

/// <summary>
/// 미니서버가 푸시하는 알림(ReceiveNotification)을 받는다. NotificationReceived 는 UI 스레드가 아닌
/// 곳에서 올 수 있다.
/// </summary>
public class NotificationRealtimeClient
{
    public const string ReceiveMethod = "ReceiveNotification";

    private readonly ISignalRConnectionManager _connectionManager;

    public NotificationRealtimeClient(ISignalRConnectionManager connectionManager) =>
        _connectionManager = connectionManager;

    public event Action<NotificationItem>? NotificationReceived;

    /// <summary>연결 옵션(학원·사용자 코드)은 이 호출 시점의 값을 쓴다.</summary>
    public Task StartAsync() =>
        _connectionManager.StartAsync(connection =>
            connection.On<NotificationItem>(ReceiveMethod, item => NotificationReceived?.Invoke(item)));

    public Task StopAsync() => _connectionManager.StopAsync();
}
