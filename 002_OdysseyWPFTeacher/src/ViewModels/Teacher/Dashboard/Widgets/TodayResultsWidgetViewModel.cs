/*
 * Holds today's completed results from the dashboard API in an observable list, with Count and
 * IsEmpty recomputed from that list after every load.
 */
using System.Collections.ObjectModel;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Common.Models.Result;
using Odyssey.WPF.Teacher.Services.Network.ApiClients;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Dashboard.Widgets;

/// <summary>
/// 오늘 완료된 결과 위젯
/// </summary>
public class TodayResultsWidgetViewModel : BaseViewModel
{
    private readonly DashboardApiClient _dashboardApi;

    public string Title => "📊 오늘 완료된 결과";

    public ObservableCollection<LiveResultItem> Results { get; } = new();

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

    public TodayResultsWidgetViewModel(DashboardApiClient dashboardApi)
    {
        _dashboardApi = dashboardApi;
    }

    public async Task LoadAsync()
    {
        // The list is emptied before the request. A failed request therefore leaves it empty,
        // while Count and IsEmpty still describe the previous load.
        Results.Clear();
        var list = await _dashboardApi.GetTodayResultsAsync();
        foreach (var r in list)
        {
            Results.Add(r);
        }
        Count = Results.Count;
        IsEmpty = Count == 0;
    }
}
