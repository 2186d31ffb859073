namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Controls;

/// <summary>
/// Where a dragged item lands relative to the drop target.
/// </summary>
public enum DropInsertPosition
{
    /// <summary>드롭 인디케이터 없음.</summary>
    None,

    /// <summary>대상 컨테이너 앞(= 위)에 삽입.</summary>
    Above,

    /// <summary>대상 컨테이너 뒤(= 아래)에 삽입.</summary>
    Below,
}
