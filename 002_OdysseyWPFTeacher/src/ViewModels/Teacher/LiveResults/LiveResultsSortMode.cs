/*
 * Grouping choices for the live results list: all, by class, or by student.
 */
namespace Odyssey.WPF.Teacher.ViewModels.Teacher.LiveResults;

public enum LiveResultsSortMode
{
    All,
    ByClass,
    ByStudent,
}
