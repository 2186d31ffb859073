using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Odyssey.WPF.Teacher.Models.Print;

namespace Odyssey.WPF.Teacher.Services.Printing.Core;

/// <summary>
/// 인쇄 페이지 footer 영역 visual 생성기
///
/// 입력으로 받은 pageWidth - pagePadding*2 = innerWidth 폭의 div.
/// 본 단계는 footer 영역만 만들며 header / title / page content 는 다른 Builder 가 담당.
/// PdfSharp/MigraDoc 의존 금지.
/// </summary>
public class PrintFooterBuilder
{
    /// <summary>footer 영역 높이</summary>
    public const double FooterHeight = 50;

    /// <summary>
    /// The brush is static and shared by every page, so it must never be changed after creation.
    /// </summary>
    private static readonly Brush PlaceholderFill = new SolidColorBrush(
        Color.FromRgb(239, 233, 215));

    /// <summary>
    /// footer 영역 FrameworkElement 반환.
    /// innerWidth = pageWidth - pagePadding * 2.
    /// </summary>
    public FrameworkElement Build(
        double pageWidth,
        double pagePadding,
        PrintModuleKind moduleKind,
        int pageNumber,
        int totalPages)
    {
        // With pageWidth 800 and pagePadding 40 the footer is 720 wide; no check is made, so
        // padding over half the width gives a negative width.
        var innerWidth = pageWidth - pagePadding * 2;

        var rect = new Border
        {
            Width = innerWidth,
            Height = FooterHeight,
            Background = PlaceholderFill,
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = $"footer 자리 ({moduleKind.ToKoreanLabel()})",
                FontFamily = new FontFamily("맑은 고딕"),
                FontSize = 14,
                Foreground = Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            }
        };

        // The Canvas has a fixed innerWidth x FooterHeight size, so the caller can place the
        // footer at an exact spot without a measure pass.
        var canvas = new Canvas
        {
            Width = innerWidth,
            Height = FooterHeight
        };
        // Pinning the border to the top-left corner keeps it flush with the canvas, whose size
        // matches it exactly.
        Canvas.SetLeft(rect, 0);
        Canvas.SetTop(rect, 0);
        canvas.Children.Add(rect);

        return canvas;
    }
}
