/*
 * Builds the print metadata for one test result. FromLiveResultItem takes the result's unit
 * number, module display text and student name and derives a header title and a print job name
 * from them. It also maps the module code string to a PrintModuleKind, whose extension methods
 * give a Korean label and a file key for each kind.
 */
using Odyssey.WPF.Common.Models.Result;

namespace Odyssey.WPF.Teacher.Models.Print
{
    public class PrintContext
    {
        public PrintModuleKind ModuleKind { get; set; }
        public string StudentName { get; set; } = string.Empty;

        public DateTime PrintDate { get; set; } = DateTime.Now;

        public string HeaderTitle { get; set; } = string.Empty;
        public string JobName { get; set; } = string.Empty;

        public static PrintContext FromLiveResultItem(LiveResultItem item)
        {
            // For example, UnitNo 3, ModuleDisplay "M" and StudentName "S" give the header "UNIT 3
            // M 시험결과" and the job name "S_M_UNIT3".
            var headerTitle = $"UNIT {item.UnitNo} {item.ModuleDisplay} 시험결과";
            var jobName = $"{item.StudentName}_{item.ModuleDisplay}_UNIT{item.UnitNo}";

            return new PrintContext
            {
                StudentName = item.StudentName,
                PrintDate = DateTime.Now,
                HeaderTitle = headerTitle,
                JobName = jobName,
                ModuleKind = PrintModuleKindExtensions.FromModuleString(item.Module)
            };
        }
    }

    public static class PrintModuleKindExtensions
    {
        /// <summary>
        /// Any kind outside the four listed gets an empty label instead of an exception.
        /// </summary>
        public static string ToKoreanLabel(this PrintModuleKind kind) =>
            kind switch
            {
                PrintModuleKind.Word => "단어",
                PrintModuleKind.Grammar => "문법",
                PrintModuleKind.Syntax => "구문",
                PrintModuleKind.Writing => "영작",
                _ => string.Empty
            };

        /// <summary>모듈별 파일 키.</summary>
        public static string ToFileKey(this PrintModuleKind kind) =>
            kind switch
            {
                PrintModuleKind.Word => "word",
                PrintModuleKind.Grammar => "grammar",
                PrintModuleKind.Syntax => "syntax",
                PrintModuleKind.Writing => "writing",
                _ => "unknown"
            };

        /// <summary>
        /// Matching is exact and case-sensitive. The discard arm also catches null, so "word", null
        /// or any unlisted code maps to Word.
        /// </summary>
        public static PrintModuleKind FromModuleString(string module) =>
            module switch
            {
                "WORD" => PrintModuleKind.Word,
                "GRAMMAR" => PrintModuleKind.Grammar,
                "SYNTAX" => PrintModuleKind.Syntax,
                "WRITING" => PrintModuleKind.Writing,
                _ => PrintModuleKind.Word
            };
    }
}
