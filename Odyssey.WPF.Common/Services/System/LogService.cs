/*
 * Appends timestamped lines to one log file per local date under the app's Logs folder. Info and
 * Error both go through the private Write, which formats "HH:mm:ss.fff [LEVEL] message". Write
 * swallows IO and access failures so that logging never throws.
 */
using System.Reflection;

namespace Odyssey.WPF.Common.Services.System;

/// <summary>
/// 앱별 파일 로그: %APPDATA%\Odyssey\{appType}\Logs\yyyy-MM-dd.log. 로그 쓰기 실패는 무시한다.
/// </summary>
public class LogService
{
    private readonly string _appType;
    private readonly string _logFolder;
    private readonly object _gate = new();

    public LogService(string appType)
    {
        _appType = appType;
        _logFolder = Path.Combine(AppFolders.ForApp(appType), "Logs");
        Directory.CreateDirectory(_logFolder);
    }

    public void Info(string message) => Write("INFO", message);

    public void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex is null ? message : $"{message}{Environment.NewLine}{ex}");

    public void LogAppStart()
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        Info($"===== {_appType} 앱 시작 v{version} ({Environment.OSVersion}) =====");
    }

    private void Write(string level, string message)
    {
        // One DateTime.Now read feeds both the timestamp and the file name, so a line written just
        // before midnight lands in the file for its own date.
        var now = DateTime.Now;
        var line = $"{now:HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
        try
        {
            // The lock stops concurrent callers of this instance from interleaving their appends.
            // Two instances for the same app type write the same files but do not share this lock.
            lock (_gate)
                File.AppendAllText(Path.Combine(_logFolder, $"{now:yyyy-MM-dd}.log"), line);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
