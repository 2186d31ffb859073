/*
 * Composes the teacher dashboard from five widget view models passed to the constructor, and adds
 * a header label for the current day. The label is built once at construction from the local
 * clock, so it does not change while the instance lives. LoadAsync awaits each widget's load one
 * after another in a fixed order. An exception from any widget ends the call, and the widgets
 * after it are not loaded.
 */
using Odyssey.WPF.Teacher.ViewModels.Teacher.Dashboard.Widgets;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Dashboard;

/// <summary>
/// 선생 대시보드 메인 ViewModel — 위젯 5종 조립
/// </summary>
public class TeacherDashboardViewModel : Odyssey.WPF.Common.ViewModels.Base.BaseViewModel
{
    // === 위젯 5종 ===
    public PendingHomeworkWidgetViewModel PendingHomework { get; }
    public AttentionNeededWidgetViewModel AttentionNeeded { get; }
    public HeadquartersNoticeWidgetViewModel HeadquartersNotice { get; }
    public LiveMonitoringWidgetViewModel LiveMonitoring { get; }
    public TodayResultsWidgetViewModel TodayResults { get; }

    // === 헤더 ===
    public string TodayLabel { get; }

    public TeacherDashboardViewModel(
        PendingHomeworkWidgetViewModel pendingHomework,
        AttentionNeededWidgetViewModel attentionNeeded,
        HeadquartersNoticeWidgetViewModel headquartersNotice,
        LiveMonitoringWidgetViewModel liveMonitoring,
        TodayResultsWidgetViewModel todayResults)
    {
        PendingHomework = pendingHomework;
        AttentionNeeded = attentionNeeded;
        HeadquartersNotice = headquartersNotice;
        LiveMonitoring = liveMonitoring;
        TodayResults = todayResults;

        // DateTime.Now is read once, so the weekday and the formatted date come from the same
        // moment.
        var now = DateTime.Now;
        // Sunday is the default arm, so every DayOfWeek value maps to a name.
        var dayOfWeek = now.DayOfWeek switch
        {
            DayOfWeek.Monday => "월요일",
            DayOfWeek.Tuesday => "화요일",
            DayOfWeek.Wednesday => "수요일",
            DayOfWeek.Thursday => "목요일",
            DayOfWeek.Friday => "금요일",
            DayOfWeek.Saturday => "토요일",
            _ => "일요일",
        };
        // The M and d specifiers print month and day without leading zeros, so month three renders
        // as 3, not 03.
        TodayLabel = $"오늘 {now:yyyy년 M월 d일} {dayOfWeek}";
    }

    /// <summary>위젯 5종 일괄 로드 (DashboardPage OnLoaded에서 호출)</summary>
    public async Task LoadAsync()
    {
        await PendingHomework.LoadAsync();
        await AttentionNeeded.LoadAsync();
        await HeadquartersNotice.LoadAsync();
        await LiveMonitoring.LoadAsync();
        await TodayResults.LoadAsync();
    }
}
