/*
 * Prints one live result in the chosen mode, given a popup view model passed as object.
 */
using System.Threading.Tasks;

using Odyssey.WPF.Common.Models.Result;
using Odyssey.WPF.Teacher.Models.Print;

namespace Odyssey.WPF.Teacher.Services.Printing.Results;

public interface IResultPrintService
{
    Task PrintAsync(LiveResultItem item, PrintMode mode, object popupViewModel);
}
