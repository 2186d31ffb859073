/*
 * Grading requests and replies for word, grammar, reading, writing and Korean chunk answers. Every
 * single-score reply inherits Success, Score and Error from GradeScoreResponse, while Korean
 * grading returns a list of scores. Six empty subclasses give each reply its own type name.
 */
namespace Odyssey.WebAPI.Models.Scoring;

public class GradeLevelTestWordRequest
{
    public int WordId { get; set; }
    public string EnglishWord { get; set; } = "";
    public string PrimaryMeaning { get; set; } = "";
    /// <summary>
    /// StudentAnswer is nullable in the three level-test requests, but it is a required string in
    /// the writing, grammar and word-meaning requests.
    /// </summary>
    public string? StudentAnswer { get; set; }
}

public class GradeLevelTestGrammarRequest
{
    public int GrammarId { get; set; }
    /// <summary>"ESSAY" 이면 서술형 프롬프트 사용.</summary>
    public string QuestionType { get; set; } = "";
    public string Direction { get; set; } = "";
    public string QuestionText { get; set; } = "";
    public string PrimaryAnswer { get; set; } = "";
    public string? StudentAnswer { get; set; }
}

public class GradeLevelTestReadingRequest
{
    public int ReadingId { get; set; }
    public string Sentence { get; set; } = "";
    public string PrimaryTranslation { get; set; } = "";
    public string? StudentAnswer { get; set; }
}

public class GradeScoreResponse
{
    public bool Success { get; set; }
    public int Score { get; set; }
    /// <summary>
    /// Error defaults to empty, so a reply built without an error still carries a string rather
    /// than null.
    /// </summary>
    public string Error { get; set; } = "";
}

public class GradeLevelTestWordResponse : GradeScoreResponse { }
public class GradeLevelTestGrammarResponse : GradeScoreResponse { }
public class GradeLevelTestReadingResponse : GradeScoreResponse { }
public class GradeWritingResponse : GradeScoreResponse { }
public class GradeGrammarResponse : GradeScoreResponse { }
public class GradeWordMeaningResponse : GradeScoreResponse { }

public class KoreanChunk
{
    public string Eng { get; set; } = "";
    public string Kor { get; set; } = "";
}

public class GradeKoreanRequest
{
    public int Senno { get; set; }
    /// <summary>
    /// Each chunk holds an English part and its Korean text, and GradeKoreanResponse returns Scores
    /// as a list rather than one Score.
    /// </summary>
    public List<KoreanChunk> Chunks { get; set; } = new();
}

public class GradeKoreanResponse
{
    public bool Success { get; set; }
    public List<int> Scores { get; set; } = new();
    public string Error { get; set; } = "";
}

public class GradeWritingRequest
{
    public int SentenceId { get; set; }
    public string KorText { get; set; } = "";
    public string EngText { get; set; } = "";
    /// <summary>
    /// EngText2 is an optional second English text alongside EngText.
    /// </summary>
    public string? EngText2 { get; set; }
    public string StudentAnswer { get; set; } = "";
}

public class GradeGrammarRequest
{
    public int ItemId { get; set; }
    public string Direction { get; set; } = "";
    public string? Example { get; set; }
    public string MainAnswer { get; set; } = "";
    /// <summary>
    /// ExtraAnswers is nullable, so a request may send only MainAnswer.
    /// </summary>
    public List<string>? ExtraAnswers { get; set; }
    public string StudentAnswer { get; set; } = "";
}

public class GradeWordMeaningRequest
{
    public int WordId { get; set; }
    public string Word { get; set; } = "";
    public string AnswerMeaning { get; set; } = "";
    public string StudentAnswer { get; set; } = "";
}
