using System.Diagnostics;
using System.IO;

using Microsoft.Extensions.Configuration;

using Odyssey.WPF.Common.Services.System;

namespace Odyssey.WPF.Teacher.Services.MiniServer
{
    /// <summary>
    /// 선생님 앱 시작 시 로컬 미니서버(Odyssey.WebAPI)가 꺼져 있으면 자동으로 켠다.
    ///
    /// 요구사항:
    /// 1) 앱이 꺼져 있으면 실행
    ///
    /// 절대 막지 않는 이유:
    /// - 미니서버가 떠 있어도 로그인이 실패할 수는 있다 → 로그인 화면으로 진행
    /// - 자동 실행 실패해도 앱 시작은 막지 않는다 (학원 운영 중 사고 방지)
    /// </summary>
    public class MiniServerLauncher
    {
        private const string ProcessName = "Odyssey.WebAPI";
        private readonly IConfiguration _configuration;
        private readonly LogService _logService;
        private const string DefaultRelativePath = "../WebAPI/Odyssey.WebAPI.exe";

        public MiniServerLauncher(IConfiguration configuration, LogService logService)
        {
            _configuration = configuration;
            _logService = logService;
        }

        /// <summary>
        /// 미니서버가 실행 중이지 않으면 시작한다 (fire-and-forget).
        /// 이미 실행 중이면 아무 일도 안 한다.
        /// </summary>
        public void EnsureRunning()
        {
            try
            {
                // The check is by process name only, so any process named Odyssey.WebAPI counts as
                // running, whatever its path or health.
                if (IsRunning())
                {
                    return;
                }

                var exePath = ResolveExePath();
                if (!File.Exists(exePath))
                {
                    _logService.Error(
                        "[MiniServerLauncher.EnsureRunning] 미니서버 파일을 찾지 못했습니다: " + exePath, null);
                    return;
                }

                // The working directory is set to the exe's folder so the server resolves its
                // relative files from there, not from the teacher app's folder.
                var startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                // Not awaited or waited on; the server may still be starting when login is tried,
                // and the login path reports that as a connection error.
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                _logService.Error("[MiniServerLauncher.EnsureRunning] 미니서버 시작 실패", ex);
            }
        }

        private static bool IsRunning()
        {
            // 프로세스 이름 기준으로만 판단한다.
            return Process.GetProcessesByName(ProcessName).Length > 0;
        }

        private string ResolveExePath()
        {
            var configured = _configuration["MiniServerExePath"];
            var target = string.IsNullOrWhiteSpace(configured)
                ? DefaultRelativePath
                : configured;

            if (Path.IsPathRooted(target))
            {
                return Path.GetFullPath(target);
            }

            // A relative path resolves against the app's base directory, not the current
            // directory, e.g. "../WebAPI/Odyssey.WebAPI.exe" -> a sibling WebAPI folder.
            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, target));
        }
    }
}
