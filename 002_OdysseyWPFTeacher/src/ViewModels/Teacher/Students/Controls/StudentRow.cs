using Odyssey.WPF.Common.Models.Domain;
using Odyssey.WPF.Common.ViewModels.Base;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Controls;

/// <summary>
/// 학생 리스트 행 — CheckBox 선택 + 원본 데이터 참조.
/// </summary>
public class StudentRow : BaseViewModel
{
    private bool _isChecked;

    public StudentInfo Info { get; }

    public StudentRow(StudentInfo info)
    {
        Info = info;
    }

    /// <summary>
    /// These read through to Info on every access, so edits to the shared StudentInfo show without
    /// copying.
    /// </summary>
    public int StudentId => Info.StudentId;
    public string Name => Info.Name;
    public string StudentCode => Info.StudentCode;

    /// <summary>
    /// 반 배정 대상 목록 표시용 — "이름(코드)". StudentInfo.DisplayName 래핑.
    /// </summary>
    public string DisplayName => Info.Name + "(" + Info.StudentCode + ")";

    /// <summary>
    /// 퇴원(DELETED_*) 학생의 원래 코드.
    /// "DELETED_260519001" → "260519001". 밑줄이 여러 개인 합성 코드도 있어 lastIndexOf('_') 뒤를 사용.
    /// </summary>
    public string OriginalStudentCode
    {
        get
        {
            var code = Info.StudentCode;

            // DELETED_ + 원코드 (예: DELETED_260527003)
            if (code.StartsWith("DELETED_"))
            {
                // Using the last underscore means a code like DELETED_A_260519001 yields
                // 260519001, dropping everything before it.
                var idx = code.LastIndexOf('_');
                // Guards a code that ends in an underscore, where the last-underscore part would
                // be empty.
                if (idx > 0 && idx < code.Length - 1)
                {
                    return code.Substring(idx + 1);
                }
                // Reached only when the last underscore is the trailing one; this may still return
                // an empty string for exactly DELETED_.
                return code.Substring("DELETED_".Length);
            }

            return code;
        }
    }

    /// <summary>
    /// 퇴원(DELETED_*) 학생 표시용 "이름(원코드)".
    /// </summary>
    public string DeletedDisplayName => Info.Name + "(" + OriginalStudentCode + ")";

    /// <summary>
    /// 반배정 ComboBox 에서 현재 학생의 class_id 를 바인딩.
    /// set 시 원본 Info 동기화 + UI 갱신.
    /// </summary>
    public int ClassId
    {
        get => Info.ClassId;
        set
        {
            // Skipping equal values avoids a redundant change notice when the ComboBox writes back
            // the same class.
            if (Info.ClassId == value)
                return;
            Info.ClassId = value;
            OnPropertyChanged(nameof(ClassId));
        }
    }

    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }
}
