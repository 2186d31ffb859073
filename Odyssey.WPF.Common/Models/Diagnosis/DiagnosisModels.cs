/*
 * Data rows for the diagnosis screens: a diagnosis awaiting the teacher, a minimal student card
 * and one module's status for today. A lookup turns module codes into Korean display names for
 * that status row.
 */
namespace Odyssey.WPF.Common.Models.Diagnosis;

public class PendingDiagnosis
{
    public long PendingId { get; set; }
    public int StudentId { get; set; }
    public string StudentName { get; set; } = "";
    public string Module { get; set; } = "";
    public long ResultId { get; set; }
    /// <summary>
    /// Nullable, unlike ResultId, so a pending entry may have no linked diagnosis.
    /// </summary>
    public long? DiagnosisId { get; set; }
    public string DiagnosisText { get; set; } = "";
    public string? PrescriptionText { get; set; }
    public string? WrongItems { get; set; }
    public int Score { get; set; }
    public string Source { get; set; } = "";
    /// <summary>
    /// Timestamps are kept as the strings received, and nothing here parses them.
    /// </summary>
    public string CreatedAt { get; set; } = "";
    public string? AcknowledgedAt { get; set; }
    public int? AcknowledgedBy { get; set; }
}

public class StudentCardBasic
{
    public int StudentId { get; set; }
    public string StudentCode { get; set; } = "";
    public string Name { get; set; } = "";
    public int ClassId { get; set; }
}

/// <summary>학생 한 명의 오늘 모듈 한 줄 (진단 카드).</summary>
public class ModuleStatusRow
{
    public string Module { get; set; } = "";
    /// <summary>NotStarted | InProgress | ReStudying | ReStudy | Completed</summary>
    public string Status { get; set; } = "NotStarted";
    public int BestScore { get; set; }
    public int AttemptCount { get; set; }
    /// <summary>예: Lv3-U12</summary>
    public string PositionLabel { get; set; } = "";
    public string? CompletedAt { get; set; }
    public string? SessionStartedAt { get; set; }
    public long? ResultId { get; set; }
    public int Level { get; set; }
    public int UnitNo { get; set; }

    /// <summary>
    /// Computed on every read. A code not in the lookup is shown unchanged, so "VOCAB" stays
    /// "VOCAB".
    /// </summary>
    public string ModuleLabel => ModuleNames.ToKorean(Module);

    /// <summary>결과 로그 상세를 열 수 있는지 (결과가 한 건 이상 있을 때).</summary>
    public bool HasDetail => ResultId != null;
}

/// <summary>모듈 코드 → 화면 표시용 한글 이름.</summary>
public static class ModuleNames
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "word" is returned as "word", not translated.
    /// </summary>
    public static string ToKorean(string module) => module switch
    {
        "WORD" => "단어",
        "GRAMMAR" => "문법",
        "SYNTAX" => "구문",
        "READING" => "독해",
        "SPEAKING" => "말하기",
        "WRITING" => "영작",
        "LISTENING" => "듣기",
        _ => module
    };
}
