/*
 * Builds the host and registers controllers, SignalR, the two database singletons and the typed AI
 * HTTP clients. It awaits initialization of both databases, runs the token lookup ahead of the
 * controllers and maps the notification hub.
 */
using Microsoft.AspNetCore.Authentication.BearerToken;
using Odyssey.WebAPI.Middleware;
using Odyssey.WebAPI.Services.Database;
using Odyssey.WebAPI.Services.Diagnosis;
using Odyssey.WebAPI.Services.External;
using Odyssey.WebAPI.Services.Notifications;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
builder.Services.AddSignalR();
// 컨트롤러의 Forbid() 가 403 을 내려면 인증 스킴이 하나 있어야 한다. 호출자 식별은 JwtAuthMiddleware 가 한다.
builder.Services.AddAuthentication(BearerTokenDefaults.AuthenticationScheme).AddBearerToken();

builder.Services.AddSingleton<MiniServerDataDb>();
builder.Services.AddSingleton<MiniServerLearnedDb>();
builder.Services.AddHttpClient<CentralAiClient>();
builder.Services.AddHttpClient<OpenAiService>();
builder.Services.AddScoped<IDiagnosisService, DiagnosisService>();
builder.Services.AddScoped<NotificationService>();

var app = builder.Build();

// Both awaits finish before app.Run, so initialization completes before any request is served, and
// an exception here stops startup.
await app.Services.GetRequiredService<MiniServerDataDb>().InitializeAsync();
await app.Services.GetRequiredService<MiniServerLearnedDb>().InitializeAsync();

// This is registered before MapControllers, so CallerRole and CallerUserId are already in
// HttpContext.Items when a controller runs.
app.UseMiddleware<JwtAuthMiddleware>();
app.MapControllers();
app.MapHub<NotificationHub>(NotificationHub.Path);

app.Run();

public partial class Program { }
