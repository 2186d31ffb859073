namespace Odyssey.WPF.Common.Services.System;

/// <summary>
/// 앱 데이터 폴더: %APPDATA%\Odyssey (앱 공통) 과 %APPDATA%\Odyssey\{appType} (앱별).
/// </summary>
internal static class AppFolders
{
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Odyssey");

    public static string ForApp(string appType)
    {
        var folder = Path.Combine(Root, appType);
        Directory.CreateDirectory(folder);
        return folder;
    }
}
