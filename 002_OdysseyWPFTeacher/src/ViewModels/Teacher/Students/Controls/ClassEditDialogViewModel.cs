using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Teacher.Services.Network.ApiClients;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Controls;

/// <summary>
/// 반 정보 변경 다이얼로그 ViewModel.
///
/// - <see cref="Load"/>: 주입된 반 정보(id, 이름, 수업 요일)로 폼을 채운다. API 호출 없음.
/// - <see cref="SaveCommand"/>: 폼 값으로 서버에 저장한다.
/// 성공 시에만 <see cref="NewName"/>/<see cref="NewScheduleDays"/>를 확정값으로 두고
/// <see cref="CloseRequested"/>를 true로 발생시킨다.
/// 취소/실패 시 확정값은 갱신되지 않는다.
/// </summary>
public class ClassEditDialogViewModel : BaseViewModel
{
    // ── 서비스 참조 ──────────────────────────────────────────────
    private readonly ClassApiClient _apiClient;

    // ── 대상 반 식별자 ───────────────────────────────────────────
    private int _classId;

    // ── 폼 바인딩 프로퍼티 ───────────────────────────────────────
    private string _name = string.Empty;
    /// <summary>반 이름 입력값. 비어 있으면 저장 불가.</summary>
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    private bool _isSaving;
    /// <summary>저장 중(서버 응답 대기) 여부.</summary>
    public bool IsSaving
    {
        get => _isSaving;
        set => SetProperty(ref _isSaving, value);
    }

    /// <summary>수업 요일 토글 목록 (월~일, Day는 1=월 … 7=일 체계).</summary>
    public ObservableCollection<DayToggleItem> Days { get; } = new();

    // ── 커맨드 ───────────────────────────────────────────────────
    /// <summary>눌리면 서버 저장을 시도한다. 성공 시에만 다이얼로그가 닫히고 NewName이 확정된다.</summary>
    public RelayCommand SaveCommand { get; }

    /// <summary>눌리면 변경 없이 다이얼로그가 닫힌다(취소).</summary>
    public RelayCommand CancelCommand { get; }

    // ── 결과 프로퍼티 ────────────────────────────────────────────
    /// <summary>
    /// 저장 성공 시에만 설정되는 "서버에 저장된 새 반 이름".
    /// </summary>
    public string NewName { get; private set; } = string.Empty;

    /// <summary>저장 성공 시에만 설정되는 "서버에 저장된 새 수업 요일" 문자열.</summary>
    public string NewScheduleDays { get; private set; } = string.Empty;

    // ── 다이얼로그 닫기 요청 이벤트 ──────────────────────────────
    /// <summary>
    /// 다이얼로그 닫기 요청. 인수 true = 확인(저장 성공), false = 취소.
    /// true는 저장 결과가 성공일 때만 발생시킨다.
    /// </summary>
    public event Action<bool>? CloseRequested;

    public ClassEditDialogViewModel(ClassApiClient apiClient)
    {
        _apiClient = apiClient;

        // 월(1) ~ 일(7) 체계
        string[] dayNames = { "월", "화", "수", "목", "금", "토", "일" };
        for (int i = 0; i < 7; i++)
        {
            Days.Add(new DayToggleItem(i + 1, dayNames[i], isSelected: false));
        }

        SaveCommand = new RelayCommand(async () => await SaveAsync());
        // Cancel leaves NewName and NewScheduleDays untouched.
        CancelCommand = new RelayCommand(() => CloseRequested?.Invoke(false));
    }

    /// <summary>
    /// 폼에 반 정보를 채운다. ApiClient 호출 없음.
    /// scheduleDays("135" 등)의 '1'~'7' 문자를 Day(1=월 … 7=일)로 해석해
    /// 해당 요일 토글 선택 상태로 반영한다.
    /// </summary>
    public void Load(int classId, string name, string scheduleDays)
    {
        _classId = classId;
        Name = name;

        // A set, so a repeated digit such as "113" selects Monday once.
        var selected = new HashSet<int>();
        var numbers = scheduleDays ?? string.Empty;
        for (int i = 0; i < numbers.Length; i++)
        {
            char ch = numbers[i];
            // Any other character is ignored, e.g. "1,3x5" selects Monday, Wednesday and Friday.
            if (ch >= '1' && ch <= '7')
                selected.Add(ch - '0');
        }

        foreach (var day in Days)
            day.IsSelected = selected.Contains(day.Day);

        IsSaving = false;
    }

    private async Task SaveAsync()
    {
        // The trimmed name is what gets saved and returned in NewName.
        string trimmedName = (Name ?? string.Empty).Trim();

        // 빈 입력 검증
        if (string.IsNullOrWhiteSpace(trimmedName))
        {
            MessageBox.Show(
                "반 이름을 입력해 주세요.",
                "입력 오류",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Built in toggle order, so the string is always ascending, e.g. Friday plus Monday ->
        // "15".
        string scheduleDays = BuildScheduleDays();
        if (string.IsNullOrEmpty(scheduleDays))
        {
            MessageBox.Show(
                "수업 요일을 1개 이상 선택해 주세요.",
                "입력 오류",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Reset in finally so the form is usable again after a failure or exception. Exceptions
        // from UpdateAsync are not caught here and go on to the command.
        IsSaving = true;
        try
        {
            var result = await _apiClient.UpdateAsync(_classId, trimmedName, scheduleDays);
            if (!result.IsSuccess)
            {
                MessageBox.Show(
                    "반 정보 저장에 실패했습니다.\n\n" + result.Message,
                    "오류",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Set only after a successful reply, so a cancelled or failed dialog keeps the
            // previous values.
            NewName = trimmedName;
            NewScheduleDays = scheduleDays;
            CloseRequested?.Invoke(true);
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// 선택된 요일을 "월=1 … 일=7" 연속 숫자 문자열로 만든다.
    /// </summary>
    private string BuildScheduleDays()
    {
        var sb = new StringBuilder();
        foreach (var day in Days)
        {
            if (day.IsSelected)
                sb.Append(day.Day);
        }
        return sb.ToString();
    }
}
