/*
 * Data rows for reading content: single words with a meaning, and sentences whose English and
 * Korean texts split into chunks on '/'.
 */
namespace Odyssey.WPF.Common.Models.Content.Reading;

/// <summary>독해 단어 (rdg_word).</summary>
public class ReadingWord
{
    public int WordId { get; set; }
    public string Word { get; set; } = "";
    public string Meaning { get; set; } = "";
}

/// <summary>독해 문장 (rdg_sentence). 영문과 해석은 청크마다 '/' 로 나뉜다.</summary>
public class ReadingSentence
{
    public int SentenceId { get; set; }
    public string EngText { get; set; } = "";
    public string KorText { get; set; } = "";

    public string[] GetEngChunks() => Split(EngText);
    public string[] GetKorChunks() => Split(KorText);

    /// <summary>
    /// Trims each piece and drops empty ones, so "I / like /  / it/" gives ["I", "like", "it"]. The
    /// English and Korean counts are not compared.
    /// </summary>
    private static string[] Split(string text) =>
        text.Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
}
