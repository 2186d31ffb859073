/*
 * Logs a teacher in against the local mini server and tears that state down again. LoginAsync
 * posts the code and turns transport and HTTP failures into Korean failure messages. It then
 * deserializes the reply and applies shared state in a fixed order: API token and academy code,
 * local DB upsert and re-read, session start, SignalR codes, and finally the notification
 * connection. LogoutAsync stops notifications first and then clears the SignalR codes, token,
 * academy context and session.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text.Json;

using Odyssey.WPF.Common.Models.Domain;
using Odyssey.WPF.Common.Models.Realtime;
using Odyssey.WPF.Common.Services.App;
using Odyssey.WPF.Common.Services.Auth;
using Odyssey.WPF.Common.Services.Database;
using Odyssey.WPF.Common.Services.Network;
using Odyssey.WPF.Common.Services.System;
using Odyssey.WPF.Teacher.Services.Notifications;

namespace Odyssey.WPF.Teacher.Services.Auth
{
    public class TeacherAuthService : ITeacherAuthService
    {
        private readonly SessionService _sessionService;
        private readonly DataDatabaseService _dataService;
        private readonly IApiService _apiService;
        private readonly AcademyContext _academyContext;
        private readonly SignalRConnectionOptions _signalROptions;
        private readonly NotificationCenterService _notificationCenter;
        private readonly LogService _log;

        public TeacherAuthService(
            SessionService sessionService,
            DataDatabaseService dataService,
            IApiService apiService,
            AcademyContext academyContext,
            SignalRConnectionOptions signalROptions,
            NotificationCenterService notificationCenter,
            LogService log)
        {
            _sessionService = sessionService;
            _dataService = dataService;
            _apiService = apiService;
            _academyContext = academyContext;
            _signalROptions = signalROptions;
            _notificationCenter = notificationCenter;
            _log = log;
        }

        /// <summary>
        /// 미니서버로 teacherCode 검증 후 API 토큰 보관 → 선생님 정보 저장 → 세션 시작 → SignalR 알림 그룹 참여.
        /// (CSAT authLOGIN SP 대신 미니서버 map.odyssey_teacher 검증)
        /// </summary>
        public async Task<TeacherLoginResult> LoginAsync(string teacherCode)
        {
            if (string.IsNullOrWhiteSpace(teacherCode))
            {
                return TeacherLoginResult.Fail("코드를 입력해 주세요.");
            }

            var sw = Stopwatch.StartNew();
            _log.Info("[Teacher로그인] 시작");

            HttpResponseMessage response;
            try
            {
                // Only HttpRequestException and TaskCanceledException are mapped to messages here;
                // HttpClient raises the latter on timeout. Any other exception reaches the caller.
                response = await _apiService.PostRawAsync(
                    "/api/teacher/auth/login",
                    new { teacherCode });
                _log.Info($"[Teacher로그인] 미니서버 응답 — {sw.Elapsed.TotalSeconds:F1}초");
            }
            catch (HttpRequestException)
            {
                return TeacherLoginResult.Fail("미니서버에 연결할 수 없습니다.");
            }
            catch (TaskCanceledException)
            {
                return TeacherLoginResult.Fail("미니서버 응답이 지연되고 있습니다.");
            }

            // 401 is checked before the general success test, so an unregistered code gets its own
            // message and every other non-2xx status gets the generic one.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return TeacherLoginResult.Fail("등록되지 않은 코드입니다.");
            }

            if (!response.IsSuccessStatusCode)
            {
                return TeacherLoginResult.Fail("로그인 처리 중 오류가 발생했습니다.");
            }

            var body = await response.Content.ReadAsStringAsync();
            TeacherAuthLoginResponse? dto;
            try
            {
                // Case-insensitive binding lets camelCase keys such as teacherId fill TeacherId.
                // Any deserialization exception becomes a format failure, while a JSON null body
                // yields a null dto that is handled below.
                dto = JsonSerializer.Deserialize<TeacherAuthLoginResponse>(
                    body,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch
            {
                return TeacherLoginResult.Fail("서버 응답 형식이 올바르지 않습니다.");
            }

            // A reply like {} deserializes with TeacherId 0 and fails here. At this point no
            // token, context or DB state has been changed yet.
            if (dto == null || dto.TeacherId <= 0)
            {
                return TeacherLoginResult.Fail("서버에서 받은 선생님 정보가 비어 있습니다.");
            }

            // A null AuthToken is passed through as is, the same value LogoutAsync uses to clear
            // it. Null string fields become empty strings from here on.
            _apiService.SetAuthToken(dto.AuthToken);
            _academyContext.SetCode(dto.AcademyCode ?? "");

            await _dataService.UpsertTeacherFromServerAsync(
                teacherId: dto.TeacherId,
                academyCode: dto.AcademyCode ?? "",
                teacherCode: dto.TeacherCode ?? "",
                name: dto.Name ?? "",
                role: dto.Role ?? "teacher",
                orientationCompleted: dto.OrientationCompleted,
                isActive: dto.IsActive,
                authToken: dto.AuthToken ?? "",
                tokenExpiresAt: dto.TokenExpiresAt ?? "");

            // The teacher is re-read by code so that the returned Teacher and the session use the
            // locally stored row. A null result means the upsert left no row under that code.
            var teacher = await _dataService.GetTeacherByCodeAsync(dto.TeacherCode ?? "");
            if (teacher == null)
            {
                return TeacherLoginResult.Fail("로컬 DB 저장 후 선생님 조회에 실패했습니다.");
            }

            _log.Info($"[Teacher로그인] 로컬 DB 저장·조회 — {sw.Elapsed.TotalSeconds:F1}초");

            // The session takes the code from the local row, not from the reply, and the role is
            // always "teacher".
            _sessionService.Login(teacher.TeacherCode, "teacher", null);

            // These codes are filled before StartAsync and emptied again in LogoutAsync.
            _signalROptions.AcademyCode = dto.AcademyCode ?? "";
            _signalROptions.UserCode = teacher.TeacherCode;
            // Every exception from the notification start is swallowed, so login still returns Ok
            // when notifications fail.
            try
            {
                await _notificationCenter.StartAsync(teacher.TeacherCode);
            }
            catch
            {
                // 알림 서버 미기동·네트워크 오류는 로그인 실패로 막지 않는다
                // (선생님이 알림을 못 받아도 로그인 자체는 유효)
            }

            _log.Info($"[Teacher로그인] 완료 (알림 연결 포함) — {sw.Elapsed.TotalSeconds:F1}초");
            return TeacherLoginResult.Ok(teacher);
        }

        public async Task LogoutAsync()
        {
            try
            {
                // Notifications are stopped before the codes and token are cleared. A failure here
                // is swallowed so that the rest of the cleanup always runs.
                await _notificationCenter.StopAsync();
            }
            catch
            {
                // 종료 중 연결 실패는 로그아웃을 막지 않는다
            }

            _signalROptions.AcademyCode = "";
            _signalROptions.UserCode = "";
            _apiService.SetAuthToken(null);
            _academyContext.Clear();
            _sessionService.Logout();
        }

        /// <summary>
        /// Shape of the login reply. Its nullable strings receive fallbacks in LoginAsync, and a
        /// missing Role becomes "teacher".
        /// </summary>
        private class TeacherAuthLoginResponse
        {
            public int TeacherId { get; set; }
            public string? AcademyCode { get; set; }
            public string? TeacherCode { get; set; }
            public string? Name { get; set; }
            public string? Role { get; set; }
            public bool OrientationCompleted { get; set; }
            public bool IsActive { get; set; }
            public string? AuthToken { get; set; }
            public string? TokenExpiresAt { get; set; }
        }
    }
}
