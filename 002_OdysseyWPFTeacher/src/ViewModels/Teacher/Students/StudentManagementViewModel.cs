/*
 * Connects the student page's class and student tree, its panel of removed students and the
 * workspace for the chosen student. The constructor subscribes to their events, so a tree
 * selection loads or clears the workspace, an add request or a pick in the removed list opens the
 * student dialog, and settings changes reload or refresh the other parts. When a dialog is
 * accepted, both lists are reloaded, tree first.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Odyssey.WPF.Common.Models.Domain;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Controls;
using Odyssey.WPF.Teacher.Views.Teacher.Students;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Students;

/// <summary>
/// 학생 관리 탭 (StudentPage). 왼쪽 반·학생 트리와 탈락생 패널, 오른쪽 선택 학생 작업 영역을 잇는다.
/// </summary>
public class StudentManagementViewModel : BaseViewModel
{
    /// <summary>
    /// Resolves the dialog view model each time a dialog opens, so Reset or PrepareForRestore is
    /// called before every use.
    /// </summary>
    private readonly IServiceProvider _services;

    public ClassStudentTreeViewModel Tree { get; }
    public DeletedStudentsPanelViewModel DeletedPanel { get; }
    public StudentWorkspaceViewModel Workspace { get; }

    private bool _isDeletedPanelOpen;
    public bool IsDeletedPanelOpen { get => _isDeletedPanelOpen; set => SetProperty(ref _isDeletedPanelOpen, value); }

    public RelayCommand ToggleDeletedPanelCommand { get; }

    public StudentManagementViewModel(
        ClassStudentTreeViewModel tree,
        DeletedStudentsPanelViewModel deletedPanel,
        StudentWorkspaceViewModel workspace,
        IServiceProvider services)
    {
        Tree = tree;
        DeletedPanel = deletedPanel;
        Workspace = workspace;
        _services = services;

        Tree.SelectedStudentChanged += OnStudentSelected;
        Tree.AddStudentRequested += OnAddStudentRequested;
        DeletedPanel.SelectedStudentChanged += OnDeletedStudentSelected;
        // Settings-tab events reach sibling parts. An update reloads the whole tree, a
        // deactivation moves the student out of the tree, and a photo change makes the overview
        // read its image again.
        Workspace.Settings.StudentUpdated += Tree.LoadAsync;
        Workspace.Settings.StudentDeactivated += OnStudentDeactivatedAsync;
        Workspace.Settings.PhotoUpdated += Workspace.Overview.RefreshPhoto;

        ToggleDeletedPanelCommand = new RelayCommand(() => IsDeletedPanelOpen = !IsDeletedPanelOpen);
    }

    /// <summary>로그인 직후 셸이 부른다.</summary>
    public async Task InitializeAsync()
    {
        // Any exception here reaches the caller, unlike ReloadAsync, which reports it in the
        // tree's status text.
        await Tree.LoadAsync();
        await DeletedPanel.LoadAsync();
    }

    /// <summary>
    /// An exception leaving an async void event handler has no caller to catch it, so failures are
    /// shown in the tree's status text. A null student means the selection was cleared, which
    /// empties the workspace.
    /// </summary>
    private async void OnStudentSelected(StudentInfo? student)
    {
        try
        {
            if (student is null)
                Workspace.Clear();
            else
                await Workspace.LoadAsync(student);
        }
        catch (Exception ex)
        {
            Tree.StatusMessage = $"학생 정보를 불러오지 못했습니다: {ex.Message}";
        }
    }

    private async void OnAddStudentRequested()
    {
        var dialogVm = _services.GetRequiredService<StudentAddDialogViewModel>();
        dialogVm.Reset();
        if (ShowStudentDialog(dialogVm))
            await ReloadAsync();
    }

    /// <summary>탈락생을 고르면 재등록 창을 연다.</summary>
    private async void OnDeletedStudentSelected(StudentInfo? student)
    {
        // The panel row is also required because it supplies the original student code. If the
        // dialog is cancelled, the selection is cleared instead of reloading.
        if (student is null || DeletedPanel.SelectedStudent is not { } row) return;

        var dialogVm = _services.GetRequiredService<StudentAddDialogViewModel>();
        dialogVm.PrepareForRestore(student.StudentId, student.Name, row.OriginalStudentCode);
        if (ShowStudentDialog(dialogVm))
            await ReloadAsync();
        else
            DeletedPanel.ClearSelection();
    }

    /// <summary>
    /// Takes out only the student still shown in the workspace, so the tree is not reloaded, then
    /// refreshes the removed list.
    /// </summary>
    private async Task OnStudentDeactivatedAsync()
    {
        if (Workspace.Student is { } student)
            Tree.OnStudentRemoved(student.StudentId);
        await DeletedPanel.LoadAsync();
    }

    /// <summary>
    /// A result of false or null from the modal dialog counts as cancelled.
    /// </summary>
    private bool ShowStudentDialog(StudentAddDialogViewModel dialogVm) =>
        new StudentAddDialogWindow(dialogVm) { Owner = Application.Current.MainWindow }.ShowDialog() == true;

    /// <summary>
    /// If the tree load throws, the removed list is not reloaded.
    /// </summary>
    private async Task ReloadAsync()
    {
        try
        {
            await Tree.LoadAsync();
            await DeletedPanel.LoadAsync();
        }
        catch (Exception ex)
        {
            Tree.StatusMessage = $"목록을 새로 고치지 못했습니다: {ex.Message}";
        }
    }
}
