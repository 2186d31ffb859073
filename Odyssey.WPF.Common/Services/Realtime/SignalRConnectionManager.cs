using Microsoft.AspNetCore.SignalR.Client;
using Odyssey.WPF.Common.Models.Realtime;

namespace Odyssey.WPF.Common.Services.Realtime;

/// <summary>미니서버 알림 허브 연결 하나를 소유한다.</summary>
public interface ISignalRConnectionManager
{
    /// <summary>
    /// 옵션의 학원·사용자로 허브에 연결한다. configure 는 연결 전에 수신 처리기를 다는 곳이다.
    /// 이미 연결되어 있으면 끊고 다시 연결한다.
    /// </summary>
    Task StartAsync(Action<HubConnection> configure);
    Task StopAsync();
}

public class SignalRConnectionManager : ISignalRConnectionManager
{
    /// <summary>미니서버 허브 경로. 쿼리 academyCode, userType, userCode 로 그룹에 들어간다.</summary>
    public const string HubPath = "/hubs/notifications";

    private readonly SignalRConnectionOptions _options;
    private HubConnection? _connection;

    public SignalRConnectionManager(SignalRConnectionOptions options) => _options = options;

    public async Task StartAsync(Action<HubConnection> configure)
    {
        await StopAsync();

        var query = $"academyCode={Uri.EscapeDataString(_options.AcademyCode)}" +
                    $"&userType={Uri.EscapeDataString(_options.UserType)}" +
                    $"&userCode={Uri.EscapeDataString(_options.UserCode)}";
        var connection = new HubConnectionBuilder()
            .WithUrl($"{_options.BaseUrl.TrimEnd('/')}{HubPath}?{query}")
            .WithAutomaticReconnect()
            .Build();
        configure(connection);

        await connection.StartAsync();
        _connection = connection;
    }

    public async Task StopAsync()
    {
        if (_connection is null) return;
        var connection = _connection;
        _connection = null;
        await connection.DisposeAsync();
    }
}
