/*
 * Data rows for the three level test question kinds: words, grammar and reading. Each holds an id,
 * the question text and its main answer or meaning.
 */
namespace Odyssey.WPF.Common.Models.Content.LevelTest;

/// <summary>레벨테스트 단어 문항 (lvt_word).</summary>
public class LevelTestWord
{
    public int WordId { get; set; }
    /// <summary>
    /// Strings start empty rather than null, so a new object binds without null checks.
    /// </summary>
    public string Word { get; set; } = "";
    public string PrimaryMeaning { get; set; } = "";
}

/// <summary>레벨테스트 문법 문항 (lvt_grammar).</summary>
public class LevelTestGrammar
{
    public int GrammarId { get; set; }
    public string QuestionText { get; set; } = "";
    public string PrimaryAnswer { get; set; } = "";
}

/// <summary>레벨테스트 독해 문항 (lvt_reading).</summary>
public class LevelTestReading
{
    public int ReadingId { get; set; }
    public string Sentence { get; set; } = "";
    public string PrimaryTranslation { get; set; } = "";
}
