/*
 * Widget for headquarters notices. LoadAsync sets Count to zero and returns an already completed
 * task without any network call.
 */
using Odyssey.WPF.Common.ViewModels.Base;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Dashboard.Widgets;

/// <summary>
/// 본사 공지 위젯 — 현재 0건 고정
/// </summary>
public class HeadquartersNoticeWidgetViewModel : BaseViewModel
{
    public string Title => "📢 본사 공지";

    private int _count;
    public int Count
    {
        get => _count;
        set => SetProperty(ref _count, value);
    }

    public Task LoadAsync()
    {
        Count = 0;
        return Task.CompletedTask;
    }
}
