namespace Odyssey.WPF.Common.Models.Content.Syntax;

/// <summary>구문 문장 (syn_solved / syn_rv_solved). 청크 열은 '/' 로 나뉜다.</summary>
public class SyntaxSentence
{
    public int SentenceId { get; set; }
    public string? EngText { get; set; }
    public string? EngChunk { get; set; }
    public string? KorChunk { get; set; }
    public string? SyntaxChunk { get; set; }
}
