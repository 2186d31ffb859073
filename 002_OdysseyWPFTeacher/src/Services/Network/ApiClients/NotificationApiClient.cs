/*
 * Wraps the notification endpoints for listing a user's notifications, marking one as read and
 * deleting one. Each call is a single request through the injected IApiService.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Odyssey.WPF.Common.Services.Network;

namespace Odyssey.WPF.Teacher.Services.Network.ApiClients;

public class NotificationApiClient
{
    private readonly IApiService _api;

    public NotificationApiClient(IApiService api)
    {
        _api = api;
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public async Task<List<Odyssey.WPF.Common.Models.Notification.NotificationItem>> GetPendingAsync(string academyCode, string userType, string? userCode = null, bool isRead = false, int limit = 50)
    {
        // Query values pass through Uri.EscapeDataString, which throws ArgumentNullException on a
        // null academyCode or userType. bool.ToString gives "True" or "False", which is lowered to
        // "true" or "false" for the query.
        var url = $"/api/notifications?academyCode={Uri.EscapeDataString(academyCode)}&userType={Uri.EscapeDataString(userType)}&isRead={isRead.ToString().ToLower()}&limit={limit}";
        // The userCode filter is added only when it has visible content, so null, "" or whitespace
        // leave it out of the URL.
        if (!string.IsNullOrWhiteSpace(userCode))
            url += $"&userCode={Uri.EscapeDataString(userCode)}";
        var json = await _api.GetAsync(url);
        return JsonSerializer.Deserialize<List<Odyssey.WPF.Common.Models.Notification.NotificationItem>>(json, JsonOpts)
               ?? new List<Odyssey.WPF.Common.Models.Notification.NotificationItem>();
    }

    /// <summary>
    /// The method sends a PATCH request with an empty object as the body, and the id in the path
    /// selects which notification is marked.
    /// </summary>
    public async Task MarkAsReadAsync(int notificationId)
        => await _api.PatchAsync($"/api/notifications/{notificationId}/read", new { });

    public async Task DeleteAsync(int notificationId)
        => await _api.DeleteAsync($"/api/notifications/{notificationId}");
}
