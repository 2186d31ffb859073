/*
 * Lists the word, problem and wrong-answer-only layouts a result printout can use.
 */
namespace Odyssey.WPF.Teacher.Models.Print;

public enum PrintMode
{
    WordWrite,
    WordEnglishTest,
    WordMeaningTest,
    ProblemWithAnswer,
    GrammarWrongOnly,
    WritingWrongOnly,
    SyntaxWrongOnly,
}
