/*
 * Data row for one word item: its id, the word and its meaning.
 */
namespace Odyssey.WPF.Common.Models.Content.Word;

/// <summary>단어 콘텐츠 (wrd_word).</summary>
public class ContentWord
{
    public int WordId { get; set; }
    public string Word { get; set; } = "";
    public string Meaning { get; set; } = "";
}
