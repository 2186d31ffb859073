/*
 * Names the four learning modules a print job can belong to.
 */
namespace Odyssey.WPF.Teacher.Models.Print;

public enum PrintModuleKind
{
    Word,
    Grammar,
    Syntax,
    Writing,
}
