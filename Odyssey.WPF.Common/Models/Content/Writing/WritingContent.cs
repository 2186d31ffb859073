namespace Odyssey.WPF.Common.Models.Content.Writing;

/// <summary>영작 문장 (wrt_solved). EngText 의 [ ] 는 빈칸.</summary>
public class WritingSentence
{
    public int SentenceId { get; set; }
    public int LineNo { get; set; }
    public string? KorText { get; set; }
    public string? EngText { get; set; }
}

/// <summary>영작 받아쓰기 패턴 문장 (wrt_pattern_speaking).</summary>
public class WritingPatternSpeaking
{
    public int PatternId { get; set; }
    public string? SentenceKo { get; set; }
    public string? SentenceEn { get; set; }
}
