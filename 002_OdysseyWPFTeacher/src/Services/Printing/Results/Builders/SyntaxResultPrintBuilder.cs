/*
 * Prints the incorrectly answered sentence-analysis rows as a WPF flow-document block, or returns
 * null when none are wrong. For each wrong row it prints the number and the English sentence with
 * its slashes removed. With answers, it adds a wrapping row of cards, one per answer chunk, each
 * showing the words, a label and the matching Korean piece. Without answers, it adds two blank
 * ruled lines instead. The Korean answer is split on '/' and matched to the chunks by position, so
 * it only appears per card when the two counts agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Odyssey.WPF.Common.Models.Result;

namespace Odyssey.WPF.Teacher.Services.Printing.Results.Builders
{
    public class SyntaxResultPrintBuilder
    {
        // 지시문, 번호·원문
        private const double DirectiveFontSize = 14;
        private const double NumberFontSize = 14;
        private const double QuestionFontSize = 14;
        private const double AnswerFontSize = 14;

        /// <summary>
        /// Used with BlockLineHeight stacking, so each empty answer paragraph is exactly 50 units
        /// tall regardless of its content.
        /// </summary>
        private const double AnswerLineHeight = 50;

        /// <summary>
        /// Unlike the grammar builder, problems are added straight into the outer section. The
        /// directive wording changes with includeAnswers.
        /// </summary>
        public Block Build(List<SyntaxResultRow> rows, bool includeAnswers = true)
        {
            var wrongRows = FilterWrongRows(rows);
            if (wrongRows.Count == 0) return null;

            var section = new Section
            {
                FontFamily = new FontFamily("맑은 고딕"),
                Foreground = Brushes.Black
            };

            section.Blocks.Add(BuildDirective(includeAnswers));

            for (int i = 0; i < wrongRows.Count; i++)
            {
                AddProblemBlocks(section, wrongRows[i], isFirst: i == 0, includeAnswers: includeAnswers);
            }

            return section;
        }

        private List<SyntaxResultRow> FilterWrongRows(List<SyntaxResultRow> rows)
        {
            if (rows == null || rows.Count == 0) return new List<SyntaxResultRow>();
            // Keeps rows whose IsCorrect is false; null or empty input gives an empty list and
            // hence a null result from Build.
            return rows.Where(r => !r.IsCorrect).ToList();
        }

        private Block BuildDirective(bool includeAnswers)
        {
            return new Paragraph(new Run(
                includeAnswers
                    ? "※ 틀린 문제의 정답을 확인하세요."
                    : "※ 틀린 문제를 다시 풀어보세요. (위 줄에 분석, 아래 줄에 해석)"))
            {
                FontSize = DirectiveFontSize,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 18)
            };
        }

        /// <summary>
        /// Answered mode adds one chunk block per problem; practice mode adds two ruled lines, one
        /// for the analysis and one for the translation, as the directive text describes.
        /// </summary>
        private void AddProblemBlocks(Section section, SyntaxResultRow row, bool isFirst, bool includeAnswers)
        {
            section.Blocks.Add(BuildNumberAndEngParagraph(row.Number, row.EngText, isFirst));

            if (includeAnswers)
            {
                section.Blocks.Add(BuildChunkBlock(row));
            }
            else
            {
                section.Blocks.Add(BuildAnswerLineParagraph(isFirstLine: true));
                section.Blocks.Add(BuildAnswerLineParagraph(isFirstLine: false));
            }
        }

        private Paragraph BuildNumberAndEngParagraph(int number, string engText, bool isFirst)
        {
            // The first problem sits 6 units below the directive; each later problem gets 36.
            double topMargin = isFirst ? 6 : 36;
            string stripped = StripSlashes(engText);

            var paragraph = new Paragraph
            {
                FontSize = NumberFontSize,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, topMargin, 0, 4)
            };
            paragraph.Inlines.Add(new Run($"{number}. ") { FontWeight = FontWeights.Bold });
            paragraph.Inlines.Add(new Run(stripped));
            return paragraph;
        }

        private string StripSlashes(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            string replaced = text.Replace(" / ", " ").Replace("/", " ");
            return string.Join(" ", replaced.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// With no chunks, a gray placeholder paragraph is returned instead of cards. Korean pieces
        /// go under each card only when their count equals the chunk count. If the counts differ,
        /// for example 3 chunks against "x / y", the cards get empty Korean rows and the whole
        /// Korean answer is printed once below them.
        /// </summary>
        private Block BuildChunkBlock(SyntaxResultRow row)
        {
            var allChunks = row.AnswerChunks ?? new List<ResultChunkCell>();
            int count = allChunks.Count;

            if (count == 0)
            {
                return new Paragraph(new Run("(분석 정보 없음)"))
                {
                    FontSize = AnswerFontSize,
                    Margin = new Thickness(16, 4, 0, 2),
                    Foreground = Brushes.Gray
                };
            }

            var listKorChunks = SplitKorChunks(row.KorAnswer);
            bool fitKor = listKorChunks.Count == count;

            var wrap = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            for (int i = 0; i < count; i++)
            {
                string eng = allChunks[i].Words ?? string.Empty;
                string lbl = allChunks[i].Label ?? string.Empty;
                string kor = fitKor ? listKorChunks[i] : string.Empty;

                wrap.Children.Add(BuildChunkCardGrid(eng, lbl, kor));
            }

            // BlockUIContainer lets the UI-element WrapPanel sit inside the flow document; it is
            // indented 16 units like the other answer content.
            var blockUi = new BlockUIContainer(wrap)
            {
                Margin = new Thickness(16, 4, 0, 0)
            };

            // Grouping the cards and the full Korean line in a Section keeps the single Block
            // return type.
            if (!fitKor && !string.IsNullOrWhiteSpace(row.KorAnswer))
            {
                var section = new Section();
                section.Blocks.Add(blockUi);
                section.Blocks.Add(new Paragraph(new Run(row.KorAnswer ?? string.Empty))
                {
                    FontSize = AnswerFontSize,
                    Margin = new Thickness(16, 2, 0, 2)
                });
                return section;
            }

            return blockUi;
        }

        /// <summary>
        /// Builds a one-column card with three auto-sized rows. The top row holds the English
        /// words, underlined by a 0.7-unit bottom border. The middle row holds the bold label and
        /// the bottom row holds the Korean piece, each centred under the words.
        /// </summary>
        private Grid BuildChunkCardGrid(string engText, string labelText, string korText)
        {
            var grid = new Grid
            {
                Margin = new Thickness(4, 0, 4, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var engBorder = new Border
            {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(0, 0, 0, 0.7),
                Padding = new Thickness(1, 0, 1, 0),
                Child = new TextBlock
                {
                    Text = engText,
                    FontSize = AnswerFontSize,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 3, 0, 1)
                }
            };
            Grid.SetRow(engBorder, 0);
            grid.Children.Add(engBorder);

            var labelTextBlock = new TextBlock
            {
                Text = labelText,
                FontSize = AnswerFontSize,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 1, 0, 4)
            };
            Grid.SetRow(labelTextBlock, 1);
            grid.Children.Add(labelTextBlock);

            var korTextBlock = new TextBlock
            {
                Text = korText,
                FontSize = AnswerFontSize,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 2)
            };
            Grid.SetRow(korTextBlock, 2);
            grid.Children.Add(korTextBlock);

            return grid;
        }

        private List<string> SplitKorChunks(string korAnswer)
        {
            if (string.IsNullOrWhiteSpace(korAnswer)) return new List<string>();
            // Splits on '/', trims each piece and drops empty pieces, so "x / y / " gives ["x",
            // "y"]; this count is what BuildChunkBlock compares with the chunk count.
            return korAnswer.Split('/').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToList();
        }

        /// <summary>
        /// The empty paragraph's bottom border serves as the writing line. The first line gets a
        /// 6-unit top gap from the question and the second gets 2.
        /// </summary>
        private Paragraph BuildAnswerLineParagraph(bool isFirstLine)
        {
            return new Paragraph
            {
                Margin = new Thickness(16, isFirstLine ? 6 : 2, 0, 2),
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(0, 0, 0, 0.5),
                FontSize = AnswerFontSize,
                LineHeight = AnswerLineHeight,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight
            };
        }
    }
}
