/*
 * Holds display data for one completed student. PhotoFullPath is rebuilt on every read under the
 * user's ApplicationData folder as Odyssey\Photos\Profile\{StudentId}.jpg, so StudentId 42 gives a
 * file named 42.jpg. ScoreText appends a suffix to ScoreValue.
 */
using System;
using System.IO;
using Odyssey.WPF.Common.ViewModels.Base;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Diagnosis;

public class CompletionPopupViewModel : BaseViewModel
{
    public int StudentId { get; init; }

    public string PhotoFullPath
    {
        get
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "Odyssey", "Photos", "Profile", $"{StudentId}.jpg");
        }
    }

    public int ScoreValue { get; init; }

    public string ScoreText => $"{ScoreValue}점";

    public string StudentName { get; init; } = string.Empty;

    public string ModuleLabel { get; init; } = string.Empty;
}
