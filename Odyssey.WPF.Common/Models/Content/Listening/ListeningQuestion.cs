namespace Odyssey.WPF.Common.Models.Content.Listening;

/// <summary>듣기 문항 (lst_solved). Answer 는 정답 보기 번호.</summary>
public class ListeningQuestion
{
    public int ListId { get; set; }
    public string? Direction { get; set; }
    public int Answer { get; set; }
}
