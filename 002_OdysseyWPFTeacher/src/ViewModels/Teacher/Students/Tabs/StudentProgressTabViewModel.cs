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

    public StudentProgressTabViewModel(ProgressApiClient progressApi) => _progressApi = progressApi;

    public async Task LoadAsync(int studentId)
    {
        Clear();
        try
        {
            foreach (var loc in await _progressApi.GetAllUserLocsAsync(studentId))
                Modules.Add(loc);
            SelectedModule = Modules.FirstOrDefault(m => m.ModuleName == "WORD") ?? Modules.FirstOrDefault();
            WordLoc = await _progressApi.GetWordUserLocAsync(studentId);
        }
        catch (Exception ex)
        {
            StatusMessage = $"진도를 불러오지 못했습니다: {ex.Message}";
        }
    }

    public void Clear()
    {
        Modules.Clear();
        SelectedModule = null;
        WordLoc = null;
        StatusMessage = string.Empty;
    }
}
