/*
 * Shows one student's photo, the word count at each mastery stage and the diagnoses awaiting the
 * teacher. LoadAsync clears everything, sets the student and raises the photo notices before the
 * two network calls, so the photo appears while the lists are still loading. Both replies arrive
 * before anything is added, and they are dropped if Student changed in the meantime.
 */
using System.Collections.ObjectModel;
using Odyssey.WPF.Common.Models.Diagnosis;
using Odyssey.WPF.Common.Models.Domain;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Teacher.Services.Network.ApiClients;
using Odyssey.WPF.Teacher.Services.Photo;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Tabs;

/// <summary>
/// 개요 탭: 사진, 단어 숙련도 분포(0~4), 선생님 확인을 기다리는 진단.
/// </summary>
public class StudentOverviewTabViewModel : BaseViewModel
{
    private readonly MasteryApiClient _masteryApi;
    private readonly DiagnosisApiClient _diagnosisApi;
    private readonly IPhotoStorageService _photoStorage;

    private StudentInfo? _student;
    public StudentInfo? Student { get => _student; private set => SetProperty(ref _student, value); }

    /// <summary>
    /// Gives the storage path for the student's id whether or not a file exists there, and an empty
    /// string when no student is set.
    /// </summary>
    public string PhotoFullPath => _student is null ? string.Empty : _photoStorage.GetPhotoFilePath(_student.StudentId);
    /// <summary>
    /// Checks the disk on every read, but the screen only picks up a change after RefreshPhoto
    /// raises the notice.
    /// </summary>
    public bool HasPhoto => _student != null && File.Exists(PhotoFullPath);

    /// <summary>숙련도 0~4 단계별 단어 수 (인덱스 = 단계).</summary>
    public ObservableCollection<int> WordMastery { get; } = new();
    public ObservableCollection<PendingDiagnosis> PendingDiagnoses { get; } = new();
    /// <summary>
    /// Counts the collection, so it is notified by hand after every refill or clear.
    /// </summary>
    public bool HasPendingDiagnoses => PendingDiagnoses.Count > 0;

    private string _statusMessage = string.Empty;
    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

    public StudentOverviewTabViewModel(
        MasteryApiClient masteryApi,
        DiagnosisApiClient diagnosisApi,
        IPhotoStorageService photoStorage)
    {
        _masteryApi = masteryApi;
        _diagnosisApi = diagnosisApi;
        _photoStorage = photoStorage;
    }

    public async Task LoadAsync(StudentInfo student)
    {
        Clear();
        Student = student;
        RefreshPhoto();
        try
        {
            // A reply for a student no longer shown is dropped, and the lists are cleared again so
            // a repeated load of the same student does not add its rows twice.
            var mastery = await _masteryApi.GetWordMasteryAsync(student.StudentId);
            var pendings = await _diagnosisApi.GetPendingForStudentAsync(student.StudentId);
            if (Student != student) return;
            WordMastery.Clear();
            PendingDiagnoses.Clear();
            // Copies exactly five counts, so WordMastery[i] is the count for stage i. A failure
            // while reading one of them goes to the catch below.
            for (int level = 0; level <= 4; level++)
                WordMastery.Add(mastery[level]);

            foreach (var pending in pendings)
                PendingDiagnoses.Add(pending);
            OnPropertyChanged(nameof(HasPendingDiagnoses));
        }
        catch (Exception ex)
        {
            // The error is shown rather than rethrown, so the workspace goes on to load the other
            // tabs.
            StatusMessage = $"개요를 불러오지 못했습니다: {ex.Message}";
        }
    }

    /// <summary>사진을 바꾼 뒤 다시 읽게 한다.</summary>
    public void RefreshPhoto()
    {
        OnPropertyChanged(nameof(PhotoFullPath));
        OnPropertyChanged(nameof(HasPhoto));
    }

    public void Clear()
    {
        // With Student null, RefreshPhoto below turns PhotoFullPath empty and HasPhoto false.
        Student = null;
        WordMastery.Clear();
        PendingDiagnoses.Clear();
        OnPropertyChanged(nameof(HasPendingDiagnoses));
        StatusMessage = string.Empty;
        RefreshPhoto();
    }
}
