using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Odyssey.WPF.Teacher.Models.Print;

namespace Odyssey.WPF.Teacher.Services.Printing.Core;

/// <summary>
/// 인쇄 페이지 header / title 영역 visual 생성기
///
/// pageWidth / pagePadding 만 입력으로 받음.
/// (Header 와 PageContent 는 영역 책임 분리)
/// PdfSharp/MigraDoc 의존 금지.
/// </summary>
public class PrintHeaderBuilder
{
    /// <summary>header 영역 높이</summary>
    public const double HeaderHeight = 50;

    /// <summary>
    /// title 영역 높이 (제목 + date/name 2줄)
    /// </summary>
    public const double TitleAreaHeight = 70;

    /// <summary>
    /// header + title 합산 높이 (PrintPagination 호환용)
    /// </summary>
    public const double TotalTopHeight = HeaderHeight + TitleAreaHeight;

    private static readonly Brush PlaceholderFill = new SolidColorBrush(
        Color.FromRgb(239, 233, 215));

    /// <summary>
    /// header 영역 FrameworkElement 반환 (footer 와 대칭)
    /// innerWidth = pageWidth - pagePadding * 2.
    /// </summary>
    public FrameworkElement BuildHeaderPlaceholder(
        double pageWidth,
        double pagePadding,
        PrintContext context)
    {
        // Uses the same innerWidth rule as the footer, so header and footer line up with each
        // other on the page.
        var innerWidth = pageWidth - pagePadding * 2;

        var rect = new Border
        {
            Width = innerWidth,
            Height = HeaderHeight,
            Background = PlaceholderFill,
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = $"header 자리 ({context.ModuleKind.ToKoreanLabel()})",
                FontFamily = new FontFamily("맑은 고딕"),
                FontSize = 14,
                Foreground = Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            }
        };

        // The fixed HeaderHeight is what TotalTopHeight assumes, so the canvas must not grow with
        // its content.
        var canvas = new Canvas
        {
            Width = innerWidth,
            Height = HeaderHeight
        };
        Canvas.SetLeft(rect, 0);
        Canvas.SetTop(rect, 0);
        canvas.Children.Add(rect);

        return canvas;
    }

    /// <summary>
    /// title 영역 FrameworkElement 반환.
    /// (제목(굵게 22pt) + date/name row(13pt) 2줄)
    /// innerWidth = pageWidth - pagePadding * 2.
    /// </summary>
    public FrameworkElement BuildTitleArea(
        double pageWidth,
        double pagePadding,
        PrintContext context)
    {
        // With pageWidth 800 and pagePadding 40 the title area is 720 wide, matching the header
        // above it.
        var innerWidth = pageWidth - pagePadding * 2;

        // 외곽: 제목 + 날짜/이름 row 세로 배치
        var stack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Width = innerWidth,
            Height = TitleAreaHeight
        };

        // 첫 줄 (제목 그대로 단순 출력)
        var titleBlock = new TextBlock
        {
            Text = context.HeaderTitle,
            FontFamily = new FontFamily("맑은 고딕"),
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 18, 0, 6)
        };
        // The title's top margin of 18 and bottom margin of 6, plus the 22pt and 13pt lines, must
        // fit inside TitleAreaHeight of 70, or the date/name row is clipped.
        stack.Children.Add(titleBlock);

        // 둘째 줄 (날짜 + 이름)
        var dateNameBlock = new TextBlock
        {
            Text = $"date : {context.PrintDate:yyyy-MM-dd}    name : {context.StudentName}",
            FontFamily = new FontFamily("맑은 고딕"),
            FontSize = 13,
            Foreground = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        stack.Children.Add(dateNameBlock);

        // The StackPanel is wrapped in a fixed-size Canvas so each builder returns the same shape
        // of element and the paging height stays at TitleAreaHeight.
        var canvas = new Canvas
        {
            Width = innerWidth,
            Height = TitleAreaHeight
        };
        Canvas.SetLeft(stack, 0);
        Canvas.SetTop(stack, 0);
        canvas.Children.Add(stack);

        return canvas;
    }
}
