/*
 * Serves rows of the DATA_NOTIFICATION SQLite table over HTTP: one action lists notifications for
 * an academy and audience, one marks a single row read, and one deletes a single row. Each action
 * opens its own SqliteConnection from the injected service's connection string and disposes it in
 * a finally block, so requests share no connection state. Query failures inside the inner try
 * become a 500 response carrying the exception message. Missing rows give 404, and missing
 * required query values give 400.
 */
using Microsoft.AspNetCore.Mvc;
using Odyssey.WebAPI.Models.Notification;
using Odyssey.WebAPI.Services.Database;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Odyssey.WebAPI.Controllers.Notifications
{
    [ApiController]
    [Route("api/notifications")]
    public class NotificationController : ControllerBase
    {
        /// <summary>
        /// Only ConnectionString is read from this service, and every action builds a fresh
        /// connection from it.
        /// </summary>
        private readonly MiniServerDataDb _db;

        public NotificationController(MiniServerDataDb db)
        {
            _db = db;
        }

        [HttpGet]
        public async Task<IActionResult> GetNotifications(
            [FromQuery] string academyCode,
            [FromQuery] string userType,
            [FromQuery] string? userCode = null,
            [FromQuery] bool isRead = false,
            [FromQuery] int limit = 50)
        {
            // Both checks run before any connection is created, so a request lacking academyCode
            // or userType never reaches the database.
            if (string.IsNullOrWhiteSpace(academyCode))
                return BadRequest(new { success = false, error = "academyCode is required" });
            if (string.IsNullOrWhiteSpace(userType))
                return BadRequest(new { success = false, error = "userType is required" });

            // The outer try/finally disposes the connection even if OpenAsync throws; an error
            // from opening is outside the inner catch, so it propagates instead of becoming the
            // 500 JSON response.
            var conn = new SqliteConnection(_db.ConnectionString);
            try
            {
                await conn.OpenAsync();

                try
                {
                    // A row matches when it targets the given user type or 'all', and targets
                    // either no specific user (NULL) or the given user code. Because the read
                    // filter is an equality test, the default isRead=false returns only unread
                    // items. Results are newest first, capped at limit rows.
                    var sql = @"
                SELECT notification_id    AS NotificationId,
                       academy_code       AS AcademyCode,
                       target_user_type   AS TargetUserType,
                       target_user_code   AS TargetUserCode,
                       type               AS Type,
                       title              AS Title,
                       message            AS Message,
                       payload            AS Payload,
                       is_read            AS IsRead,
                       created_at         AS CreatedAt,
                       read_at            AS ReadAt
                FROM DATA_NOTIFICATION
                WHERE academy_code = @academyCode
                  AND (target_user_type = @userType OR target_user_type = 'all')
                  AND (target_user_code IS NULL OR target_user_code = @userCode)
                  AND is_read = @isReadInt
                ORDER BY created_at DESC
                LIMIT @limit;";

                    // A null userCode is bound as an empty string, so without a code only rows
                    // with a NULL or empty target_user_code match. isRead is bound as 1 or 0 to
                    // compare with the integer column; for example isRead=true and limit=50 binds
                    // isReadInt=1 and returns at most 50 read notifications.
                    var result = await conn.QueryAsync<NotificationItemDto>(sql, new
                    {
                        academyCode = academyCode,
                        userType = userType,
                        userCode = userCode ?? "",
                        isReadInt = isRead ? 1 : 0,
                        limit = limit
                    });

                    // Materialised once so the same list is both counted for the log line and
                    // returned.
                    var list = result.ToList();

                    Console.WriteLine($"[알림-GetNotifications] academyCode={academyCode}, userType={userType}, " +
                                      $"userCode={userCode}, isRead={isRead}, count={list.Count}");

                    return Ok(list);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[오류] Notification GetNotifications: {ex.Message}");
                    return StatusCode(500, new { success = false, error = ex.Message });
                }
            }
            finally
            {
                await conn.DisposeAsync();
            }
        }

        /// <summary>
        /// PATCH /api/notifications/{notificationId}/read
        /// </summary>
        [HttpPatch("{notificationId:int}/read")]
        public async Task<IActionResult> MarkAsRead(int notificationId)
        {
            var conn = new SqliteConnection(_db.ConnectionString);
            try
            {
                await conn.OpenAsync();

                try
                {
                    // Local time in round-trip "o" text; the same string is stored and echoed
                    // back, so the client sees exactly what was written.
                    var now = DateTime.Now.ToString("o");

                    var sql = @"
                UPDATE DATA_NOTIFICATION
                SET is_read = 1,
                    read_at = @now
                WHERE notification_id = @notificationId;";

                    // ExecuteAsync returns the number of rows changed, and zero means no row has
                    // this id. Marking an already-read row still matches and overwrites read_at,
                    // so a repeated call succeeds.
                    var affected = await conn.ExecuteAsync(sql, new
                    {
                        notificationId = notificationId,
                        now = now
                    });

                    if (affected == 0)
                        return NotFound(new { success = false, error = $"notificationId={notificationId} not found" });

                    Console.WriteLine($"[알림-MarkAsRead] notificationId={notificationId}, readAt={now}");

                    return Ok(new { success = true, readAt = now });
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[오류] Notification MarkAsRead: {ex.Message}");
                    return StatusCode(500, new { success = false, error = ex.Message });
                }
            }
            finally
            {
                await conn.DisposeAsync();
            }
        }

        /// <summary>
        /// DELETE /api/notifications/{notificationId}
        /// </summary>
        [HttpDelete("{notificationId:int}")]
        public async Task<IActionResult> DeleteNotification(int notificationId)
        {
            var conn = new SqliteConnection(_db.ConnectionString);
            try
            {
                await conn.OpenAsync();

                try
                {
                    var sql = @"
                DELETE FROM DATA_NOTIFICATION
                WHERE notification_id = @notificationId;";

                    // Deletion is permanent, and the affected count is the only way a missing id
                    // is detected and reported as 404.
                    var affected = await conn.ExecuteAsync(sql, new { notificationId = notificationId });

                    if (affected == 0)
                        return NotFound(new { success = false, error = $"notificationId={notificationId} not found" });

                    Console.WriteLine($"[알림-Delete] notificationId={notificationId}");

                    return Ok(new { success = true });
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[오류] Notification Delete: {ex.Message}");
                    return StatusCode(500, new { success = false, error = ex.Message });
                }
            }
            finally
            {
                await conn.DisposeAsync();
            }
        }
    }
}
