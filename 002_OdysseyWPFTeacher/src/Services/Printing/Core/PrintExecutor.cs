using Odyssey.WPF.Teacher.Models.Print;
using System;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Odyssey.WPF.Teacher.Services.Printing.Core
{
    /// <summary>
    /// 인쇄 실행
    /// </summary>
    public class PrintExecutor
    {
        /*
         필드 명 기준 : 문서 출력 형식에서 별도로 적용되는 값   상수 처리 (1차적으로 프로그램마다 출력 형식이 달라지는 상황을 방지하기위함)
        */
        #region 상수 정의 (문서 A4)

        private const double A4Width = 794;
        /// <summary>
        /// These are A4 sizes in device-independent units at 96 per inch, about 210×297 mm.
        /// </summary>
        private const double A4Height = 1123;

        private const double PagePadding = 50; // 페이지 여백 (인쇄 전 지정한 여백)

        private const string KoreanFontFamily = "맑은 고딕";
        private const double ColumnGapValue = 24; // 다단 인쇄 컬럼 간격

        /// <summary>
        /// These must equal the gaps in FooterRepeatingPaginator, because the body padding below
        /// and the column rule position are both worked out from them.
        /// </summary>
        private const double BodyTopGap = 16;    // 제목/머릿말 아래 본문 시작 간격
        private const double BodyBottomGap = 16;    // 본문 끝과 꼬릿말 사이 간격

        #endregion

        #region 필드 정의 

        private readonly PrintHeaderBuilder _headerBuilder;
        private readonly PrintFooterBuilder _footerBuilder;

        #endregion
        /// <summary>
        /// 초기화
        /// </summary>
        /// <param name="headerBuilder">머릿말·제목 조각 빌더</param>
        /// <param name="footerBuilder">페이지번호 조각 빌더</param>
        public PrintExecutor(
            PrintHeaderBuilder headerBuilder,
            PrintFooterBuilder footerBuilder)
        {
            _headerBuilder = headerBuilder;
            _footerBuilder = footerBuilder;
        }

        /// <summary>
        /// 인쇄 대화상자(프린트 선택 및 페이지 선택) + 실제 인쇄 실행
        /// </summary>
        /// <param name="body">본문 블록</param>
        /// <param name="context">모드·모듈 정보</param>
        /// <returns>인쇄 요청 여부</returns>
        public bool Print(Block body, PrintContext context, int columnCount = 1)
        {
            if (body == null) return false;

            // 인쇄 대화 상자 출현
            var dialog = new PrintDialog();

            // 중간에 취소 하면 false
            if (dialog.ShowDialog() != true) return false;

            // 프린터 용지 크기를 A4로 지정
            dialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);

            // 문서 구조 만들기
            var fixedDocument = BuildDocument(body, context, dialog, columnCount);
            // 페이지네이터 연결
            var paginator = new FooterRepeatingPaginator(
                ((IDocumentPaginatorSource)fixedDocument).DocumentPaginator,
                _headerBuilder,
                _footerBuilder,
                context,
                new Size(A4Width, A4Height),
                PagePadding,
                columnCount,
                ColumnGapValue);

            try
            {
                // 인쇄 문서 보내기
                dialog.PrintDocument(paginator, context.JobName);
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        #region BuildDocument +- FlowDocument

        /// <summary>
        /// 문서 설정
        /// </summary>
        /// <param name="body">본문 블록</param>
        /// <param name="context">모드·모듈 정보</param>
        /// <returns>FlowDocument 생성</returns>
        private FlowDocument BuildDocument(Block body, PrintContext context, PrintDialog dialog, int columnCount)
        {
            // 가로 그대로
            double contentWidth = A4Width - (PagePadding * 2);

            // 다단: 두 컬럼 폭 합이 contentWidth를 넘지 않도록 2분할 (ColumnWidth=0 방지)
            double columnWidth = columnCount >= 2
                ? (contentWidth - ColumnGapValue) / 2
                : contentWidth;
            
            // The top padding of 186 is page margin 50 + header 50 + title 70 + gap 16. The bottom
            // padding of 116 is margin 50 + footer 50 + gap 16. This keeps the body clear of the
            // overlays.
            double paddingTop = PagePadding + PrintHeaderBuilder.TotalTopHeight + BodyTopGap;
            double paddingBottom = PagePadding + PrintFooterBuilder.FooterHeight + BodyBottomGap;

            var doc = new FlowDocument
            {
                PageWidth         = A4Width,
                PageHeight        = A4Height,
            
                PagePadding       = new Thickness(PagePadding, paddingTop, PagePadding, paddingBottom),

                ColumnWidth       = columnWidth,
                ColumnGap         = columnCount >= 2 ? ColumnGapValue : 0,
                IsColumnWidthFlexible = false,

                FontFamily        = new FontFamily(KoreanFontFamily),
                Foreground        = Brushes.Black,
                Background        = Brushes.Transparent
            };
            doc.Blocks.Add(body);
            return doc;
        }

        #endregion
    }
}
