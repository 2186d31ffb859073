/*
 * Prints the wrongly answered grammar questions from a result list as a WPF flow-document block.
 * Build keeps only rows marked "❌", adds one instruction paragraph, then adds each kept row's
 * question, optional example sentence, and either its choices or its short-answer pair. All the
 * paragraphs go into a nested section under one font. Whether answers are shown is fixed once by
 * includeAnswers and passed down to every per-problem helper.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Odyssey.WPF.Common.Models.Result;

namespace Odyssey.WPF.Teacher.Services.Printing.Results.Builders
{
    public class GrammarResultPrintBuilder
    {
        // 지시문, 번호·본문, 보기, 정답
        private const double DirectiveFontSize = 14;
        private const double NumberFontSize = 14;
        private const double QuestionFontSize = 14;
        private const double ExampleFontSize = 16;
        private const double ChoiceFontSize = 14;
        private const double ChoiceLabelFontSize = 10;
        private const double AnswerFontSize = 14;

        /// <summary>
        /// Returns null rather than an empty section when nothing was answered wrongly, so callers
        /// must check for null before adding the result to a document. Problems go into their own
        /// inner Section, placed after the directive.
        /// </summary>
        public Block Build(List<ResultRow> rows, bool includeAnswers = true)
        {
            var wrongRows = FilterWrongRows(rows);
            if (wrongRows.Count == 0) return null;

            var section = new Section
            {
                FontFamily = new FontFamily("맑은 고딕"),
                Foreground = Brushes.Black
            };

            section.Blocks.Add(BuildDirective());

            var problemSection = new Section();
            for (int i = 0; i < wrongRows.Count; i++)
            {
                AddProblemBlocks(problemSection, wrongRows[i], isFirst: i == 0, includeAnswers: includeAnswers);
            }
            section.Blocks.Add(problemSection);

            return section;
        }

        /// <summary>
        /// Null or empty input yields an empty list, which makes Build return null. A row counts as
        /// wrong only when Mark is exactly the "❌" string; any other mark is dropped.
        /// </summary>
        private List<ResultRow> FilterWrongRows(List<ResultRow> rows)
        {
            if (rows == null || rows.Count == 0) return new List<ResultRow>();
            return rows.Where(r => r.Mark == "❌").ToList();
        }

        private Block BuildDirective()
        {
            return new Paragraph(new Run("※ 틀린 문제를 다시 풀어보세요."))
            {
                FontSize = DirectiveFontSize,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 18)
            };
        }

        /// <summary>
        /// Blocks are appended in a fixed order: number and question, then the example if it has
        /// visible text, then the answer area. A non-multiple-choice row printed without answers
        /// gets no answer area at all, only its question and example.
        /// </summary>
        private void AddProblemBlocks(Section section, ResultRow row, bool isFirst, bool includeAnswers)
        {
            section.Blocks.Add(BuildNumberAndQuestionParagraph(row.Number, row.Direction, isFirst));

            if (!string.IsNullOrWhiteSpace(row.Example))
            {
                section.Blocks.Add(BuildExampleParagraph(row.Example));
            }

            if (row.IsMultipleChoice)
            {
                // Each choice becomes its own paragraph, in the order the row stores them.
                foreach (var choice in row.Choices)
                {
                    section.Blocks.Add(BuildChoiceParagraph(choice, includeAnswers));
                }
            }
            else if (includeAnswers)
            {
                section.Blocks.Add(BuildShortAnswerInputParagraph(row.ShortAnswerInput));
                section.Blocks.Add(BuildShortAnswerCorrectParagraph(row.ShortAnswerCorrect));
            }
        }

        private Paragraph BuildNumberAndQuestionParagraph(int number, string question, bool isFirst)
        {
            // The first problem sits 6 units below the directive; every later one gets 64, which
            // separates consecutive problems on the page.
            double topMargin = isFirst ? 6 : 64;
            var paragraph = new Paragraph
            {
                FontSize = NumberFontSize,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, topMargin, 0, 4)
            };
            paragraph.Inlines.Add(new Run($"{number}. ") { FontWeight = FontWeights.Bold });
            paragraph.Inlines.Add(new Run(question ?? string.Empty));
            return paragraph;
        }

        /// <summary>
        /// The left margin reuses ExampleFontSize, so the example is indented by 16, the same
        /// indent the choices use.
        /// </summary>
        private Paragraph BuildExampleParagraph(string text)
        {
            var paragraph = new Paragraph(new Run(text))
            {
                FontSize = ExampleFontSize,
                Margin = new Thickness(ExampleFontSize, 0, 0, 4)
            };
            return paragraph;
        }

        /// <summary>
        /// Choice paragraphs share the example's 16-unit indent. The answer label is added only
        /// when answers are included and the tag maps to a non-empty label.
        /// </summary>
        private Paragraph BuildChoiceParagraph(ResultChoiceLine choice, bool includeAnswers)
        {
            var paragraph = new Paragraph
            {
                FontSize = ChoiceFontSize,
                Margin = new Thickness(ExampleFontSize, 0, 0, 2)
            };

            paragraph.Inlines.Add(new Run(choice.Number + " ") { FontWeight = FontWeights.Bold });
            paragraph.Inlines.Add(new Run(choice.Text ?? string.Empty));

            if (includeAnswers)
            {
                string label = ConvertTagToLabel(choice.Tag);
                if (!string.IsNullOrEmpty(label))
                {
                    paragraph.Inlines.Add(new Run(" " + label)
                    {
                        FontWeight = FontWeights.Bold,
                        FontSize = ChoiceLabelFontSize
                    });
                }
            }

            return paragraph;
        }

        /// <summary>
        /// Matches only the three exact tag strings below; a null, empty or unrecognised tag gives
        /// an empty string, so BuildChoiceParagraph adds no label.
        /// </summary>
        private static string ConvertTagToLabel(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return string.Empty;

            switch (tag)
            {
                case "(정답)":
                    return "[정답]";
                case "(학생 선택)":
                    return "[내가쓴 답]";
                case "(학생 선택, 정답)":
                    return "[정답][내가쓴 답]";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// The 4-unit top margin separates the student's answer from the question block. The
        /// correct-answer paragraph that follows has no top margin, so the two sit together.
        /// </summary>
        private Paragraph BuildShortAnswerInputParagraph(string text)
        {
            var paragraph = new Paragraph
            {
                FontSize = AnswerFontSize,
                Margin = new Thickness(0, 4, 0, 2)
            };
            paragraph.Inlines.Add(new Run("내가쓴 답 : ") { FontWeight = FontWeights.Bold });
            paragraph.Inlines.Add(new Run(text ?? string.Empty));
            return paragraph;
        }

        private Paragraph BuildShortAnswerCorrectParagraph(string text)
        {
            var paragraph = new Paragraph
            {
                FontSize = AnswerFontSize,
                Margin = new Thickness(0, 0, 0, 2)
            };
            paragraph.Inlines.Add(new Run("정답 : ") { FontWeight = FontWeights.Bold });
            paragraph.Inlines.Add(new Run(text ?? string.Empty));
            return paragraph;
        }
    }
}
