/*
 * Builds a printable block of the wrong answers from a writing test. Build keeps the rows marked
 * incorrect and returns null if none remain. Otherwise it adds a directive chosen by
 * includeAnswers, then for each wrong row a heading with its number and text. The heading is
 * followed either by the student's answer and the correct answer, or by an empty ruled line for
 * rewriting. Every paragraph goes straight into one Section instead of a table, so the document
 * paginator can place page breaks between problems.
 */
using Odyssey.WPF.Common.Models.Result;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Odyssey.WPF.Teacher.Services.Printing.Results.Builders
{
    /// <summary>
    /// 일일테스트(WritingTest) 결과 표 블록
    /// </summary>
    public class WritingResultPrintBuilder
    {
        // 모드별 폰트 크기
        private const double DirectiveFontSize = 14;   // 지시문
        private const double NumberFontSize    = 14;   // 번호
        private const double QuestionFontSize  = 14;   // 문제
        private const double AnswerFontSize    = 14;   // 내 답/정답

        /// <summary>
        /// 인쇄용 본문 블록(Section) 생성
        /// </summary>
        public Block Build(List<WritingTestResultRow> rows, bool includeAnswers = true)
        {
            // A null return tells PrintExecutor.Print there is nothing to print, and it returns
            // false.
            var wrongRows = FilterWrongRows(rows);
            if (wrongRows.Count == 0)
                return null;

            var root = new Section
            {
                FontFamily = new FontFamily("맑은 고딕"),
                Foreground = Brushes.Black
            };

            root.Blocks.Add(BuildDirective(includeAnswers));

            // 문제마다 여러 개의 Paragraph를 Section에 직접 추가
            for (int i = 0; i < wrongRows.Count; i++)
            {
                // Only index 0 counts as first, so only the problem right under the directive gets
                // the smaller top margin.
                AddProblemBlocks(root, wrongRows[i], i == 0, includeAnswers);
            }

            return root;
        }

        /// <summary>
        /// 틀린 문제만 필터링.
        /// </summary>
        private List<WritingTestResultRow> FilterWrongRows(List<WritingTestResultRow> rows)
        {
            if (rows == null || rows.Count == 0)
                return new List<WritingTestResultRow>();
            
            // Keeps the input order and drops no duplicates; only the IsCorrect flag decides.
            return rows.Where(r => !r.IsCorrect).ToList();
        }

        /// <summary>
        /// 모드 지시문 블록 생성
        /// </summary>
        private Block BuildDirective(bool includeAnswers)
        {
            // The directive changes with includeAnswers, matching the answer layout chosen in
            // AddProblemBlocks.
            string directiveText = includeAnswers
                ? "※ 틀린 문제의 정답을 확인하세요."
                : "※ 틀린 문제를 다시 풀어보세요.";

            return new Paragraph(new Run(directiveText))
            {
                FontSize   = DirectiveFontSize,
                FontWeight = FontWeights.SemiBold,
                Margin     = new Thickness(0, 0, 0, 18)
            };
        }

        /// <summary>
        /// 문제 1건에 대한 블록 묶음(번호+뜻 / [내가쓴 답] / [정답])을 Section에 추가한다.
        /// </summary>
        private void AddProblemBlocks(Section section, WritingTestResultRow row, bool isFirst, bool includeAnswers)
        {
            // The number comes from RowNo, not from the loop index, so the test's numbering is
            // kept and gaps are left. For example, if rows 1 to 5 have only 2 and 4 wrong, the
            // page prints 2. and 4.
            section.Blocks.Add(BuildNumberAndKorParagraph(row.RowNo, row.KorText, isFirst));
            
            if (includeAnswers)
            {
                section.Blocks.Add(BuildStudentAnswerParagraph(row.StudentAnswer));
                section.Blocks.Add(BuildCorrectAnswerParagraph(row.EngText));
            }
            else
            {
                section.Blocks.Add(BuildAnswerLineParagraph());
            }
        }

        /// <summary>
        /// [번호 + 뜻] 같은 줄 Paragraph (첫 문제는 6px, 이후 문제는 36px 위쪽 여백)
        /// </summary>
        private Paragraph BuildNumberAndKorParagraph(int number, string korText, bool isFirst)
        {
            // 6 above the first problem and 36 above later ones separate each problem's group of
            // paragraphs.
            double topMargin = isFirst ? 6 : 36;
            var para = new Paragraph
            {
                FontSize   = NumberFontSize,
                FontWeight = FontWeights.SemiBold,
                Margin     = new Thickness(0, topMargin, 0, 4)
            };

            para.Inlines.Add(new Run($"{number}. ") { FontWeight = FontWeights.Bold }); 
            // A null korText prints the number alone.
            para.Inlines.Add(new Run(korText ?? string.Empty));

            return para;
        }

        /// <summary>
        /// [내가 쓴 답] Paragraph (들여쓰기 + 레이블 + 내용, 오답 체크용)
        /// </summary>
        private Paragraph BuildStudentAnswerParagraph(string text)
        {
            var para = new Paragraph
            {
                FontSize = AnswerFontSize,
                Margin   = new Thickness(16, 4, 0, 2)
            };
            para.Inlines.Add(new Run("내가쓴 답 : ") { FontWeight = FontWeights.Bold });
            // Blank or whitespace-only answers are replaced by a placeholder, so the label is
            // never left with nothing after it.
            para.Inlines.Add(new Run(string.IsNullOrWhiteSpace(text) ? "(미입력)" : text)); 
            return para;
        }

        /// <summary>
        /// [정답] Paragraph (들여쓰기 + 레이블 + 내용)
        /// </summary>
        private Paragraph BuildCorrectAnswerParagraph(string text)
        {
            var para = new Paragraph
            {
                FontSize = AnswerFontSize,
                Margin   = new Thickness(16, 0, 0, 2)
            };
            para.Inlines.Add(new Run("정답 : ") { FontWeight = FontWeights.Bold });
            // EngText is shown as the correct answer; null prints an empty answer after the label.
            para.Inlines.Add(new Run(text ?? string.Empty)); 
            return para;
        }

        /// <summary>
        /// 답을 적어 기입 하기 위한 Paragraph (들여쓰기 + 밑줄)
        /// </summary>
        private Paragraph BuildAnswerLineParagraph()
        {
            // The paragraph has no text. BlockLineHeight gives its empty line a fixed 40 height,
            // and the 0.5 bottom border draws the writing line below that space.
            var para = new Paragraph
            {
                Margin            = new Thickness(16, 6, 0, 2),
                BorderBrush       = Brushes.Black,
                BorderThickness   = new Thickness(0, 0, 0, 0.5),
                FontSize          = AnswerFontSize,
                LineHeight        = 40,                              // 40px
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight
            };
            return para;
        }
    }
}
