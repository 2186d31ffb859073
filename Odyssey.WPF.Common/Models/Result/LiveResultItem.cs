using System.Globalization;
using Odyssey.WPF.Common.Models.Diagnosis;

namespace Odyssey.WPF.Common.Models.Result;

/// <summary>7개 모듈 결과 통합 한 줄 (실시간 결과 목록, 대시보드, 인쇄).</summary>
public class LiveResultItem
{
    public long ResultId { get; set; }
    public int StudentId { get; set; }
    public string StudentName { get; set; } = "";
    /// <summary>WORD | GRAMMAR | SYNTAX | READING | SPEAKING | WRITING | LISTENING</summary>
    public string Module { get; set; } = "";
    public int Level { get; set; }
    public int UnitNo { get; set; }
    public int ScoreFirst { get; set; }
    public int ScoreFinal { get; set; }
    public int TotalCount { get; set; }
    public int CorrectCount { get; set; }
    /// <summary>WORD_CLEARED | WORD_FAILED | ADVANCED_CLEARED ...</summary>
    public string SessionType { get; set; } = "";
    /// <summary>서버가 보낸 문자열 그대로.</summary>
    public string CompletedAt { get; set; } = "";
    public int? ClassId { get; set; }
    public string ClassName { get; set; } = "";

    /// <summary>모듈 한글 이름, 예: "단어".</summary>
    public string ModuleDisplay => ModuleNames.ToKorean(Module);

    public string SessionTypeDisplay => SessionType switch
    {
        "WORD_CLEARED" => "단어 통과",
        "WORD_FAILED" => "단어 미통과",
        "ADVANCED_CLEARED" => $"{ModuleDisplay} 완료",
        "" => ModuleDisplay,
        _ => $"{ModuleDisplay} {SessionType}"
    };

    public string LevelDisplay => $"Lv{Level} U{UnitNo}";

    /// <summary>완료 시각의 시:분, 해석할 수 없으면 원문.</summary>
    public string TimeDisplay =>
        DateTime.TryParse(CompletedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t.ToString("HH:mm")
            : CompletedAt;

    /// <summary>반별 묶음 기준. 반이 없으면 "미배정".</summary>
    public string ClassNameDisplay => string.IsNullOrWhiteSpace(ClassName) ? "미배정" : ClassName;
}

public class WordResultSummary
{
    public long ResultId { get; set; }
    public int StudentId { get; set; }
    public string SessionType { get; set; } = "";
    public int Level { get; set; }
    public int UnitNo { get; set; }
    public int TotalCount { get; set; }
    public int CorrectCount { get; set; }
    public int ScoreFinal { get; set; }
    public int ScoreFirst { get; set; }
    public string CompletedAt { get; set; } = "";
}
