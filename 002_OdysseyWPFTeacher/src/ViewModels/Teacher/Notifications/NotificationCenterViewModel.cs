/*
 * Mirrors the notification list held by NotificationCenterService into a bindable collection for
 * the left panel's notification centre. The service is never read directly by the view: its add,
 * remove, mark-read and reload events each marshal onto the UI thread and patch Items, then
 * refresh the unread count and empty flag. Commands only call the service and wait for its events
 * to change the list, except that clicking a level-test completion item parses a submission id
 * from its JSON payload and opens a modal review dialog.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Odyssey.WPF.Common.Models.Notification;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Teacher.Services.Notifications;
using Odyssey.WPF.Teacher.ViewModels.Teacher.LevelTest;
using Odyssey.WPF.Teacher.Views.Teacher.LevelTest;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Notifications;

/// <summary>
/// 좌측 패널 하단 알림 센터 VM.
/// </summary>
public class NotificationCenterViewModel : BaseViewModel
{
    private readonly NotificationCenterService _service;
    private readonly ILogger<NotificationCenterViewModel> _logger;
    // LevelTestReviewDialogViewModel 는 AddTransient 등록 (DI singleton 아님) — root
    //   ServiceProvider 를 전송받아 open 시점에 새 인스턴스 획득.
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Newest first: added items are inserted at index 0, and a reload replaces the whole contents
    /// with the service snapshot.
    /// </summary>
    public ObservableCollection<NotificationItem> Items { get; } = new();

    private int _unreadCount;
    public int UnreadCount
    {
        get => _unreadCount;
        private set => SetProperty(ref _unreadCount, value);
    }

    public bool HasUnread => UnreadCount > 0;

    public bool IsEmpty => Items.Count == 0;

    private bool _isExpanded;
    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public RelayCommand ToggleExpandedCommand { get; }
    public RelayCommand<NotificationItem> ItemClickedCommand { get; }
    public RelayCommand<NotificationItem> DeleteCommand { get; }

    public NotificationCenterViewModel(
        NotificationCenterService service,
        ILogger<NotificationCenterViewModel> logger,
        IServiceProvider serviceProvider)
    {
        _service = service;
        _logger = logger;
        _serviceProvider = serviceProvider;

        ToggleExpandedCommand = new RelayCommand(() => { IsExpanded = !IsExpanded; });

        // This command never edits Items itself; the read flag changes in the list only when the
        // service raises NotificationMarkedAsRead.
        ItemClickedCommand = new RelayCommand<NotificationItem>(async item =>
        {
            if (item == null) return;
            if (!item.IsRead)
            {
                await _service.MarkAsReadAsync(item.NotificationId);
            }

            // 알림 클릭 → 결과보기 다이얼로그 오픈.
            if (item.Type == "LEVEL_TEST_COMPLETED")
            {
                OpenLevelTestReviewDialog(item);
            }

            // Runs after any click, and after the modal dialog has closed, because ShowDialog
            // blocks until then.
            IsExpanded = false;
        });

        DeleteCommand = new RelayCommand<NotificationItem>(async item =>
        {
            if (item == null) return;
            // Removal from Items happens only through the NotificationRemoved event, so a failed
            // delete leaves the row visible.
            await _service.DeleteAsync(item.NotificationId);
        });

        // Handlers are attached before the first snapshot is taken, so later changes arrive as
        // events on top of the initial fill below.
        _service.NotificationAdded += OnNotificationAdded;
        _service.NotificationRemoved += OnNotificationRemoved;
        _service.NotificationMarkedAsRead += OnNotificationMarkedAsRead;
        _service.NotificationsReloaded += OnNotificationsReloaded;

        OnNotificationsReloaded();
    }

    private void OnNotificationAdded(NotificationItem item)
    {
        // 이벤트는 백그라운드 스레드에서 들어올 수 있으므로 Dispatcher 로 마샬링.
        InvokeOnUi(() =>
        {
            Items.Insert(0, item);
            RefreshDerivedProperties();
        });
    }

    private void OnNotificationRemoved(int notificationId)
    {
        InvokeOnUi(() =>
        {
            // An id not in the list is ignored and leaves the derived properties untouched.
            var found = Items.FirstOrDefault(x => x.NotificationId == notificationId);
            if (found != null)
            {
                Items.Remove(found);
                RefreshDerivedProperties();
            }
        });
    }

    private void OnNotificationMarkedAsRead(int notificationId)
    {
        InvokeOnUi(() =>
        {
            var found = Items.FirstOrDefault(x => x.NotificationId == notificationId);
            if (found != null)
            {
                // The index is kept so the row goes back to the same position instead of moving to
                // the top.
                var idx = Items.IndexOf(found);
                found.IsRead = true;
                // ObservableCollection 은 항목 mutation Notify 가 없으므로 reorder 트릭으로 갱신.
                Items.RemoveAt(idx);
                Items.Insert(idx, found);
                RefreshDerivedProperties();
            }
        });
    }

    private void OnNotificationsReloaded()
    {
        // The snapshot is taken on the calling thread before marshalling, and only the collection
        // rebuild runs on the UI thread.
        var snapshot = _service.GetSnapshot();
        InvokeOnUi(() =>
        {
            Items.Clear();
            foreach (var x in snapshot) Items.Add(x);
            RefreshDerivedProperties();
        });
    }

    private void RefreshDerivedProperties()
    {
        // UnreadCount is read from the service rather than counted from Items, while HasUnread and
        // IsEmpty are computed properties that need explicit change notifications.
        UnreadCount = _service.UnreadCount;
        OnPropertyChanged(nameof(HasUnread));
        OnPropertyChanged(nameof(IsEmpty));
    }

    private static void InvokeOnUi(Action action)
    {
        // Application.Current 는 데스크톱 앱(EXE)에만 존재. VM 단위 테스트 등 비-WPF 호스트에서는
        //   null 이므로 null-cond + else-direct-invoke 로 가드.
        //   시각 갱신은 원래 UI 스레드에서 호출되므로 직접 실행 안전.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            // Invoke is synchronous, so the raising thread waits until the UI thread has applied
            // the change.
            dispatcher.Invoke(action);
        }
    }

    /// <summary>
    /// 레벨테스트 완료 알림 클릭 → 결과보기 다이얼로그 오픈.
    /// </summary>
    private void OpenLevelTestReviewDialog(NotificationItem item)
    {
        // 1) payload JSON → submissionId 추출
        int submissionId;
        // Malformed JSON, or a submissionId that is not a number or does not fit in an int, throws
        // inside this block; the error is logged and no dialog opens.
        try
        {
            if (string.IsNullOrEmpty(item.Payload))
            {
                _logger.LogWarning(
                    "[NotificationCenterViewModel.OpenLevelTestReviewDialog] Payload 가 비어있음 — notificationId={Id}",
                    item.NotificationId);
                return;
            }
            using var doc = JsonDocument.Parse(item.Payload);
            if (!doc.RootElement.TryGetProperty("submissionId", out var idEl))
            {
                _logger.LogWarning(
                    "[NotificationCenterViewModel.OpenLevelTestReviewDialog] Payload 에 submissionId 없음 — payload={Payload}",
                    item.Payload);
                return;
            }
            submissionId = idEl.GetInt32();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[NotificationCenterViewModel.OpenLevelTestReviewDialog] Payload 파싱 실패 — payload={Payload}",
                item.Payload);
            return;
        }

        // 2) ReviewDialog VM → Initialize
        // LevelTestReviewDialogViewModel 는 AddTransient — root ServiceProvider 에서 새 instance 획득.
        var vm = _serviceProvider.GetRequiredService<LevelTestReviewDialogViewModel>();
        // Both the submission id and the notification id are passed so the dialog knows which
        // submission and which notification it was opened for.
        vm.Initialize(submissionId, item.NotificationId);

        // 3) Modal 다이얼로그 오픈.
        var dlg = new LevelTestReviewDialogWindow(vm)
        {
            Owner = Application.Current.MainWindow
        };
        dlg.ShowDialog();
    }
}
