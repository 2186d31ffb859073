using System.Collections.ObjectModel;
using Odyssey.WPF.Common.ViewModels.Base;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Dashboard.Widgets;

/// <summary>
/// 실시간 학습 현황 위젯 — 정적 데이터는 비어있음
/// </summary>
public class LiveMonitoringWidgetViewModel : BaseViewModel
{
    public string Title => "🔴 실시간 학습 현황";

    public ObservableCollection<string> ActiveSessions { get; } = new();

    private bool _isEmpty = true;
    public bool IsEmpty
    {
        get => _isEmpty;
        set => SetProperty(ref _isEmpty, value);
    }

    /// <summary>
    /// Always yields an empty list and IsEmpty true.
    /// </summary>
    public Task LoadAsync()
    {
        // 정적 API 없음 — 빈 목록
        ActiveSessions.Clear();
        // Kept true even though the collection is only cleared, never filled.
        IsEmpty = true;
        return Task.CompletedTask;
    }
}
