/*
 * Backs one student's settings tab: shows profile data, edits and saves it, deactivates the
 * student, replaces the profile photo through a crop dialog, and sends module activation changes
 * to the server. LoadAsync sets Student, then fetches per-module records and feeds them to Panel;
 * Panel's ModuleChanged event then pushes each change back through PushModuleAsync. A successful
 * save, deactivation or photo change is reported to the owning page through events.
 * _currentStudentId is recorded at load and checked after awaits so work for a student no longer
 * shown is dropped. Failures are shown in StatusMessage instead of being thrown.
 */
using System.IO;
using System.Windows;
using Odyssey.WPF.Common.Models.Domain;
using Odyssey.WPF.Common.Services.Database;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Teacher.Services.Network.ApiClients;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Controls;
using Odyssey.WPF.Teacher.Views.Teacher.Students;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Tabs;

public class StudentSettingsTabViewModel : BaseViewModel
{
    private readonly StudentApiClient _apiClient;
    private readonly DataDatabaseService _dataDb;
    private readonly Func<int, PhotoCropDialogWindow> _photoCropWindowFactory;
    /// <summary>
    /// Set by LoadAsync and reset to 0 by Clear; module changes are ignored while it is 0.
    /// </summary>
    private int _currentStudentId;

    private StudentInfo? _student;
    public StudentInfo? Student
    {
        get => _student;
        // Also notifies the three computed properties that read _student, since they have no
        // setters of their own.
        set { SetProperty(ref _student, value); OnPropertyChanged(nameof(HasStudent)); OnPropertyChanged(nameof(PhotoFullPath)); OnPropertyChanged(nameof(HasPhoto)); }
    }
    public bool HasStudent => _student != null;

    public string PhotoFullPath
    {
        get
        {
            if (_student == null) return string.Empty;
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The path depends only on the student id; for id 42 it is
            // ApplicationData\Odyssey\Photos\Profile\42.jpg, and the file may not exist.
            return Path.Combine(appData, "Odyssey", "Photos", "Profile", $"{_student.StudentId}.jpg");
        }
    }
    /// <summary>
    /// Checks the disk on every read, so a newly written photo only appears once HasPhoto change is
    /// raised, as ReloadStudentPhotoAsync does.
    /// </summary>
    public bool HasPhoto => _student != null && File.Exists(PhotoFullPath);

    private bool _isEditMode;
    public bool IsEditMode
    {
        get => _isEditMode;
        set { SetProperty(ref _isEditMode, value); OnPropertyChanged(nameof(IsViewMode)); }
    }
    public bool IsViewMode => !_isEditMode;

    // 수정 폼 바인딩 프로퍼티
    private string _editName = string.Empty;
    public string EditName
    {
        get => _editName;
        // CanSave depends on this value, so SaveCommand's enabled state is re-evaluated; the null
        // check covers the setter running before SaveCommand is assigned.
        set { SetProperty(ref _editName, value); SaveCommand?.RaiseCanExecuteChanged(); }
    }

    private string _editStudentCode = string.Empty;
    public string EditStudentCode
    {
        get => _editStudentCode;
        set { SetProperty(ref _editStudentCode, value); SaveCommand?.RaiseCanExecuteChanged(); }
    }

    private int _editLevel = 1;
    public int EditLevel
    {
        get => _editLevel;
        set => SetProperty(ref _editLevel, value);
    }

    private string _statusMessage = string.Empty;
    public string StatusMessage
    {
        get => _statusMessage;
        set { SetProperty(ref _statusMessage, value); OnPropertyChanged(nameof(HasStatusMessage)); }
    }
    public bool HasStatusMessage => !string.IsNullOrEmpty(_statusMessage);

    public ModuleActivationPanelViewModel Panel { get; } = new();

    /// <summary>
    /// Whitespace-only name or code counts as empty and disables saving.
    /// </summary>
    public bool CanSave =>
        !string.IsNullOrWhiteSpace(_editName) && !string.IsNullOrWhiteSpace(_editStudentCode);

    // 학생 정보 UPDATE가 성공했을 때 상위(StudentPage)에게 리로드 요청
    public event Func<Task>? StudentUpdated;

    // 학원생 퇴원 처리 성공 시 상위에 알림
    public event Func<Task>? StudentDeactivated;

    // 사진 변경 시 상위(StudentPage)에게 사이드바 갱신 요청
    public event Action? PhotoUpdated;

    // 커맨드
    public RelayCommand ShowEditFormCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand DeactivateCommand { get; }
    public RelayCommand OpenPhotoCropDialogCommand { get; }

    public StudentSettingsTabViewModel(
        StudentApiClient apiClient,
        DataDatabaseService dataDb,
        Func<int, PhotoCropDialogWindow> photoCropWindowFactory)
    {
        _apiClient = apiClient;
        _dataDb = dataDb;
        _photoCropWindowFactory = photoCropWindowFactory;

        Panel.ModuleChanged += OnPanelModuleChanged;

        ShowEditFormCommand = new RelayCommand(() =>
        {
            // The current values are copied into the edit fields, so Cancel leaves Student
            // untouched.
            if (_student == null) return Task.CompletedTask;
            IsEditMode = true;
            EditName = _student.Name;
            EditStudentCode = _student.StudentCode;
            EditLevel = _student.Level;
            StatusMessage = string.Empty;
            return Task.CompletedTask;
        });

        SaveCommand = new RelayCommand(async () =>
        {
            if (_student == null) return;
            // Same rule as CanSave, checked again here so a run while it is false shows a message
            // instead of calling the server.
            if (string.IsNullOrWhiteSpace(_editName) || string.IsNullOrWhiteSpace(_editStudentCode))
            {
                StatusMessage = "이름과 학생 코드를 입력해주세요.";
                return;
            }

            try
            {
                var result = await _apiClient.UpdateStudentAsync(_student.StudentId, _editName, _editStudentCode, _editLevel);
                if (result.IsSuccess)
                {
                    // The local copy is changed only after the server accepts the update, and
                    // Student change is raised so bindings that go through it re-read the changed
                    // fields.
                    _student.Name = _editName;
                    _student.StudentCode = _editStudentCode;
                    _student.Level = _editLevel;
                    OnPropertyChanged(nameof(Student));
                    StatusMessage = "수정되었습니다.";
                    IsEditMode = false;
                    // 상위 페이지에게 리로드 요청
                    if (StudentUpdated != null) await StudentUpdated();
                }
                else
                {
                    // The server's message is shown when present, otherwise a fixed fallback text.
                    StatusMessage = result.Message ?? "수정에 실패했습니다.";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"오류: {ex.Message}";
            }
        }, () => CanSave);

        CancelCommand = new RelayCommand(() =>
        {
            IsEditMode = false;
            StatusMessage = string.Empty;
            return Task.CompletedTask;
        });

        DeactivateCommand = new RelayCommand(async () =>
        {
            if (_student == null) return;
            try
            {
                var result = await _apiClient.DeactivateStudentAsync(_student.StudentId);
                if (result.IsSuccess)
                {
                    StatusMessage = string.Empty;
                    IsEditMode = false;
                    // The owning page's handler runs after edit mode is closed; Student itself is
                    // not cleared here.
                    if (StudentDeactivated != null) await StudentDeactivated();
                }
                else
                {
                    StatusMessage = result.Message ?? "퇴원 처리에 실패했습니다.";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"오류: {ex.Message}";
            }
        });

        OpenPhotoCropDialogCommand = new RelayCommand(async () =>
        {
            if (_student == null) return;
            try
            {
                var dialog = _photoCropWindowFactory(_student.StudentId);
                dialog.Owner = System.Windows.Application.Current.MainWindow;
                // Only a true result counts as a confirmed save; false or null leaves the current
                // photo state as it was.
                if (dialog.ShowDialog() == true)
                {
                    await ReloadStudentPhotoAsync();
                    StatusMessage = "사진이 저장되었습니다.";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"오류: {ex.Message}";
            }
        });
    }

    private Task ReloadStudentPhotoAsync()
    {
        if (_student == null)
            return Task.CompletedTask;

        // No data is reloaded; the notices make bindings rebuild the path and re-check the file on
        // disk, then the page is told to refresh its sidebar.
        OnPropertyChanged(nameof(PhotoFullPath));
        OnPropertyChanged(nameof(HasPhoto));

        PhotoUpdated?.Invoke();
        return Task.CompletedTask;
    }

    public async Task LoadAsync(StudentInfo student)
    {
        Student = student;
        IsEditMode = false;
        StatusMessage = string.Empty;
        _currentStudentId = student.StudentId;

        try
        {
            var records = await _apiClient.GetUserLocsAsync(student.StudentId);
            // A reply for a student no longer shown is dropped.
            if (_currentStudentId != student.StudentId) return;
            var moduleMap = records.ToDictionary(
                r => r.ModuleName,
                r => (r.CurrentLevel, r.IsStudy == 1, r.IsHomework == 1, r.Pace));
            Panel.LoadFromUserLocsFull(moduleMap);
        }
        catch (Exception ex)
        {
            StatusMessage = $"모듈 상태 로드에 실패했습니다: {ex.Message}";
        }
    }

    public void Clear()
    {
        Student = null;
        IsEditMode = false;
        StatusMessage = string.Empty;
        _currentStudentId = 0;
        // Panel은 null 대입 없이 초기 상태로 되돌림
        Panel.LoadFromUserLocs(new Dictionary<string, (int, bool)>());
    }

    /// <summary>
    /// async void because it is an event handler, so every exception is caught inside; a null row
    /// means a bulk change that affects all modules.
    /// </summary>
    private async void OnPanelModuleChanged(ModuleActivationRow? changedRow)
    {
        if (_student == null || _currentStudentId == 0) return;

        // Captured so every push targets the student shown when the change began, and a switch to
        // another student stops the remaining bulk pushes.
        var capturedStudentId = _currentStudentId;

        try
        {
            if (changedRow == null)
            {
                // 일괄 변경 → 모든 모듈 순차 전송
                foreach (var row in Panel.Modules)
                {
                    if (_currentStudentId != capturedStudentId) return;
                    await PushModuleAsync(capturedStudentId, row);
                }
                return;
            }

            await PushModuleAsync(capturedStudentId, changedRow);
        }
        catch (Exception ex)
        {
            StatusMessage = $"저장 실패: {ex.Message}";
        }
    }

    private async Task PushModuleAsync(int studentId, ModuleActivationRow row)
    {
        // Modules without an editable level are sent with level 0; any IsActive or IsHomework
        // value other than false is sent as 1.
        var level = row.IsLevelEditable ? row.Level : 0;
        var isActive = row.IsActive != false ? 1 : 0;
        var isHomework = row.IsHomework != false ? 1 : 0;
        var pace = row.Pace;
        var result = await _apiClient.UpdateUserLocAsync(studentId, row.ModuleName, level, isActive,
            isHomework: isHomework, pace: pace);
        // A failed push leaves the panel row as the user set it and only updates StatusMessage,
        // and in a bulk change later rows are still sent.
        if (!result.IsSuccess)
            StatusMessage = $"{row.DisplayName} 저장 실패: {result.Message}";
    }


}
