/*
 * Mastery shapes: five word-mastery integers, and one per-tag row in which NextReviewUnit is
 * required and LastReviewedUnit may be null.
 */
namespace Odyssey.WebAPI.Models.Mastery;

public class WordMasteryDto
{
    public int Mastery0 { get; set; }
    public int Mastery1 { get; set; }
    public int Mastery2 { get; set; }
    public int Mastery3 { get; set; }
    public int Mastery4 { get; set; }
}

/// <summary>DATA_GRAMMAR_MASTERY / DATA_SYNTAX_MASTERY 의 한 행 (태그별 숙련도).</summary>
public class TagMasteryDto
{
    public int StudentId { get; set; }
    public string TagCode { get; set; } = "";
    public int Mastery { get; set; }
    public int? LastReviewedUnit { get; set; }
    public int NextReviewUnit { get; set; }
}
