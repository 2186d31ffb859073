/*
 * Backs a dialog that either registers a new student or restores an existing one, with one shared
 * module and level panel used by both. A caller first puts it into a mode: Reset for a plain add,
 * PrepareForRestore with the target student's id, name and code, or PrepareForLevelTest to prefill
 * the name and module levels from confirmed test levels. The save command snapshots the panel and
 * sends either a restore request or an add request through the API client. It raises
 * CloseRequested with true on success, or keeps the dialog open with a status message on failure
 * or exception. Cancel raises CloseRequested with false.
 */
using System;
using System.Threading.Tasks;
using Odyssey.WPF.Common.Models.Result;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Teacher.Services.Network.ApiClients;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Controls;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Students
{
    /// <summary>
    /// 학생 추가 / 재등록 다이얼로그 ViewModel
    /// </summary>
    public class StudentAddDialogViewModel : BaseViewModel
    {
        /// <summary>
        /// Used only by the save command, for the add and restore requests.
        /// </summary>
        private readonly StudentApiClient _apiClient;

        // ── 레벨 테스트 연동 상태 ──────────────────────────────────────────
        private bool _hasLevelTestResult;
        /// <summary>
        /// True only after PrepareForLevelTest. Reset and PrepareForRestore clear it together with
        /// the three display levels.
        /// </summary>
        public bool HasLevelTestResult
        {
            get => _hasLevelTestResult;
            private set => SetProperty(ref _hasLevelTestResult, value);
        }

        // 표시용 레벨 (확정 레벨, readonly)
        private int _displayWordLevel;
        /// <summary>
        /// The display levels hold the confirmed test levels unchanged, unlike the module rows,
        /// which get derived values. They are 0 outside level-test mode.
        /// </summary>
        public int DisplayWordLevel
        {
            get => _displayWordLevel;
            private set => SetProperty(ref _displayWordLevel, value);
        }

        private int _displayGrammarLevel;
        public int DisplayGrammarLevel
        {
            get => _displayGrammarLevel;
            private set => SetProperty(ref _displayGrammarLevel, value);
        }

        private int _displayReadingLevel;
        public int DisplayReadingLevel
        {
            get => _displayReadingLevel;
            private set => SetProperty(ref _displayReadingLevel, value);
        }

        // ── 재등록 모드 ─────────────────────────────────────────────────────
        private bool _isRestoreMode;
        public bool IsRestoreMode
        {
            get => _isRestoreMode;
            // TitleText and SaveButtonText are computed from this field, so they are notified here
            // or bound text would not refresh.
            private set
            {
                SetProperty(ref _isRestoreMode, value);
                OnPropertyChanged(nameof(TitleText));
                OnPropertyChanged(nameof(SaveButtonText));
            }
        }

        /// <summary>
        /// Sent to RestoreStudentAsync. It only matters in restore mode and is set to 0 by the
        /// other two mode methods.
        /// </summary>
        private int _restoreTargetStudentId;

        public string TitleText => _isRestoreMode ? "재등록" : "학생 추가";
        public string SaveButtonText => _isRestoreMode ? "재등록" : "저장";

        // 모듈 + 레벨 통합 컨트롤 (다이얼로그 전체에서 공유, Reset 시 ApplyReadingLevel로 초기화)
        public ModuleActivationPanelViewModel Panel { get; } = new();

        private string _name = string.Empty;
        public string Name
        {
            get => _name;
            set
            {
                // Re-evaluates CanSave so the save button enables once both fields are non-blank.
                // The null-conditional covers any set made before the constructor assigns
                // SaveCommand.
                SetProperty(ref _name, value);
                SaveCommand?.RaiseCanExecuteChanged();
            }
        }

        private string _studentCode = string.Empty;
        public string StudentCode
        {
            get => _studentCode;
            set
            {
                SetProperty(ref _studentCode, value);
                SaveCommand?.RaiseCanExecuteChanged();
            }
        }

        private string _statusMessage = string.Empty;
        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                SetProperty(ref _statusMessage, value);
                // HasStatusMessage is derived from this field, so it needs its own notification.
                OnPropertyChanged(nameof(HasStatusMessage));
            }
        }
        public bool HasStatusMessage => !string.IsNullOrEmpty(_statusMessage);

        /// <summary>
        /// Whitespace-only input counts as empty, so a name of "  " keeps saving disabled.
        /// </summary>
        public bool CanSave => !string.IsNullOrWhiteSpace(_name)
                            && !string.IsNullOrWhiteSpace(_studentCode);

        public RelayCommand SaveCommand { get; }
        public RelayCommand CancelCommand { get; }

        /// <summary>
        /// True means the student was saved and false means the dialog was cancelled. Only the two
        /// commands raise it.
        /// </summary>
        public event Action<bool>? CloseRequested;

        /// <summary>
        /// 일반 모드 생성자 (학생 추가 / 재등록)
        /// </summary>
        public StudentAddDialogViewModel(StudentApiClient apiClient)
        {
            _apiClient = apiClient;
            // Gives a fresh instance a starting reading level of 1 before any mode method is
            // called.
            Panel.IsInitialRegistration = true;
            Panel.ApplyReadingLevel(1);

            SaveCommand = new RelayCommand(async () =>
            {
                // Repeats the CanSave check when the command body runs and shows a message instead
                // of calling the API.
                if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(StudentCode))
                {
                    StatusMessage = "이름과 학생 코드를 입력해주세요.";
                    return;
                }

                try
                {
                    // Captures the four values once, so both request kinds send the same panel
                    // state.
                    var (activatedModules, deactivatedModules, paperModules, levels) = Panel.SnapshotFull();

                    ApiResult result;
                    // The restore branch passes the stored target id. The add branch also passes
                    // the reading row's level as a separate argument.
                    if (_isRestoreMode)
                    {
                        // 재등록 모드 (복원)
                        result = await _apiClient.RestoreStudentAsync(_restoreTargetStudentId, Name, StudentCode, activatedModules, deactivatedModules, paperModules, levels);
                    }
                    else
                    {
                        // 신규 학생 등록
                        result = await _apiClient.AddStudentAsync(
                        StudentCode,
                        Name,
                        Panel.ReadingRow.Level,
                        activatedModules,
                        deactivatedModules,
                        paperModules,
                        levels);
                    }

                    // On failure the dialog stays open. The server's message is preferred, with a
                    // fallback text chosen by mode.
                    if (result.IsSuccess)
                        CloseRequested?.Invoke(true);
                    else
                        StatusMessage = result.Message ?? (_isRestoreMode ? "재등록에 실패했습니다." : "등록에 실패했습니다.");
                }
                catch (Exception ex)
                {
                    // Any exception from the snapshot or the API call is caught here and shown as
                    // the status message.
                    StatusMessage = $"오류: {ex.Message}";
                }
            }, () => CanSave);

            CancelCommand = new RelayCommand(() =>
            {
                CloseRequested?.Invoke(false);
                // The body is synchronous and returns a completed task to fit the same delegate
                // shape as the async save body.
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// 일반 모드 초기화
        /// </summary>
        public void Reset()
        {
            // Writes the field directly and raises the three notifications itself. The Name and
            // StudentCode setters below then re-evaluate the save button.
            _isRestoreMode = false;
            _restoreTargetStudentId = 0;
            OnPropertyChanged(nameof(IsRestoreMode));
            OnPropertyChanged(nameof(TitleText));
            OnPropertyChanged(nameof(SaveButtonText));
            Name = string.Empty;
            StudentCode = string.Empty;
            // Returns the panel to reading level 1, as in the constructor.
            Panel.ApplyReadingLevel(1);
            HasLevelTestResult = false;
            DisplayWordLevel = 0;
            DisplayGrammarLevel = 0;
            DisplayReadingLevel = 0;
            StatusMessage = string.Empty;
        }

        /// <summary>
        /// 재등록 모드 초기화
        /// </summary>
        public void PrepareForRestore(int studentId, string originalName, string originalStudentCode)
        {
            // The id is stored before the mode flips, so a save made from restore mode always has
            // its target.
            _restoreTargetStudentId = studentId;
            IsRestoreMode = true;
            // Prefilled from the existing record, so saving is enabled right away when both values
            // are non-blank.
            Name = originalName;
            StudentCode = originalStudentCode;
            Panel.ApplyReadingLevel(1);
            HasLevelTestResult = false;
            DisplayWordLevel = 0;
            DisplayGrammarLevel = 0;
            DisplayReadingLevel = 0;
            StatusMessage = string.Empty;
        }

        /// <summary>
        /// 레벨 테스트 완료 후 호출.
        /// 상단 레벨 요약 표시 + 모듈 레벨 자동 프리필.
        /// </summary>
        public void PrepareForLevelTest(LevelTestSubmissionForPrefill prefill)
        {
            // 일반 모드로 전환
            _isRestoreMode = false;
            // A level test always switches to add mode, even if the dialog was last prepared for
            // restore.
            _restoreTargetStudentId = 0;
            OnPropertyChanged(nameof(IsRestoreMode));
            OnPropertyChanged(nameof(TitleText));
            OnPropertyChanged(nameof(SaveButtonText));

            // 이름은 레벨테스트 결과에 저장된 학생 이름으로 프리셋
            Name = prefill.StudentName;

            // StudentCode: 원내 미등록 학생이므로 비워둠
            StudentCode = string.Empty;

            // Sets the panel from the confirmed reading level before the loop below assigns
            // individual row levels.
            Panel.ApplyReadingLevel(prefill.ReadingConfirmedLevel);

            // ---------------------------------------------------------
            // 레벨테스트 확정 레벨에 기반한 모듈별 레벨 산정 (기준치 -1/-2 적용)
            // ---------------------------------------------------------
            var wordLevel = prefill.WordConfirmedLevel;
            var grammarLevel = prefill.GrammarConfirmedLevel;
            var readingLevel = prefill.ReadingConfirmedLevel;

            // 작문·구문 레벨 (문법 -1), 말하기·듣기 레벨 (단어 -2), 최소 1
            var writingLevel = Math.Max(grammarLevel - 1, 1);
            // Speaking and listening use this value: word level minus 2, floored at 1. Word 5
            // gives 3, and word 2 gives 1. The writing value above is grammar minus 1, floored at
            // 1, so grammar 1 stays 1.
            var syntaxLevel = Math.Max(wordLevel - 2, 1);

            // 각 모듈 행에 레벨 적용
            foreach (var row in Panel.Modules)
            {
                // Matching is exact and case-sensitive. Rows with any other module name keep the
                // level they already had.
                switch (row.ModuleName)
                {
                    case "READING":
                    case "READING2":
                        row.Level = readingLevel;
                        break;
                    case "WORD":
                        row.Level = wordLevel;
                        break;
                    case "GRAMMAR":
                        row.Level = grammarLevel;
                        break;
                    case "WRITING":
                    case "SYNTAX":
                        row.Level = writingLevel;
                        break;
                    case "SPEAKING":
                    case "LISTENING":
                        row.Level = syntaxLevel;
                        break;
                }
            }

            // The summary shows the raw confirmed levels, not the derived ones written to the
            // rows.
            HasLevelTestResult = true;
            DisplayWordLevel = wordLevel;
            DisplayGrammarLevel = grammarLevel;
            DisplayReadingLevel = readingLevel;
            // Clears any error message left from an earlier save attempt.
            StatusMessage = string.Empty;
        }
    }
}
