using Microsoft.Extensions.Logging;
using Odyssey.WPF.Common.Models.Notification;
using Odyssey.WPF.Common.Services.App;
using Odyssey.WPF.Common.Services.Realtime;
using Odyssey.WPF.Teacher.Services.Audio;
using Odyssey.WPF.Teacher.Services.Network.ApiClients;

namespace Odyssey.WPF.Teacher.Services.Notifications;

/// <summary>
/// 통합 알림 센터 서비스 구현
///
/// - NotificationRealtimeClient(SignalR)를 구독해 수신 즉시 목록에 반영
/// - REST API로 초기 로딩, 읽음 처리, 삭제
/// - 완료 효과음 재생
/// </summary>
public class NotificationCenterService
{
    private readonly NotificationApiClient _apiClient;
    private readonly NotificationRealtimeClient _realtimeClient;
    private readonly AcademyContext _academyContext;
    private readonly ILogger<NotificationCenterService> _logger;
    private readonly ICompletionSoundService _completionSound;

    /// <summary>읽기 전 알림의 인메모리 상태 (REST 초기 load + SignalR 수신 + 읽음/삭제 시 갱신)</summary>
    private readonly List<NotificationItem> _items = new();

    /// <summary>
    /// _items 접근 직렬화 잠금.
    /// 삭제가 _ = DeleteAsync(...) fire-and-forget 이라 두 건이 연달아 호출되면
    /// 완료 순서가 UI 호출 순서와 달라질 수 있어 스냅샷·추가·삭제·읽음을 같은 잠금으로 보호
    /// </summary>
    private readonly object _lock = new();

    public NotificationCenterService(
        NotificationApiClient apiClient,
        NotificationRealtimeClient realtimeClient,
        AcademyContext academyContext,
        ILogger<NotificationCenterService> logger,
        ICompletionSoundService completionSound)
    {
        _apiClient = apiClient;
        _realtimeClient = realtimeClient;
        _academyContext = academyContext;
        _logger = logger;
        _completionSound = completionSound;
    }

    /// <summary>새 알림 수신</summary>
    public event Action<NotificationItem>? NotificationAdded;

    /// <summary>알림 제거 (삭제 후 UI 갱신)</summary>
    public event Action<int>? NotificationRemoved;

    /// <summary>읽음 처리 (UI 갱신)</summary>
    public event Action<int>? NotificationMarkedAsRead;

    /// <summary>
    /// 초기 REST 로딩 완료 시 발행
    /// — 구독 측이 스냅샷을 다시 읽도록 하는 신호
    /// </summary>
    public event Action? NotificationsReloaded;

    /// <summary>
    /// 현재 알림 목록의 스냅샷(복사본) — lock 하에서 생성해 외부가 안전하게 순회 가능
    /// </summary>
    public List<NotificationItem> GetSnapshot()
    {
        lock (_lock)
        {
            return _items.ToList();
        }
    }

    /// <summary>현재 읽지 않은 알림 개수</summary>
    public int UnreadCount
    {
        get
        {
            lock (_lock)
            {
                return _items.Count(x => !x.IsRead);
            }
        }
    }

    /// <summary>
    /// 서비스 초기화 및 실시간 수신 시작
    /// </summary>
    public async Task StartAsync(string teacherCode)
    {
        // 실시간 수신 이벤트 구독
        _realtimeClient.NotificationReceived += OnNotificationReceived;
        // The handler is subscribed before StartAsync, so no message that arrives during the
        // connect is missed.
        await _realtimeClient.StartAsync();

        try
        {
            // 초기 데이터 로딩 (미읽음만, 최대 50건)
            string academyCode = _academyContext.Code;
            var items = await _apiClient.GetPendingAsync(
                academyCode,
                userType: "teacher",
                userCode: teacherCode,
                isRead: false,
                limit: 50);

            // Under the lock the REST result replaces the items it holds; an item pushed in real
            // time while the load ran and missing from the result stays ahead of it.
            lock (_lock)
            {
                _items.RemoveAll(x => items.Any(i => i.NotificationId == x.NotificationId));
                foreach (var item in items)
                {
                    _items.Add(item);
                }
            }

            // 데이터 로딩 완료 알림 (목록 반영 직후)
            NotificationsReloaded?.Invoke();
        }
        catch (Exception ex)
        {
            // 초기 로딩 실패해도 마비되지 않도록 (SignalR은 이미 시작됨)
            _logger.LogError(ex, "[NotificationCenterService.StartAsync] REST 초기 로딩 실패 — SignalR 만으로 동작 계속");
        }
    }

    /// <summary>
    /// 리소스 정리 및 실시간 수신 중단
    /// </summary>
    public async Task StopAsync()
    {
        // The handler is removed before stopping, so a late message cannot re-add an item after
        // the Clear below.
        _realtimeClient.NotificationReceived -= OnNotificationReceived;
        await _realtimeClient.StopAsync();

        lock (_lock)
        {
            _items.Clear();
        }
    }

    /// <summary>
    /// 알림 읽음 처리 (REST)
    /// </summary>
    public async Task MarkAsReadAsync(int notificationId)
    {
        bool changed = false;
        // 낙관적 갱신을 lock 안으로 포함 — 삭제와 겹칠 때 가짜 읽음 상태 도는 창 제거
        lock (_lock)
        {
            // An unknown id or an item already read leaves changed false, so the read event fires
            // only once per item.
            var item = _items.FirstOrDefault(x => x.NotificationId == notificationId);
            if (item is not null && !item.IsRead)
            {
                item.IsRead = true;
                // ISO 8601("o") — 다른 날짜 기록과 형식 통일
                item.ReadAt = DateTime.Now.ToString("o");
                changed = true;
            }
        }

        if (changed)
        {
            // The event is raised outside the lock, so subscribers that call GetSnapshot or
            // UnreadCount do not block on the lock.
            NotificationMarkedAsRead?.Invoke(notificationId);
        }

        // The server call runs after the local change; a failure is only logged and is not rolled
        // back.
        try
        {
            await _apiClient.MarkAsReadAsync(notificationId);
        }
        catch (Exception ex)
        {
            // 읽음 처리 실패해도 메모리는 갱신 (재시작 시 회복)
            _logger.LogError(ex, "[NotificationCenterService.MarkAsReadAsync] REST 실패 id={Id} — 메모리는 갱신됨, 재시작 시 서버 상태로 회복", notificationId);
        }
    }

    /// <summary>
    /// 알림 강제 삭제 (REST)
    /// </summary>
    public async Task DeleteAsync(int notificationId)
    {
        bool changed = false;
        lock (_lock)
        {
            // A second delete of the same id finds nothing here and raises no event, but the
            // server delete is still sent.
            var index = _items.FindIndex(x => x.NotificationId == notificationId);
            if (index >= 0)
            {
                _items.RemoveAt(index);
                changed = true;
            }
        }

        if (changed)
        {
            NotificationRemoved?.Invoke(notificationId);
        }

        // 서버에 강제 삭제
        try
        {
            // The item is already gone from memory, so a failure here leaves the client and server
            // out of step until the next load.
            await _apiClient.DeleteAsync(notificationId);
        }
        catch (Exception ex)
        {
            // 강제 삭제 실패해도 메모리는 제거 (재시작 시 서버 상태로 복원)
            _logger.LogError(ex, "[NotificationCenterService.DeleteAsync] REST 실패 id={Id} — 메모리는 제거됨, 재시작 시 서버 상태로 복원", notificationId);
        }
    }

    /// <summary>
    /// 실시간 수신 핸들러
    /// </summary>
    private void OnNotificationReceived(NotificationItem item)
    {
        bool isNew = false;
        lock (_lock)
        {
            // NotificationId 중복 수신 방지
            if (!_items.Any(x => x.NotificationId == item.NotificationId))
            {
                // Newest first: a real-time item goes to index 0 so the list stays in reverse
                // arrival order.
                _items.Insert(0, item);
                isNew = true;
            }
        }

        if (isNew)
        {
            // The event and the sound run outside the lock and only for a new id, so a duplicate
            // push gives no second sound.
            NotificationAdded?.Invoke(item);
            // 단일 중앙 재생
            _completionSound.PlayComplete();
        }
    }
}
