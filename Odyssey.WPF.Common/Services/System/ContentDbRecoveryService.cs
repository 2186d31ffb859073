using Odyssey.WPF.Common.Services.Database;

namespace Odyssey.WPF.Common.Services.System;

/// <summary>
/// 콘텐츠 DB 가 열리는지 확인하고, 없거나 깨졌으면 버리고 본사에서 다시 받는다.
/// </summary>
public class ContentDbRecoveryService
{
    private readonly ContentDatabaseService _content;
    private readonly UpdateService _update;
    private readonly LogService _log;

    public ContentDbRecoveryService(ContentDatabaseService content, UpdateService update, LogService log)
    {
        _content = content;
        _update = update;
        _log = log;
    }

    /// <returns>false 면 열 수도 복구할 수도 없었다.</returns>
    public async Task<bool> EnsureContentDbOpensAsync(string appType)
    {
        if (await _content.CanOpenAsync())
            return true;

        _log.Error($"[{appType}] content DB 열기 실패 → 삭제 후 다시 받기");
        _content.Discard();
        await _update.CheckContentUpdateAsync();
        return await _content.CanOpenAsync();
    }
}
