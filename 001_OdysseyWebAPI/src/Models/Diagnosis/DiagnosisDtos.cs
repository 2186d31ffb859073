/*
 * Plain data shapes for diagnosis work: a pending diagnosis entry tied to a student, module and
 * result, a basic student card, per-module status rows, a student context and a diagnosis outcome.
 * The classes hold no logic and call nothing. Non-nullable strings start as "" so readers get no
 * null unless one is assigned.
 */
namespace Odyssey.WebAPI.Models.Diagnosis;

public class PendingDiagnosisDto
{
    public long PendingId { get; set; }
    public int StudentId { get; set; }
    public string StudentName { get; set; } = "";
    public string Module { get; set; } = "";
    public long ResultId { get; set; }
    /// <summary>
    /// Nullable, unlike ResultId, so an entry can exist without a diagnosis id.
    /// </summary>
    public long? DiagnosisId { get; set; }
    public string DiagnosisText { get; set; } = "";
    public string? PrescriptionText { get; set; }
    /// <summary>JSON 배열 문자열 (List&lt;WrongItemDto&gt; 직렬화).</summary>
    public string? WrongItems { get; set; }
    public int Score { get; set; }
    /// <summary>CACHE | GPT</summary>
    public string Source { get; set; } = "";
    /// <summary>
    /// Times are kept as strings rather than DateTime, so any parsing is left to whoever reads
    /// them.
    /// </summary>
    public string CreatedAt { get; set; } = "";
    public string? AcknowledgedAt { get; set; }
    public int? AcknowledgedBy { get; set; }
}

public class StudentCardBasicDto
{
    public int StudentId { get; set; }
    public string StudentCode { get; set; } = "";
    public string Name { get; set; } = "";
    public int ClassId { get; set; }
}

public class ModuleStatusDto
{
    public string Module { get; set; } = "";
    /// <summary>NotStarted | InProgress | ReStudying | ReStudy | Completed</summary>
    public string Status { get; set; } = "";
    public int BestScore { get; set; }
    public int AttemptCount { get; set; }
    public string? CompletedAt { get; set; }
    public string PositionLabel { get; set; } = "";
    public string? SessionStartedAt { get; set; }
    public long? ResultId { get; set; }
    /// <summary>오늘 결과가 없으면 0 (teacher 클라이언트는 정수로 읽는다).</summary>
    public int Level { get; set; }
    public int UnitNo { get; set; }
}

/// <summary>
/// 진단 대상 오답 한 건. 호출부가 아직 없어 항목 필드는 정해지지 않았고,
/// 목록째 DATA_DIAGNOSIS_PENDING.wrong_items 에 JSON 으로 저장된다.
/// </summary>
public class WrongItemDto
{
}

public class StudentContextDto
{
    public int StudentId { get; set; }
    public string Name { get; set; } = "";
    public int Level { get; set; }
}

public class DiagnosisResultDto
{
    /// <summary>
    /// Error and both texts start as empty strings, so a failed result still gives readers non-null
    /// text.
    /// </summary>
    public bool Success { get; set; }
    public string Error { get; set; } = "";
    public string DiagnosisText { get; set; } = "";
    public string PrescriptionText { get; set; } = "";
}
