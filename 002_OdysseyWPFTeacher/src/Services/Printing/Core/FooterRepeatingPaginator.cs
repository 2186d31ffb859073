using Odyssey.WPF.Teacher.Models.Print;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Odyssey.WPF.Teacher.Services.Printing.Core
{
    /// <summary>
    /// 모든 모드 공통 페이지네이터
    /// </summary>
    public class FooterRepeatingPaginator : DocumentPaginator
    {
        // FlowDocument 페이지네이터
        private readonly DocumentPaginator _inner;
        // 머릿말(정보및출력내용) / 제목 블록 조각 빌더
        private readonly PrintHeaderBuilder _headerBuilder;
        // 꼬릿말(페이지정보) 조각 빌더
        private readonly PrintFooterBuilder _footerBuilder;
        // 모드·모듈 정보 (머릿말·제목·꼬릿말이 공유)
        private readonly PrintContext _context;
        // 페이지 크기 (A4)
        private readonly Size _pageSize;
        // 상하좌우 여백
        private readonly double _pagePadding;
        // 다단 레이아웃 컬럼 수 (1: 단일, 2: 2단) → 구분선 판단에 사용
        private readonly int _columnCount;
        // 다단 컬럼 사이 간격 (단일 컬럼은 0)
        private readonly double _columnGap;

        // 본문 위아래 여백
        private const double BodyTopGap = 16;   // 제목/머릿말 아래 본문 시작 간격
        private const double BodyBottomGap = 16;   // 본문 끝과 꼬릿말 사이 간격

        /// <summary>
        /// 출력 시 필요한 각각의 객체 생성
        /// </summary>
        /// <param name="inner">FlowDocument 페이지네이터</param>
        /// <param name="headerBuilder">머릿말·제목 조각 빌더</param>
        /// <param name="footerBuilder">페이지번호 조각 빌더</param>
        /// <param name="context">모드·모듈 정보 (머릿말·제목·꼬릿말이 공유)</param>
        /// <param name="pageSize">페이지 크기 (A4)</param>
        /// <param name="pagePadding">페이지 여백</param>
        public FooterRepeatingPaginator(
            DocumentPaginator inner,
            PrintHeaderBuilder headerBuilder,
            PrintFooterBuilder footerBuilder,
            PrintContext context,
            Size pageSize,
            double pagePadding,
            int columnCount = 1,
            double columnGap = 0)
        {
            _inner         = inner;
            _headerBuilder = headerBuilder;
            _footerBuilder = footerBuilder;
            _context       = context;
            _pageSize      = pageSize;
            _pagePadding   = pagePadding;
            _columnCount   = columnCount;
            _columnGap     = columnGap;
            // The inner paginator must lay out at the same page size used for the header and
            // footer offsets, or the body would not line up with the header and footer.
            _inner.PageSize = pageSize;
        }

        /// <summary>
        /// 각 페이지별 레이아웃(조립 순서: 머릿말 → 제목 → 본문(구분선) → 꼬릿말)
        /// </summary>
        /// <param name="pageNumber">구현된 페이지 번호</param>
        /// <returns>선언된 페이지 정보</returns>
        public override DocumentPage GetPage(int pageNumber)
        {
            // 구현된 페이지 받기
            var pageBody = _inner.GetPage(pageNumber);

            // 페이지가 없다면, 해당 페이지 반환
            if (pageBody == DocumentPage.Missing)
            {
                // Missing is passed through, so the print system sees the end of the document.
                return DocumentPage.Missing;
            }

            // 페이지 구성 레이어
            // 페이지 기본 컨테이너
            var pageRoot = new ContainerVisual();
            // 여백 안쪽 유효 폭
            double contentWidth = _pageSize.Width - (_pagePadding * 2);

            #region 머릿말 적용
            // 머릿말 지역 확보(가로 유효폭 너비, 높이 50px)
            var headerEl = _headerBuilder.BuildHeaderPlaceholder(_pageSize.Width, _pagePadding, _context);
            // 지역 측정
            headerEl.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // 상단 높이 배치
            headerEl.Arrange(new Rect(0, 0, contentWidth, PrintHeaderBuilder.HeaderHeight));

            // 레이어 이동
            var headerHost = new ContainerVisual
            {
                Transform = new TranslateTransform(_pagePadding, _pagePadding)
            };
            // 머릿말 하위 포함 
            headerHost.Children.Add(headerEl);
            // 페이지 레이어에 추가
            pageRoot.Children.Add(headerHost);
            #endregion

            #region 제목 레이어 생성

            var titleEl = _headerBuilder.BuildTitleArea(_pageSize.Width, _pagePadding, _context);
            titleEl.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The title sits directly under the 50-unit header at padding+50, taking 70 units. The
            // body's top padding of 186 in PrintExecutor allows for 50+50+70+16.
            titleEl.Arrange(new Rect(0, 0, contentWidth, PrintHeaderBuilder.TitleAreaHeight));

            var titleHost = new ContainerVisual
            {
                Transform = new TranslateTransform(_pagePadding, _pagePadding + PrintHeaderBuilder.HeaderHeight)
            };
            titleHost.Children.Add(titleEl);
            pageRoot.Children.Add(titleHost);

            #endregion

            #region 본문 레이어

            // 결과(본문 블록) 추가 (2단이면 FlowDocument.Columns=2로 자동 분할)
            pageRoot.Children.Add(pageBody.Visual);

            // 다단(2단 이상)일 때만 컬럼 사이 세로 구분선 추가
            if (_columnCount >= 2)
            {
                var ruleVisual = BuildColumnRule();
                pageRoot.Children.Add(ruleVisual);
            }

            #endregion

            #region 꼬릿말(페이지) 레이어 (BuildFooter → pageRoot)

            var footerEl = _footerBuilder.Build(
                _pageSize.Width, _pagePadding,
                _context.ModuleKind,
                pageNumber + 1,                                   // 1페이지 0PAGE 방지
                _inner.IsPageCountValid ? _inner.PageCount : 0);

            footerEl.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            footerEl.Arrange(new Rect(0, 0, contentWidth, PrintFooterBuilder.FooterHeight));

            var footerHost = new ContainerVisual
            {
                Transform = new TranslateTransform(_pagePadding, _pageSize.Height - _pagePadding - PrintFooterBuilder.FooterHeight)
            };

            footerHost.Children.Add(footerEl);
            pageRoot.Children.Add(footerHost);

            #endregion

            // The bleed box and content box are both the full page, so nothing is clipped by the
            // overlay layers.
            return new DocumentPage(
                pageRoot,
                _pageSize,
                new Rect(_pageSize),
                new Rect(_pageSize));
        }

        #region 컬럼 구분선 생성

        /// <summary>
        /// 컬럼 사이 세로 구분선 생성 (2단 이상일 때만 호출)
        /// - x: 본문 가용 폭 중앙 (좌우 균등 분할 기준)
        /// - y: 본문 영역 세로 범위 (머릿말/제목 아래 ~ 꼬릿말 위)
        /// </summary>
        private Visual BuildColumnRule()
        {
            double ruleLeft = _pagePadding;                                    // 바깥 왼쪽 여백
            // The rule starts where the body starts: 50+50+70+16=186, the FlowDocument's top
            // padding.
            double ruleTop = _pagePadding + PrintHeaderBuilder.TotalTopHeight + BodyTopGap;            // 제목 아래 본문 시작
            double ruleWidth = _pageSize.Width - (_pagePadding * 2);              // 가용 가로 폭
            // For A4 the rule ends at 1123-50-50-16=1007, matching the 116 bottom padding.
            double ruleBottom = _pageSize.Height - _pagePadding - PrintFooterBuilder.FooterHeight - BodyBottomGap; // 꼬릿말 위 본문 끝
            // The rule is centred in the usable width. With equal columns this is the middle of
            // the column gap: 50+694/2=397.
            double ruleX = ruleLeft + ruleWidth / 2;                            // 컬럼 간격 중앙

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                var pen = new Pen(Brushes.Black, 0.75);
                // Freezing the pen lets WPF treat it as an unchangeable resource while it renders.
                pen.Freeze();
                dc.DrawLine(pen, new Point(ruleX, ruleTop), new Point(ruleX, ruleBottom));
            }
            return visual;
        }

        #endregion

        #region 메서드 오버라이드
        /// <summary>
        /// 해당 페이지 생성 완료 여부
        /// </summary>
        public override bool IsPageCountValid => _inner.IsPageCountValid;
        /// <summary>
        /// 전체 페이지 수 반환
        /// </summary>
        public override int PageCount => _inner.PageCount;
        /// <summary>
        /// 페이지 크기
        /// </summary>
        public override Size PageSize { get => _pageSize; set => _inner.PageSize = value; }
        /// <summary>
        /// 문서 소스 파일 반환
        /// </summary>
        public override IDocumentPaginatorSource Source => _inner.Source;

        #endregion
    }
}
