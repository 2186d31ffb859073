using System.Collections.ObjectModel;
using Odyssey.WPF.Common.Models.Domain;
using Odyssey.WPF.Common.ViewModels.Base;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Controls;

/// <summary>
/// 반 노드. 소속 학생 목록(Students)과 필터링된 학생 목록(FilteredStudents)을 가진다.
/// </summary>
public class ClassNode : BaseViewModel
{
    /// <summary>반 식별자.</summary>
    public int ClassId { get; }
    public string AcademyCode { get; }
    public bool IsSystem { get; }
    public string CreatedAt { get; }

    /// <summary>
    /// 반 이름.
    /// </summary>
    private string _name = string.Empty;
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    /// <summary>수업 요일 문자열(예: "135").</summary>
    private string _scheduleDays = string.Empty;
    public string ScheduleDays
    {
        get => _scheduleDays;
        set => SetProperty(ref _scheduleDays, value);
    }

    private bool _isDropHover;
    /// <summary>
    /// 학생 DnD 진행 중 마우스가 이 반 노드를 지나는지 여부.
    /// </summary>
    public bool IsDropHover { get => _isDropHover; set => SetProperty(ref _isDropHover, value); }

    private DropInsertPosition _dropInsertPosition;
    /// <summary>
    /// 드롭 시 삽입 위치.
    /// </summary>
    public DropInsertPosition DropInsertPosition
    {
        get => _dropInsertPosition;
        set => SetProperty(ref _dropInsertPosition, value);
    }

    private bool _isExpanded = true;
    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    /// <summary>
    /// Students holds all members; FilteredStudents is a separate collection and is not kept in
    /// step here.
    /// </summary>
    public ObservableCollection<StudentRow> Students { get; }
    public ObservableCollection<StudentRow> FilteredStudents { get; }

    /// <summary>
    /// 소속 학생 수. Students 변경 시 갱신 알림이 발생한다.
    /// </summary>
    public int StudentCount => Students.Count;

    public ClassNode(ClassInfo info)
    {
        ClassId = info.ClassId;
        AcademyCode = info.AcademyCode;
        IsSystem = info.IsSystem;
        CreatedAt = info.CreatedAt;
        // Assigned through the fields so construction raises no change notifications.
        _name = info.Name;
        _scheduleDays = info.ScheduleDays;

        Students = new ObservableCollection<StudentRow>();
        FilteredStudents = new ObservableCollection<StudentRow>();
        // StudentCount is computed, so its binding refreshes only through this handler.
        Students.CollectionChanged += OnStudentsChanged;
    }

    private void OnStudentsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        OnPropertyChanged(nameof(StudentCount));
}
