/*
 * Font sizes shared by result printouts. Titles use 18 and most body text uses 14. Examples and
 * WordKorean use 16, WordEnglish uses 22 and choice labels use 10.
 */
namespace Odyssey.WPF.Teacher.Services.Printing.Results;

public static class PrintFontSizes
{
    public const double Title = 18.0;
    public const double Direction = 14.0;
    public const double Number = 14.0;
    public const double Question = 14.0;
    public const double Example = 16.0;
    public const double Choice = 14.0;
    public const double ChoiceLabel = 10.0;
    public const double Answer = 14.0;
    public const double WordEnglish = 22.0;
    public const double WordKorean = 16.0;
}
