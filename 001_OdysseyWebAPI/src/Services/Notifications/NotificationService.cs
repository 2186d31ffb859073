/*
 * Saves one notification row, then pushes the same item with its new id to a SignalR group. The
 * group name is built from the academy code, the target type and the optional target code. The
 * insert has to finish first so the pushed item carries its NotificationId.
 */
using Dapper;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Data.Sqlite;
using Odyssey.WebAPI.Models.Notification;
using Odyssey.WebAPI.Services.Database;

namespace Odyssey.WebAPI.Services.Notifications;

/// <summary>
/// 알림 1건을 DATA_NOTIFICATION 에 저장한 뒤, 발급된 notification_id 를 담아 SignalR 로 푸시한다.
/// 대상 그룹: teacher + 코드 없음 → academy_{code}_teacher, teacher + 코드 → academy_{code}_teacher_{code},
/// all → academy_{code}.
/// </summary>
public class NotificationService
{
    private readonly MiniServerDataDb _db;
    private readonly IHubContext<NotificationHub> _hub;

    public NotificationService(MiniServerDataDb db, IHubContext<NotificationHub> hub)
    {
        _db = db;
        _hub = hub;
    }

    public async Task CreateAsync(NotificationCreateRequestDto request)
    {
        // CreatedAt is local server time in "yyyy-MM-dd HH:mm:ss" format, unlike the UTC
        // round-trip timestamps compared in the middleware.
        var item = new NotificationItemDto
        {
            AcademyCode = request.AcademyCode,
            TargetUserType = request.TargetUserType,
            TargetUserCode = request.TargetUserCode,
            Type = request.Type,
            Title = request.Title,
            Message = request.Message,
            Payload = request.Payload,
            IsRead = false,
            CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        };

        await using (var conn = new SqliteConnection(_db.ConnectionString))
        {
            // The INSERT and the SELECT last_insert_rowid() run as one command on the same
            // connection, so the scalar returned is this insert's row id, read as an int.
            item.NotificationId = await conn.ExecuteScalarAsync<int>(@"
                INSERT INTO DATA_NOTIFICATION
                    (academy_code, target_user_type, target_user_code, type, title, message,
                     payload, is_read, created_at)
                VALUES
                    (@AcademyCode, @TargetUserType, @TargetUserCode, @Type, @Title, @Message,
                     @Payload, 0, @CreatedAt);
                SELECT last_insert_rowid();", item);
        }

        // Only the exact text "all" selects the academy-wide group. For any other type, for
        // example "teacher" with code "T1" in academy "A1", the group is academy_A1_teacher_T1;
        // with a null or empty code it is academy_A1_teacher.
        var group = request.TargetUserType == "all"
            ? NotificationHub.GroupName(request.AcademyCode)
            : string.IsNullOrEmpty(request.TargetUserCode)
                ? NotificationHub.GroupName(request.AcademyCode, request.TargetUserType)
                : NotificationHub.GroupName(request.AcademyCode, request.TargetUserType, request.TargetUserCode);

        await _hub.Clients.Group(group).SendAsync(NotificationHub.ClientMethod, item);
    }
}
