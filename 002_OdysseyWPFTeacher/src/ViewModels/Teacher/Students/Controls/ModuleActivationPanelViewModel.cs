using System.Collections.Generic;
using System.Collections.ObjectModel;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Teacher.Services.Domain;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Controls;

/// <summary>
/// 학생 모듈 활성화 패널 VM.
/// 9개 모듈: 리딩 / 단어 / 문법 / 구문 / 리딩2 / 듣기 / 말하기 / 영작 / 파닉스
/// </summary>
public class ModuleActivationPanelViewModel : BaseViewModel
{
    /// <summary>
    /// Order matters: ReadingRow reads Modules[0], so READING must stay first in this table.
    /// </summary>
    private static readonly (string Name, string Display)[] _moduleDefinitions = new[]
    {
        ("READING",   "리딩"),
        ("WORD", "단어"),
        ("GRAMMAR",   "문법"),
        ("SYNTAX",    "구문"),
        ("READING2",  "리딩2"),
        ("LISTENING", "듣기"),
        ("SPEAKING",  "말하기"),
        ("WRITING",   "영작"),
        ("PHONICS",   "파닉스"),
    };

    public ObservableCollection<ModuleActivationRow> Modules { get; } = new();

    /// <summary>신규 학생 등록 모드 여부. true 이면 리딩 레벨 변경 시 나머지 모듈 초기화 필수.</summary>
    public bool IsInitialRegistration { get; set; }

    /// <summary>리딩 행 반환. 읽기 레벨 변경 시 외부에서 호출.</summary>
    public ModuleActivationRow ReadingRow => Modules[0]; // Modules[0]=READING

    public RelayCommand<ModuleActivationRow> ToggleActiveCommand { get; }
    public RelayCommand<object> SetLevelCommand { get; }

    /// <summary>A/AH/H/X 라벨 클릭 토글 커맨드 — ToggleButton Style 대체.</summary>
    public RelayCommand<ModuleActivationRow> ToggleHomeworkCommand { get; }

    /// <summary>P1/P2 라벨 클릭 페이스 토글 커맨드 — ToggleButton Style 대체.</summary>
    public RelayCommand<ModuleActivationRow> TogglePaceCommand { get; }

    /// <summary>
    /// 사용자(원장/강사) 명시 액션 시 발화 — 좌측 체크박스 자동 ON 트리거용.
    /// 트리거: ToggleActiveCommand / SetLevelCommand / ToggleHomeworkCommand / TogglePaceCommand 실행 시.
    /// </summary>
    public event System.Action<ModuleActivationRow>? ModuleChanged;

    public ModuleActivationPanelViewModel()
    {
        // Rows are built once here and never added or removed, so index and module name stay fixed
        // for the panel's life.
        foreach (var (name, display) in _moduleDefinitions)
            Modules.Add(new ModuleActivationRow(name, display));

        // Turning A off also clears H, and turning it on always sets H, so this command only moves
        // between X-or-H and AH, never leaves A alone.
        ToggleActiveCommand = new RelayCommand<ModuleActivationRow>(row =>
        {
            if (row == null) return;
            row.IsActive = !row.IsActive;
            if (!row.IsActive)
            {
                row.IsHomework = false;
            }
            else
            {
                // A ON 시 H 자동 ON — A 와 H 는 페어 디자인 (대소문자 표기, AH = A + H)
                // 기존값 보존 안 함. AH 뱃지 표시 = 정상.
                row.IsHomework = true;
            }
            ModuleChanged?.Invoke(row);
        });
        SetLevelCommand = new RelayCommand<object>(param =>
        {
            // The level parameter must arrive as a two-element array of row and int; any other
            // shape is ignored without raising ModuleChanged.
            if (param is not object[] args || args.Length != 2) return;
            if (args[0] is not ModuleActivationRow row) return;

            int level;
            if (args[1] is int lv) level = lv;
            else return;

            // IsLevelEditable=false 행은 레벨 변경 불가 (READING 만 예외)
            if (row.ModuleName != "READING" && !row.IsLevelEditable) return;

            // READING passes even when its row is not level-editable, so the reading level can be
            // set while the reading module is X.
            if (row.ModuleName == "READING")
            {
                if (IsInitialRegistration)
                {
                    // 신규 등록: 전체 모듈 기본값 초기 적용
                    ApplyReadingLevel(level);
                    // Null is raised here because every row changed; handlers of ModuleChanged
                    // must accept a null row.
                    ModuleChanged?.Invoke(null!);
                }
                else
                {
                    // 수정 모드: 리딩 레벨만 변경, 나머지 모듈값은 StudentLoc에서 로드된 값 유지
                    row.Level = level;
                    ModuleChanged?.Invoke(row);
                }
            }
            else
            {
                row.Level = level;
                ModuleChanged?.Invoke(row);
            }
        });

        ToggleHomeworkCommand = new RelayCommand<ModuleActivationRow>(row =>
        {
            if (row == null) return;
            // Clicks cycle AH, A, H, X and back to AH; each step changes at most what is needed to
            // reach the next badge.
            if (row.IsActive && row.IsHomework)       { row.IsHomework = false; }  // AH → A
            else if (row.IsActive && !row.IsHomework) { row.IsActive = false; row.IsHomework = true; }  // A → H
            else if (!row.IsActive && row.IsHomework) { row.IsHomework = false; }  // H → X
            else { row.IsActive = true; row.IsHomework = true; }  // X → AH
            ModuleChanged?.Invoke(row);
        });

        TogglePaceCommand = new RelayCommand<ModuleActivationRow>(row =>
        {
            if (row == null) return;
            // Pace cannot be toggled on an X row, matching the level lock.
            if (!row.IsLevelEditable) return;
            // Any stored pace other than 1 becomes 1 here, so an out-of-range value is reset on
            // the first click.
            row.Pace = (row.Pace == 1) ? 2 : 1;  // P1 ↔ P2 오직
            ModuleChanged?.Invoke(row);
        });
    }

    /// <summary>
    /// 리딩 레벨 변경 시 연결 모듈 기본값 적용.
    /// DefaultModuleActivationService.GetDefaultActivation() 사용.
    /// 신규 학생 등록 전용 — 모든 모듈 레벨을 리딩 레벨로 설정.
    /// </summary>
    public void ApplyReadingLevel(int readingLevel)
    {
        // A module missing from the defaults is treated as inactive rather than raising an error.
        var defaults = DefaultModuleActivationService.GetDefaultActivation(readingLevel);

        foreach (var row in Modules)
        {
            // IsActive 와 IsHomework 는 동일값 (ToggleActiveCommand 에서 동시 변경됨) → 1 이면 AH
            row.IsActive = defaults.TryGetValue(row.ModuleName, out var val) && val == 1;
            // Every row gets the reading level, including inactive ones, so a later A click starts
            // from that level.
            row.Level = readingLevel;
            row.IsHomework = row.IsActive;  // AH 뱃지 — 기본값 모듈은 과제도 ON
            row.Pace = 1;
        }
    }

    /// <summary>
    /// 학생 수정 모드: DB에서 로드된 모듈별 {level, isActive} 딕셔너리를 패널에 복원.
    /// </summary>
    public void LoadFromUserLocs(IReadOnlyDictionary<string, (int Level, bool IsActive)> locs)
    {
        foreach (var row in Modules)
        {
            if (locs.TryGetValue(row.ModuleName, out var loc))
            {
                row.Level     = loc.Level;
                row.IsActive  = loc.IsActive;
                row.IsHomework = loc.IsActive;  // AH 뱃지 — 활성 모듈은 A+H 상태
                // This overload carries no pace or homework, so pace resets to P1 and H mirrors A,
                // giving only AH or X.
                row.Pace      = 1;  // P1(일반) 기본값
            }
            else
            {
                // 학원에 해당 모듈 있으나 학생 행이 없으면 미사용 상태
                row.Level      = 0;
                row.IsActive   = false;
                row.IsHomework = false;
                row.Pace       = 1;
            }
        }
    }

    /// <summary>is_homework / pace 3-state 비트 포함.</summary>
    public void LoadFromUserLocsFull(IReadOnlyDictionary<string, (int Level, bool IsActive, bool IsHomework, int Pace)> locs)
    {
        foreach (var row in Modules)
        {
            if (locs.TryGetValue(row.ModuleName, out var loc))
            {
                row.Level      = loc.Level;
                row.IsActive   = loc.IsActive;
                row.IsHomework = loc.IsHomework;
                // Pace is clamped to 1..2, e.g. a stored 0 becomes 1 and 3 becomes 2.
                row.Pace       = loc.Pace < 1 ? 1 : (loc.Pace > 2 ? 2 : loc.Pace);
            }
            else
            {
                row.Level      = 0;
                row.IsActive   = false;
                row.IsHomework = false;
                row.Pace       = 1;
            }
        }
    }

    /// <summary>
    /// 현재 패널 상태를 딕셔너리 스냅샷으로 반환.
    /// </summary>
    public (Dictionary<string, int> Levels, Dictionary<string, int> IsActiveMap) Snapshot()
    {
        var levels = new Dictionary<string, int>();
        var isActiveMap = new Dictionary<string, int>();
        foreach (var row in Modules)
        {
            // Levels follow A only: an H-only row reports level 0 here but keeps its level in
            // SnapshotFull.
            levels[row.ModuleName]    = row.IsActive ? row.Level : 0;
            isActiveMap[row.ModuleName] = row.IsActive ? 1 : 0;
        }
        return (levels, isActiveMap);
    }

    /// <summary>4종 dict 일괄 반환 (module_levels / module_active / module_homework / module_pace).</summary>
    public (
        Dictionary<string, int> Levels,
        Dictionary<string, int> IsActive,
        Dictionary<string, int> IsHomework,
        Dictionary<string, int> Pace)
        SnapshotFull()
    {
        var levels  = new Dictionary<string, int>();
        var active  = new Dictionary<string, int>();
        var hw      = new Dictionary<string, int>();
        var pace    = new Dictionary<string, int>();
        foreach (var row in Modules)
        {
            // Levels follow A or H, so an H-only row with level 4 saves 4, while an X row saves 0
            // whatever its level.
            levels[row.ModuleName] = row.IsLevelEditable ? row.Level : 0;  // bit=0 모듈은 level=0 강제
            active[row.ModuleName] = row.IsActive ? 1 : 0;
            hw[row.ModuleName]     = row.IsHomework ? 1 : 0;
            // Pace is written as stored, without the clamp used on load.
            pace[row.ModuleName]   = row.Pace;
        }
        return (levels, active, hw, pace);
    }
}
