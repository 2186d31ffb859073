/*
 * Compares versions reported by the central server with local ones. CheckContentUpdateAsync
 * downloads into a sibling ".download" file and hands it to the content service to install, but
 * only when the server's content version is newer. CheckAppUpdateAsync turns the app version
 * record into an AppUpdateStatus. A null reply from the central API counts as no connection in
 * both methods.
 */
using System.Reflection;
using Odyssey.WPF.Common.Services.Database;
using Odyssey.WPF.Common.Services.Network;

namespace Odyssey.WPF.Common.Services.System;

public enum AppUpdateStatus
{
    UpToDate,
    UpdateAvailable,
    /// <summary>설치된 버전이 본사가 허용하는 최소 버전보다 낮다.</summary>
    ForceUpdate,
    /// <summary>본사 서버에 닿지 않았다.</summary>
    Offline
}

/// <summary>
/// 본사 서버 기준으로 콘텐츠 DB 와 앱 버전을 확인한다. 본사에 닿지 않으면 있는 그대로 둔다.
/// </summary>
public class UpdateService
{
    private readonly ICentralServerApiService _central;
    private readonly ContentDatabaseService _content;
    private readonly LogService _log;

    public UpdateService(ICentralServerApiService central, ContentDatabaseService content, LogService log)
    {
        _central = central;
        _content = content;
        _log = log;
    }

    /// <summary>본사의 콘텐츠 버전이 설치본보다 새로우면 내려받아 교체한다.</summary>
    public async Task CheckContentUpdateAsync()
    {
        var latest = await _central.GetContentVersionAsync();
        if (latest is null)
        {
            _log.Info("콘텐츠 업데이트 확인 불가 (본사 서버 연결 없음)");
            return;
        }

        var installed = _content.InstalledVersion;
        // A server version equal to or older than the installed one leaves the database alone. For
        // example, server 5 against installed 5 returns here without downloading.
        if (latest <= installed)
            return;

        var download = _content.DatabasePath + ".download";
        if (await _central.DownloadContentAsync(download))
        {
            _content.Install(download, latest.Value);
            _log.Info($"콘텐츠 업데이트 완료 v{installed} → v{latest}");
        }
        else
        {
            _log.Error($"콘텐츠 v{latest} 내려받기 실패");
        }
    }

    public async Task<AppUpdateStatus> CheckAppUpdateAsync(string appType)
    {
        var info = await _central.GetAppVersionAsync(appType);
        if (info is null)
            return AppUpdateStatus.Offline;

        // With no entry assembly or no version, current becomes 0.0. That is below any minimum
        // that parses, so such a host gets ForceUpdate whenever a minimum is set.
        var current = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
        // Minimum is checked before latest, so ForceUpdate wins. For example, current 1.2, minimum
        // 1.3 and latest 2.0 gives ForceUpdate. An unparseable version string skips its check
        // instead of throwing.
        if (Version.TryParse(info.MinimumVersion, out var minimum) && current < minimum)
            return AppUpdateStatus.ForceUpdate;
        if (Version.TryParse(info.LatestVersion, out var latest) && current < latest)
            return AppUpdateStatus.UpdateAvailable;
        return AppUpdateStatus.UpToDate;
    }
}
