/*
 * Holds the student being shown and the four tab view models, and loads the tabs one after another
 * for that student. The chosen tab is one enum value, and the four Is…Tab flags are raised
 * together whenever it changes. LoadAsync sets Student first and compares it after each await, so
 * a later selection or Clear stops an older load from filling the remaining tabs.
 */
using Odyssey.WPF.Common.Models.Domain;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Tabs;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Students;

/// <summary>
/// 선택한 학생의 작업 영역: 개요 / 결과 / 진도 / 설정 탭.
/// </summary>
public class StudentWorkspaceViewModel : BaseViewModel
{
    public StudentOverviewTabViewModel Overview { get; }
    public StudentResultsTabViewModel Results { get; }
    public StudentProgressTabViewModel Progress { get; }
    public StudentSettingsTabViewModel Settings { get; }

    private StudentInfo? _student;
    public StudentInfo? Student
    {
        get => _student;
        private set
        {
            // HasStudent has no field of its own, so its change notice is raised here on every
            // set.
            SetProperty(ref _student, value);
            OnPropertyChanged(nameof(HasStudent));
        }
    }

    public bool HasStudent => _student != null;

    private StudentWorkspaceTab _selectedTab = StudentWorkspaceTab.Overview;
    public StudentWorkspaceTab SelectedTab
    {
        get => _selectedTab;
        set
        {
            // SetProperty only notifies SelectedTab, so each computed flag is notified here.
            SetProperty(ref _selectedTab, value);
            OnPropertyChanged(nameof(IsOverviewTab));
            OnPropertyChanged(nameof(IsResultsTab));
            OnPropertyChanged(nameof(IsProgressTab));
            OnPropertyChanged(nameof(IsSettingsTab));
        }
    }

    public bool IsOverviewTab => SelectedTab == StudentWorkspaceTab.Overview;
    public bool IsResultsTab => SelectedTab == StudentWorkspaceTab.Results;
    public bool IsProgressTab => SelectedTab == StudentWorkspaceTab.Progress;
    public bool IsSettingsTab => SelectedTab == StudentWorkspaceTab.Settings;

    /// <summary>매개변수: 탭 이름 문자열 (Overview, Results, Progress, Settings).</summary>
    public RelayCommand<object?> SelectTabCommand { get; }

    public StudentWorkspaceViewModel(
        StudentOverviewTabViewModel overview,
        StudentResultsTabViewModel results,
        StudentProgressTabViewModel progress,
        StudentSettingsTabViewModel settings)
    {
        Overview = overview;
        Results = results;
        Progress = progress;
        Settings = settings;

        // The parameter is matched by name. An unknown name or null keeps the current tab, and a
        // numeric string such as "2" is parsed as an enum value.
        SelectTabCommand = new RelayCommand<object?>(param =>
        {
            if (Enum.TryParse<StudentWorkspaceTab>(param?.ToString(), out var tab))
                SelectedTab = tab;
        });
    }

    /// <summary>
    /// Switching students keeps the chosen tab; only Clear goes back to Overview. The check uses
    /// reference equality, so a different StudentInfo object with the same id still stops the older
    /// load.
    /// </summary>
    public async Task LoadAsync(StudentInfo student)
    {
        // Each tab is loaded only while this student is still the one shown; a newer selection
        // loads the tabs for itself.
        Student = student;
        await Overview.LoadAsync(student);
        if (Student != student) return;
        await Results.LoadAsync(student.StudentId);
        if (Student != student) return;
        await Progress.LoadAsync(student.StudentId);
        if (Student != student) return;
        await Settings.LoadAsync(student);
    }

    public void Clear()
    {
        // Student is set to null first, so a load still running sees the change at its next check
        // and stops.
        Student = null;
        SelectedTab = StudentWorkspaceTab.Overview;
        Overview.Clear();
        Results.Clear();
        Progress.Clear();
        Settings.Clear();
    }
}
