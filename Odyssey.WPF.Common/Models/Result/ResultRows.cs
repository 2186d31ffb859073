namespace Odyssey.WPF.Common.Models.Result;

// 결과 상세 화면과 인쇄에 쓰는 행. Mark 는 "⭕" 또는 "❌".

/// <summary>문법 문항 한 줄.</summary>
public class ResultRow
{
    public int Number { get; set; }
    /// <summary>
    /// Holds one of the two marks named at the top of this file, or stays empty.
    /// </summary>
    public string Mark { get; set; } = "";
    public string Direction { get; set; } = "";
    public string Example { get; set; } = "";
    public bool IsMultipleChoice { get; set; }
    public List<ResultChoiceLine> Choices { get; set; } = new();
    public string Comment { get; set; } = "";
    public string ShortAnswerInput { get; set; } = "";
    public string ShortAnswerCorrect { get; set; } = "";
}

public class ResultChoiceLine
{
    /// <summary>예: "1)"</summary>
    public string Number { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>"(학생 선택, 정답)", "(학생 선택)", "(정답)" 또는 "".</summary>
    public string Tag { get; set; } = "";
}

public class SyntaxResultRow
{
    public int Number { get; set; }
    public bool IsCorrect { get; set; }
    public string EngText { get; set; } = "";
    public List<ResultChunkCell> AnswerChunks { get; set; } = new();
    public List<ResultChunkCell> StudentSyntaxChunks { get; set; } = new();
    public bool SyntaxCorrect { get; set; }
    /// <summary>" / " 로 이은 정답 해석.</summary>
    public string KorAnswer { get; set; } = "";
    public string StudentKorInput { get; set; } = "";
    public bool KorCorrect { get; set; }
}

public class ResultChunkCell
{
    public string Words { get; set; } = "";
    public string Label { get; set; } = "";
    public bool IsCorrect { get; set; }
}

public class SpeakingResultRow
{
    public int Number { get; set; }
    /// <summary>
    /// Mark and IsCorrect are set separately, and nothing here keeps them in agreement.
    /// </summary>
    public string Mark { get; set; } = "";
    public string SentenceEn { get; set; } = "";
    public string SentenceKo { get; set; } = "";
    public string RecognizedText { get; set; } = "";
    public int MatchRate { get; set; }
    public bool IsCorrect { get; set; }
    public int MasteryBefore { get; set; }
    public int MasteryAfter { get; set; }
}

public class ReadingWordResultRow
{
    public int Number { get; set; }
    public string Mark { get; set; } = "";
    public string Word { get; set; } = "";
    public string Meaning { get; set; } = "";
    public string StudentInput { get; set; } = "";
    public int Score { get; set; }
    public bool IsCorrect { get; set; }
}

public class ReadingKorExamResultRow
{
    public int Number { get; set; }
    public string EngText { get; set; } = "";
    /// <summary>
    /// A double, while each chunk's Score is an int.
    /// </summary>
    public double AverageScore { get; set; }
    public List<ReadingKorExamChunkCell> Chunks { get; set; } = new();
}

public class ReadingKorExamChunkCell
{
    public string EngChunk { get; set; } = "";
    public string AnswerKor { get; set; } = "";
    public string StudentKor { get; set; } = "";
    /// <summary>
    /// A whole number, unlike the double KorScore kept in the chunk logs.
    /// </summary>
    public int Score { get; set; }
}

public class ReadingReadAlongResultRow
{
    public int Number { get; set; }
    public string EngText { get; set; } = "";
    public string KorText { get; set; } = "";
    public string StudentInput { get; set; } = "";
    public int Score { get; set; }
    /// <summary>Good | Mid | Bad</summary>
    public string ScoreCategory { get; set; } = "";
}

public class ListeningResultRow
{
    public int Number { get; set; }
    public string Mark { get; set; } = "";
    public string Direction { get; set; } = "";
    public string CorrectAnswer { get; set; } = "";
    public string StudentAnswer { get; set; } = "";
    public bool IsCorrect { get; set; }
}

public class WritingTestResultRow
{
    /// <summary>
    /// Writing rows use RowNo where the other row types use Number.
    /// </summary>
    public int RowNo { get; set; }
    public bool IsCorrect { get; set; }
    public string KorText { get; set; } = "";
    public string EngText { get; set; } = "";
    public string StudentAnswer { get; set; } = "";
    public int Score { get; set; }
    public string GradingSource { get; set; } = "";
}

public class WritingSpeakingTestResultRow
{
    public int RowNo { get; set; }
    public bool IsCorrect { get; set; }
    public string SentenceKo { get; set; } = "";
    public string SentenceEn { get; set; } = "";
    public string RecognizedText { get; set; } = "";
    public int Score { get; set; }
}
