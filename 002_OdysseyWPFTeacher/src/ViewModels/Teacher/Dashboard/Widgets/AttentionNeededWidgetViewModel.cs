/*
 * Holds the students the dashboard flags for attention, filled from the dashboard API, with a
 * count and an empty flag derived from that list after each load.
 */
using System.Collections.ObjectModel;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Common.Models.Domain;
using Odyssey.WPF.Teacher.Services.Network.ApiClients;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Dashboard.Widgets;

/// <summary>
/// 점검 필요 학생 위젯
/// </summary>
public class AttentionNeededWidgetViewModel : BaseViewModel
{
    private readonly DashboardApiClient _dashboardApi;

    public string Title => "⚠\uFE0F 점검 필요";  // ⚠ + U+FE0F (emoji 변형 선택자)

    public ObservableCollection<AttentionStudent> Students { get; } = new();

    private int _count;
    public int Count
    {
        get => _count;
        set => SetProperty(ref _count, value);
    }

    private bool _isEmpty = true;
    public bool IsEmpty
    {
        get => _isEmpty;
        set => SetProperty(ref _isEmpty, value);
    }

    public AttentionNeededWidgetViewModel(DashboardApiClient dashboardApi)
    {
        _dashboardApi = dashboardApi;
    }

    public async Task LoadAsync()
    {
        // The list is cleared before the await, so it shows empty while the request runs. If the
        // request throws, Count and IsEmpty keep their previous values.
        Students.Clear();
        var list = await _dashboardApi.GetAttentionStudentsAsync();
        foreach (var s in list)
        {
            Students.Add(s);
        }
        Count = Students.Count;
        IsEmpty = Count == 0;
    }
}
