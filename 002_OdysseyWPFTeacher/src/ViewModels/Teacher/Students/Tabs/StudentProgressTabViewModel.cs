using System.Collections.ObjectModel;
using Odyssey.WPF.Common.Models.Domain;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Teacher.Services.Network.ApiClients;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Tabs;

/// <summary>
/// 진도 탭: 모듈별 현재 레벨·단계 (모듈 ComboBox) 와 단어 모듈의 상세 진도.
/// </summary>
public class StudentProgressTabViewModel : BaseViewModel
{
    private readonly ProgressApiClient _progressApi;

    public ObservableCollection<UserLocSummary> Modules { get; } = new();

    private UserLocSummary? _selectedModule;
    public UserLocSummary? SelectedModule { get => _selectedModule; set => SetProperty(ref _selectedModule, value); }

    private WordUserLoc? _wordLoc;
    public WordUserLoc? WordLoc
    {
        get => _wordLoc;
        private set
        {
            SetProperty(ref _wordLoc, value);
            OnPropertyChanged(nameof(HasWordLoc));
        }
    }

    public bool HasWordLoc => _wordLoc != null;

    private string _statusMessage = string.Empty;
    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

    private int _studentId;

    public StudentProgressTabViewModel(ProgressApiClient progressApi) => _progressApi = progressApi;

    public async Task LoadAsync(int studentId)
    {
        Clear();
        _studentId = studentId;
        try
        {
            // A reply for a student no longer shown is dropped, and the list is cleared again so a
            // repeated load of the same student does not add its rows twice.
            var locs = await _progressApi.GetAllUserLocsAsync(studentId);
            var wordLoc = await _progressApi.GetWordUserLocAsync(studentId);
            if (_studentId != studentId) return;
            Modules.Clear();
            foreach (var loc in locs)
                Modules.Add(loc);
            SelectedModule = Modules.FirstOrDefault(m => m.ModuleName == "WORD") ?? Modules.FirstOrDefault();
            WordLoc = wordLoc;
        }
        catch (Exception ex)
        {
            StatusMessage = $"진도를 불러오지 못했습니다: {ex.Message}";
        }
    }

    public void Clear()
    {
        _studentId = 0;
        Modules.Clear();
        SelectedModule = null;
        WordLoc = null;
        StatusMessage = string.Empty;
    }
}
