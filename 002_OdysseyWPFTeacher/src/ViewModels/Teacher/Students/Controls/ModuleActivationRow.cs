using Odyssey.WPF.Common.ViewModels.Base;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Controls;

/// <summary>
/// 모듈 활성화 패널의 단일 행.
/// ModuleName은 DB module_name 키와 동일한 문자열.
/// </summary>
public class ModuleActivationRow : BaseViewModel
{
    public string ModuleName { get; }
    public string DisplayName { get; }

    private bool _isActive;
    public bool IsActive
    {
        get => _isActive;
        set
        {
            // Notifications are raised even when the value is unchanged, since they follow
            // SetProperty without checking its result.
            SetProperty(ref _isActive, value);
            // HomeworkLabel and IsLevelEditable are computed, so both setters must announce them
            // or the badge and level lock go stale.
            OnPropertyChanged(nameof(HomeworkLabel));  // A/AH/H/X 표시 갱신
            OnPropertyChanged(nameof(IsLevelEditable));  // A/H 변경 시 IsLevelEditable 갱신
        }
    }

    private int _level;
    public int Level
    {
        get => _level;
        set => SetProperty(ref _level, value);
    }

    private bool _isHomework;
    public bool IsHomework
    {
        get => _isHomework;
        set
        {
            SetProperty(ref _isHomework, value);
            OnPropertyChanged(nameof(HomeworkLabel));  // A/AH/H/X 표시 갱신
            OnPropertyChanged(nameof(IsLevelEditable));  // A/H 변경 시 IsLevelEditable 갱신
        }
    }

    /// <summary>A/AH/H/X 뱃지 텍스트 — DB module_active + module_homework 조합</summary>
    public string HomeworkLabel => IsActive && IsHomework ? "AH"
                                 : IsActive               ? "A"
                                 : IsHomework             ? "H"
                                 : "X";

    /// <summary>
    /// 모듈 사용(A) 또는 과제(H) 중 하나라도 ON 이면 레벨 수정 가능.
    /// CircularLevelBadge 비활성화 조건: !IsActive && !IsHomework ↔ IsLevelEditable == false.
    /// X 클릭(둘 다 OFF) 시 레벨=미정 회전 차단, A 또는 H 클릭 시 해제.
    /// </summary>
    public bool IsLevelEditable => IsActive || IsHomework;

    /// <summary>
    /// Starts at 1 so a new row shows P1 before any load.
    /// </summary>
    private int _pace = 1;
    /// <summary>P1/P2 — 3-state 2번째 축</summary>
    public int Pace
    {
        get => _pace;
        set
        {
            SetProperty(ref _pace, value);
            OnPropertyChanged(nameof(PaceLabel));
        }
    }

    /// <summary>P1/P2 뱃지 텍스트 — Pace 값에 따른 표시</summary>
    public string PaceLabel => $"P{Pace}";

    /// <summary>
    /// Active, homework and level start false, false and 0, giving an X badge until a load or
    /// default is applied.
    /// </summary>
    public ModuleActivationRow(string moduleName, string displayName)
    {
        ModuleName = moduleName;
        DisplayName = displayName;
    }
}
