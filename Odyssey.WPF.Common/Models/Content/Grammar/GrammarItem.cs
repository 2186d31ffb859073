namespace Odyssey.WPF.Common.Models.Content.Grammar;

/// <summary>
/// 문법 문항 (grm_item). 객관식이면 Choice1 이 항상 정답이고, 주관식이면 Choice2 가 정답 근거로 쓰인다.
/// </summary>
public class GrammarItem
{
    public int GrammarId { get; set; }
    public string? Direction { get; set; }
    public string? Example { get; set; }
    public bool IsMultipleChoice { get; set; }
    public string? Choice1 { get; set; }
    public string? Choice2 { get; set; }
    public string? Choice3 { get; set; }
    public string? Choice4 { get; set; }
    public string? Choice5 { get; set; }
    public string? Comment2 { get; set; }
    public string? Comment3 { get; set; }
    public string? Comment4 { get; set; }
    public string? Comment5 { get; set; }
    public string? Answer { get; set; }
}
