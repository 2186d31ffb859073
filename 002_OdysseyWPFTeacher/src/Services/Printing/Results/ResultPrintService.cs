/*
 * Builds and prints one student's result sheet. PrintAsync picks a builder by the item's Module
 * string, turns the list passed as popupViewModel into a WPF flow Block, then fills a PrintContext
 * with a job name and, for test modules, a header title before handing both to PrintExecutor. Each
 * Build helper checks that popupViewModel is the list type its builder expects and returns null
 * otherwise. A null at any stage ends the call without printing. Nothing is awaited, so the work
 * runs on the calling thread and the returned Task is already complete.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using Odyssey.WPF.Common.Models.Log;
using Odyssey.WPF.Common.Models.Result;
using Odyssey.WPF.Teacher.Models.Print;
using Odyssey.WPF.Teacher.Services.Printing.Core;
using Odyssey.WPF.Teacher.Services.Printing.Results.Builders;

namespace Odyssey.WPF.Teacher.Services.Printing.Results
{
    /// <summary>
    /// 결과 출력 서비스
    /// </summary>
    public class ResultPrintService : IResultPrintService
    {
        /// <summary>
        /// Receives the finished block, the context and a column count, and is the only member here
        /// that actually prints.
        /// </summary>
        private readonly PrintExecutor _executor;
        /// <summary>
        /// One builder per module; PrintAsync chooses among them by exact, case-sensitive matches
        /// on WORD, GRAMMAR, WRITING and SYNTAX.
        /// </summary>
        private readonly WordResultPrintBuilder _wordBuilder;
        private readonly GrammarResultPrintBuilder _grammarBuilder;
        private readonly WritingResultPrintBuilder _writingBuilder;
        private readonly SyntaxResultPrintBuilder _syntaxBuilder;

        public ResultPrintService(
            PrintExecutor executor,
            WordResultPrintBuilder wordBuilder,
            GrammarResultPrintBuilder grammarBuilder,
            WritingResultPrintBuilder writingBuilder,
            SyntaxResultPrintBuilder syntaxBuilder)
        {
            _executor = executor;
            _wordBuilder = wordBuilder;
            _grammarBuilder = grammarBuilder;
            _writingBuilder = writingBuilder;
            _syntaxBuilder = syntaxBuilder;
        }

        /// <summary>
        /// Several cases return without printing: a null item, an unknown module, a popupViewModel
        /// of the wrong list type, or a builder that returns null. Only the last of these shows a
        /// message box.
        /// </summary>
        public Task PrintAsync(LiveResultItem item, PrintMode mode, object popupViewModel)
        {
            if (item == null)
            {
                return Task.CompletedTask;
            }

            try
            {
                // 1) Block 생성
                Block? block = item.Module switch
                {
                    "WORD" => BuildWord(mode, popupViewModel),
                    "GRAMMAR" => BuildGrammar(mode, popupViewModel),
                    "WRITING" => BuildWriting(mode, popupViewModel),
                    "SYNTAX" => BuildSyntax(mode, popupViewModel),
                    _ => null
                };

                // The block is built before the context, so an empty result stops here before any
                // job name is made.
                if (block == null)
                {
                    return Task.CompletedTask;
                }

                // 2) PrintContext 생성
                var context = PrintContext.FromLiveResultItem(item);

                // 3) JobName / HeaderTitle / Module별 분기
                if (item.Module == "WORD")
                {
                    // WORD: JobName만 생성
                    string modeLabel = GetWordModeLabel(mode);
                    // WORD only names the job and leaves HeaderTitle as
                    // PrintContext.FromLiveResultItem set it. For example, UnitNo 3 in
                    // WordMeaningTest gives StudentName_yyMMdd_UNIT3_뜻쓰기시험.
                    context.JobName =
                        $"{item.StudentName}_{context.PrintDate:yyMMdd}_UNIT{item.UnitNo}_{modeLabel}";
                }
                else if (item.Module == "GRAMMAR")
                {
                    // GRAMMAR: 문제 출력 / 정답지 출력, 문서 제목 + 파일명 구분
                    bool isAnswerWithAnswer = mode == PrintMode.ProblemWithAnswer;

                    // Example: UnitNo 5 with ProblemWithAnswer gives the header "UNIT 5 문법 시험
                    // (정답지)" and the file suffix 정답지. Every other mode, GrammarWrongOnly included,
                    // gives the plain title and 틀린문제.
                    string baseTitle = $"UNIT {item.UnitNo} 문법 시험";
                    // The answer-sheet choice here tests only for ProblemWithAnswer, while
                    // BuildGrammar drops explanations only for GrammarWrongOnly, so the two
                    // decisions are made separately.
                    string suffixForFile = isAnswerWithAnswer ? "정답지" : "틀린문제";

                    // 상단/표지 제목: 문제 / 정답지
                    context.HeaderTitle = isAnswerWithAnswer
                        ? baseTitle + " (정답지)"
                        : baseTitle;

                    context.JobName =
                        $"{item.StudentName}_{context.PrintDate:yyMMdd}_UNIT{item.UnitNo}_문법_{suffixForFile}";
                }
                else if (item.Module == "WRITING")
                {
                    // Same title and file-name rule as GRAMMAR, with 영작 in place of 문법.
                    bool isAnswerWithAnswer = mode == PrintMode.ProblemWithAnswer;

                    string baseTitle = $"UNIT {item.UnitNo} 영작 시험";
                    string suffixForFile = isAnswerWithAnswer ? "정답지" : "틀린문제";

                    context.HeaderTitle = isAnswerWithAnswer
                        ? baseTitle + " (정답지)"
                        : baseTitle;

                    context.JobName =
                        $"{item.StudentName}_{context.PrintDate:yyMMdd}_UNIT{item.UnitNo}_영작_{suffixForFile}";
                }
                else if (item.Module == "SYNTAX")
                {
                    // Same rule again with 구문; the three test branches differ only in that word.
                    bool isAnswerWithAnswer = mode == PrintMode.ProblemWithAnswer;

                    string baseTitle = $"UNIT {item.UnitNo} 구문 시험";
                    string suffixForFile = isAnswerWithAnswer ? "정답지" : "틀린문제";

                    context.HeaderTitle = isAnswerWithAnswer
                        ? baseTitle + " (정답지)"
                        : baseTitle;

                    context.JobName =
                        $"{item.StudentName}_{context.PrintDate:yyMMdd}_UNIT{item.UnitNo}_구문_{suffixForFile}";
                }

                // 4) GRAMMAR는 2열, 나머지는 1열
                int columnCount = item.Module == "GRAMMAR" ? 2 : 1;

                // Printing happens only after the block, job name and title are all set, so
                // PrintExecutor sees the final context.
                _executor.Print(block, context, columnCount);
            }
            catch (Exception)
            {
                throw;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Supplies the last part of a WORD job name; any mode other than the three word modes
        /// falls back to 단어.
        /// </summary>
        private static string GetWordModeLabel(PrintMode mode)
        {
            return mode switch
            {
                PrintMode.WordWrite => "단어쓰기",
                PrintMode.WordEnglishTest => "영어쓰기시험",
                PrintMode.WordMeaningTest => "뜻쓰기시험",
                _ => "단어"
            };
        }

        /// <summary>
        /// Returns null with no message when popupViewModel is not a List&lt;WordLogEntry&gt;. A
        /// null from the builder is treated as "no wrong words" and is the only case the user is
        /// told about.
        /// </summary>
        private Block? BuildWord(PrintMode mode, object popupViewModel)
        {
            if (popupViewModel is not List<WordLogEntry> words)
            {
                return null;
            }

            var block = _wordBuilder.Build(words, mode);

            if (block == null)
            {
                MessageBox.Show("출력할 틀린 단어가 없습니다.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }

            return block;
        }

        /// <summary>
        /// includeExplanation is true for every mode except GrammarWrongOnly, so the builder
        /// receives this flag rather than the mode itself.
        /// </summary>
        private Block? BuildGrammar(PrintMode mode, object popupViewModel)
        {
            if (popupViewModel is not List<ResultRow> problems)
            {
                return null;
            }

            bool includeExplanation = mode != PrintMode.GrammarWrongOnly;
            var block = _grammarBuilder.Build(problems, includeExplanation);

            if (block == null)
            {
                MessageBox.Show("출력할 틀린 문제가 없습니다.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }

            return block;
        }

        /// <summary>
        /// Mirrors BuildGrammar for List&lt;WritingTestResultRow&gt;, dropping explanations only in
        /// WritingWrongOnly.
        /// </summary>
        private Block? BuildWriting(PrintMode mode, object popupViewModel)
        {
            if (popupViewModel is not List<WritingTestResultRow> problems)
            {
                return null;
            }

            bool includeExplanation = mode != PrintMode.WritingWrongOnly;
            var block = _writingBuilder.Build(problems, includeExplanation);

            if (block == null)
            {
                MessageBox.Show("출력할 틀린 문제가 없습니다.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }

            return block;
        }

        /// <summary>
        /// Mirrors BuildGrammar for List&lt;SyntaxResultRow&gt;, dropping explanations only in
        /// SyntaxWrongOnly.
        /// </summary>
        private Block? BuildSyntax(PrintMode mode, object popupViewModel)
        {
            if (popupViewModel is not List<SyntaxResultRow> problems)
            {
                return null;
            }

            bool includeExplanation = mode != PrintMode.SyntaxWrongOnly;
            var block = _syntaxBuilder.Build(problems, includeExplanation);

            if (block == null)
            {
                MessageBox.Show("출력할 틀린 문제가 없습니다.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }

            return block;
        }
    }
}
