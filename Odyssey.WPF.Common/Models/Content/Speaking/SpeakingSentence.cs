/*
 * Data row for one speaking sentence: its id with English and Korean text.
 */
namespace Odyssey.WPF.Common.Models.Content.Speaking;

/// <summary>말하기 문장 (spk_sentence).</summary>
public class SpeakingSentence
{
    public int SentenceId { get; set; }
    public string SentenceEn { get; set; } = "";
    public string SentenceKo { get; set; } = "";
}
