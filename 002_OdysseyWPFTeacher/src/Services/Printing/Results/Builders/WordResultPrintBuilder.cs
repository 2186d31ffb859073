/*
 * Turns word study logs into a printable block listing only the words whose latest attempt was
 * wrong. Build first reduces the logs to one final entry per word and keeps each word where it
 * first appeared. When nothing is wrong it returns null; otherwise it adds a directive paragraph
 * and then one of two layouts chosen by mode. The write layout is split into separate tables with
 * forced page breaks between them, while the test layout packs two numbered items per row. Both
 * layouts get their cells from the same cell builders, so numbering, padding and the answer
 * underline look alike.
 */
using Odyssey.WPF.Common.Models.Log;
using Odyssey.WPF.Teacher.Models.Print;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Odyssey.WPF.Teacher.Services.Printing.Results.Builders
{
    /// <summary>
    /// 단어 학습 결과 본문 블록
    /// </summary>
    public class WordResultPrintBuilder
    {
        // 모드별 폰트 크기
        private const double EnglishFontSize     = 22;   // 영어
        private const double KoreanFontSize      = 16;   // 한글
        private const double DirectiveFontSize   = 14;   // 지시문
        private const double NumberFontSize      = 14;   // 번호
        /// <summary>
        /// Used instead of EnglishFontSize when a test row shows the English word, so the test
        /// layout does not use the 22 size the write layout uses.
        /// </summary>
        private const double TestEnglishFontSize = 17.6;   // 시험 모드 영단어 크기 (한글과 시각적 크기 보정)

        /// <summary>
        /// 페이지별 최대 행 수.
        /// </summary>
        private const int MaxRowsPerFirstPage = 15;
        /// <summary>
        /// Row caps for the write layout. The first chunk is smaller because it shares its page
        /// with the directive paragraph; every later chunk starts on a fresh page.
        /// </summary>
        private const int MaxRowsPerNextPage  = 21;

        /// <summary>
        /// 인쇄용 본문 블록(Section) 생성
        /// </summary>
        public Block Build(List<WordLogEntry> logs, PrintMode mode)
        {
            // A null return rather than an empty Section means there is nothing to print;
            // PrintExecutor.Print returns false for a null body.
            var wrongWords = FilterWrongWords(logs);
            if (wrongWords.Count == 0)
                return null;

            var root = new Section
            {
                FontFamily = new FontFamily("맑은 고딕"),
                Foreground = Brushes.Black
            };

            // The directive is always the first block, whatever the mode.
            root.Blocks.Add(BuildDirective(mode));

            // Only WordWrite gets the write table. Every other mode gets the two-half test table,
            // including modes the directive switch maps to an empty string.
            if (mode == PrintMode.WordWrite)
                root.Blocks.Add(BuildWordWriteTable(wrongWords));
            else
                root.Blocks.Add(BuildTestTable(mode, wrongWords));

            return root;
        }

        /// <summary>
        /// 틀린 단어만 필터링.
        /// 복습 흐름(CorrectWordRetry → WordRetry → WordTest)에서는 같은 WordId가
        /// 여러 로그로 남으므로 WordId별로 최종 결과(ExamStep 최대)만 남겨 중복을 제거한다.
        /// </summary>
        private List<WordLogEntry> FilterWrongWords(List<WordLogEntry> logs)
        {
            // Null or empty logs give an empty list, which makes Build return null.
            if (logs == null || logs.Count == 0)
                return new List<WordLogEntry>();

            // 최종 결과 기준 틀린 단어 추출
            var result = logs
                .GroupBy(l => l.WordId)
                .Select(g => g.OrderByDescending(l => l.ExamStep).First())
                .Where(l => !l.IsCorrect)
                .ToList();

            // 원본 순서(첫 등장 위치) 유지
            var firstIndexMap = new Dictionary<int, int>();
            // Maps each WordId to its first index in the original logs; for example, ids 7, 3, 7
            // map 7 to 0 and 3 to 1. A word retried later therefore still sorts where it first
            // appeared. When two logs of one word share the highest ExamStep, the stable sort
            // above keeps the earlier one.
            for (int i = 0; i < logs.Count; i++)
            {
                // Only the first occurrence is recorded, so later duplicates never move a word.
                if (!firstIndexMap.ContainsKey(logs[i].WordId))
                    firstIndexMap[logs[i].WordId] = i;
            }

            // Every surviving entry came from logs, so its WordId is always present in the map.
            return result
                .OrderBy(l => firstIndexMap[l.WordId])
                .ToList();
        }

        /// <summary>
        /// 모드 지시문 블록 생성
        /// </summary>
        private Block BuildDirective(PrintMode mode)
        {
            // Unlisted modes get an empty directive paragraph, which still adds its 18 bottom
            // margin.
            string directiveText = mode switch
            {
                PrintMode.WordWrite       => "※ 틀린 단어를 3번씩 쓰시오.",
                PrintMode.WordEnglishTest => "※ 주어진 뜻의 단어를 쓰시오.",
                PrintMode.WordMeaningTest => "※ 주어진 단어의 뜻을 쓰시오.",
                _                         => string.Empty
            };

            return new Paragraph(new Run(directiveText))
            {
                FontSize   = DirectiveFontSize,
                FontWeight = FontWeights.SemiBold,
                Margin     = new Thickness(0, 0, 0, 18)
            };
        }

        /// <summary>
        /// 반복 쓰기 테이블 블록 생성 (WordWrite 전용)
        /// </summary>
        private Block BuildWordWriteTable(List<WordLogEntry> wrongWords)
        {
            // Holds one table per page-sized chunk, with page-break spacers between them.
            var rootRange = new Section { Margin = new Thickness(0) };
            int processed = 0;
            int pageIndex = 0;

            while (processed < wrongWords.Count)
            {
                // Example with 40 words: the chunks hold 15, 21 and 4 rows, numbered 1 to 15, 16
                // to 36 and 37 to 40.
                int capacity = pageIndex == 0 ? MaxRowsPerFirstPage : MaxRowsPerNextPage;
                int thisPageCount = Math.Min(capacity, wrongWords.Count - processed);

                // 테이블 내부 수직 패딩 11
                var table = BuildWordWriteTableForRange(wrongWords, processed, thisPageCount, 11);

                // Each chunk after the first starts on a new page through an empty paragraph with
                // BreakPageBefore. Its font size of 1 keeps the spacer's own line small.
                if (pageIndex > 0)
                {
                    rootRange.Blocks.Add(new Paragraph
                    {
                        BreakPageBefore = true,
                        Margin = new Thickness(0),
                        FontSize = 1
                    });
                }

                rootRange.Blocks.Add(table);
                // thisPageCount is at least 1 while words remain, so the loop always ends.
                processed += thisPageCount;
                pageIndex++;
            }
            return rootRange;
        }

        /// <summary>
        /// wrongWords 특정 구간을 렌더링하는 헬퍼 테이블
        /// </summary>
        private Table BuildWordWriteTableForRange(List<WordLogEntry> wrongWords, int startIndex, int count, double vPad)
        {
            var table = new Table { CellSpacing = 0 };
            table.Margin = new Thickness(0);
            // The star widths 5:15:15:65 split the table into number, word, meaning and a wide
            // writing column.
            table.Columns.Add(new TableColumn { Width = new GridLength(5,  GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(15, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(15, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(65, GridUnitType.Star) });

            var rowGroup = new TableRowGroup();
            table.RowGroups.Add(rowGroup);

            for (int i = 0; i < count; i++)
            {
                // Uses the index in the whole list, so numbering continues across chunks instead
                // of restarting at 1.
                int globalIndex = startIndex + i;
                var log = wrongWords[globalIndex];

                var row = new TableRow();
                row.Cells.Add(BuildNumberCell(globalIndex + 1, vPad));
                row.Cells.Add(BuildWordCell(log.Word, isEnglish: true, vPad: vPad));
                row.Cells.Add(BuildWordCell(log.Meaning, isEnglish: false, vPad: vPad));
                // The empty cell's bottom border is the line the student writes on.
                row.Cells.Add(BuildBlankCell(vPad));
                rowGroup.Rows.Add(row);
            }
            return table;
        }

        /// <summary>
        /// 테스트 테이블 블록 생성 (WordEnglishTest, WordMeaningTest)
        /// </summary>
        private Block BuildTestTable(PrintMode mode, List<WordLogEntry> wrongWords)
        {
            var table = new Table { CellSpacing = 0 };
            table.Margin = new Thickness(0);
            // Two identical halves of number, prompt and answer columns, in the ratio 6:14:30
            // each.
            table.Columns.Add(new TableColumn { Width = new GridLength(6,  GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(14, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(30, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(6,  GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(14, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(30, GridUnitType.Star) });

            var rowGroup = new TableRowGroup();
            table.RowGroups.Add(rowGroup);

            // Each block of 20 words takes ten rows: the left half shows items 1 to 10 and the
            // right half shows items 11 to 20 on the same rows, then 21 to 30 beside 31 to 40, and
            // so on. For example, with 13 words, rows 1 to 3 are full and rows 4 to 10 have empty
            // right halves.
            int rows = wrongWords.Count / 20 * 10 + Math.Min(wrongWords.Count % 20, 10);

            for (int i = 0; i < rows; i++)
            {
                var row = new TableRow();
                // Row i belongs to block i / 10 and sits at position i % 10 in it. For example,
                // row 12 gives 20 + 2 = index 22, paired with index 32 on the right.
                int leftIndex = i / 10 * 20 + i % 10;
                AddTestCells(row, leftIndex + 1, wrongWords[leftIndex], mode);

                int rightIndex = leftIndex + 10;
                // With 25 words, rows 10 to 14 have left indices 20 to 24. Their right indices 30
                // to 34 are past the end, so those rows fall to the empty-cell branch.
                if (rightIndex < wrongWords.Count)
                    AddTestCells(row, rightIndex + 1, wrongWords[rightIndex], mode);
                else
                {
                    // Three empty cells keep every row at six cells, matching the six columns.
                    row.Cells.Add(BuildEmptyCell());
                    row.Cells.Add(BuildEmptyCell());
                    row.Cells.Add(BuildEmptyCell());
                }
                rowGroup.Rows.Add(row);
            }
            return table;
        }

        /// <summary>
        /// 테스트 행에 번호·단어·답칸 셀 추가
        /// </summary>
        private void AddTestCells(TableRow row, int number, WordLogEntry log, PrintMode mode)
        {
            const double testVPad = 10;

            row.Cells.Add(BuildNumberCell(number, testVPad));
            // WordEnglishTest shows the meaning and asks for the English word. Any other mode
            // shows the English word and asks for its meaning.
            if (mode == PrintMode.WordEnglishTest)
            {
                row.Cells.Add(BuildWordCell(log.Meaning, isEnglish: false, vPad: testVPad));
            }
            else
            {
                row.Cells.Add(BuildWordCell(log.Word, isEnglish: true, vPad: testVPad, fontSize: TestEnglishFontSize));
            }
            row.Cells.Add(BuildBlankCell(testVPad));
        }

        // ── 셀 빌드 ────────────────────────────────────────────────────────

        /// <summary>
        /// 번호 셀
        /// </summary>
        private TableCell BuildNumberCell(int number, double vPad = 10)
        {
            // KeepTogether asks the paginator not to split the paragraph across pages.
            var para = new Paragraph(new Run($"{number}.")
            {
                FontSize   = NumberFontSize,
                FontWeight = FontWeights.Bold
            })
            {
                KeepTogether = true
            };
            return new TableCell(para)
            {
                Padding           = new Thickness(0, vPad, 4, vPad),
                TextAlignment     = TextAlignment.Right
            };
        }

        /// <summary>
        /// 단어·뜻 셀
        /// </summary>
        private TableCell BuildWordCell(string text, bool isEnglish, double vPad = 10, double? fontSize = null)
        {
            // An explicit fontSize wins; otherwise the size is 22 for English and 16 for Korean.
            double resolvedFontSize = fontSize ?? (isEnglish ? EnglishFontSize : KoreanFontSize);

            var para = new Paragraph(new Run(text)
            {
                FontSize     = resolvedFontSize,
                FontWeight   = isEnglish ? FontWeights.Bold : FontWeights.Normal
            })
            {
                KeepTogether = true
            };
            return new TableCell(para)
            {
                Padding       = new Thickness(8, vPad, 8, vPad),
                TextAlignment = TextAlignment.Left
            };
        }

        /// <summary>
        /// 빈 답 쓰기 셀 (하단 실선 테두리)
        /// </summary>
        private TableCell BuildBlankCell(double vPad = 10)
        {
            // The answer line comes from the cell's 0.75 bottom border, not from any text.
            var para = new Paragraph { KeepTogether = true };
            return new TableCell(para)
            {
                Padding           = new Thickness(0, vPad, 8, vPad),
                BorderBrush       = Brushes.Black,
                BorderThickness   = new Thickness(0, 0, 0, 0.75)
            };
        }

        /// <summary>
        /// 완전 빈 셀 (left-right 짝 없을 때)
        /// </summary>
        private TableCell BuildEmptyCell()
        {
            // Uses the same 10 vertical padding as filled test cells, so empty right halves keep a
            // similar height.
            return new TableCell(new Paragraph { KeepTogether = true })
            {
                Padding = new Thickness(0, 10, 0, 10)
            };
        }
    }
}
