/*
 * Builds a dependency-injection container of the teacher app's services so tests can drive them
 * against the shared test server. The constructor reads MiniServerBaseUrl from the fixture's
 * BaseUrl and feeds it to ApiService and to the SignalR options alike, so HTTP calls and the
 * realtime connection reach the same server. Tests resolve services through Get. LoginAsync
 * follows the usual start order: initialize the data database, then log in as admin. An optional
 * wrapper over IApiService lets a test run a step inside an API call. The sound recorder exposes a
 * task that completes when the app plays its completion sound.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Odyssey.WPF.Common.Models.Realtime;
using Odyssey.WPF.Common.Services.App;
using Odyssey.WPF.Common.Services.Auth;
using Odyssey.WPF.Common.Services.Database;
using Odyssey.WPF.Common.Services.Network;
using Odyssey.WPF.Common.Services.Realtime;
using Odyssey.WPF.Common.Services.System;
using Odyssey.WPF.Teacher.Services.Audio;
using Odyssey.WPF.Teacher.Services.Auth;
using Odyssey.WPF.Teacher.Services.Network.ApiClients;
using Odyssey.WPF.Teacher.Services.Notifications;

namespace Odyssey.WebAPI.Tests;

/// <summary>
/// The teacher app's WPF-free services, registered as App.RegisterServices and
/// AddCommonInfrastructure("teacher") register them, with MiniServerBaseUrl pointing at the test
/// server. The completion sound, a device, only records that it played.
/// </summary>
public sealed class TeacherApp : IAsyncDisposable
{
    /// <summary>
    /// The provider owns every singleton it builds. DisposeAsync disposes it only after the
    /// notification center has stopped.
    /// </summary>
    private readonly ServiceProvider _services;

    /// <summary>
    /// Created once and registered as an instance, so the Sound a test awaits is the very object
    /// the app's services call.
    /// </summary>
    public SoundRecorder Sound { get; } = new();

    /// <summary>
    /// When api is null the plain ApiService is registered. Otherwise the function receives it and
    /// returns the object to register instead, such as StepAfterNotificationList.
    /// </summary>
    public TeacherApp(ServerFixture server, Func<IApiService, IApiService>? api = null)
    {
        // MiniServerBaseUrl is the only key in this configuration. Any other key read from it
        // returns null.
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["MiniServerBaseUrl"] = server.BaseUrl })
            .Build();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(config);
        services.AddLogging();
        services.AddSingleton(_ => new LogService("teacher"));
        services.AddSingleton<SessionService>();
        services.AddSingleton<AcademyContext>();
        // The identity lambda stands in when no wrapper is given. One ApiService is created the
        // first time IApiService is resolved, and the container returns that same instance to
        // every consumer.
        services.AddSingleton<IApiService>(_ => (api ?? (a => a))(new ApiService(config)));
        services.AddSingleton(_ => new DataDatabaseService("teacher"));
        services.AddSingleton<ITeacherAuthService, TeacherAuthService>();
        services.AddSingleton<ICompletionSoundService>(Sound);
        // AcademyCode and UserCode start empty. The login test shows that logging in writes the
        // academy and teacher codes into this same singleton.
        services.AddSingleton(_ => new SignalRConnectionOptions
        {
            BaseUrl = config["MiniServerBaseUrl"]!, AcademyCode = string.Empty, UserType = "teacher", UserCode = string.Empty
        });
        services.AddSingleton<ISignalRConnectionManager, SignalRConnectionManager>();
        services.AddSingleton<LiveResultsApiClient>();
        services.AddSingleton<DiagnosisApiClient>();
        services.AddSingleton<StudentApiClient>();
        services.AddSingleton<DashboardApiClient>();
        services.AddSingleton<ResultsApiClient>();
        services.AddSingleton<ProgressApiClient>();
        services.AddSingleton<MasteryApiClient>();
        services.AddSingleton<AcademyApiClient>();
        services.AddSingleton<ClassApiClient>();
        services.AddSingleton<LevelTestReviewApiClient>();
        services.AddSingleton<NotificationApiClient>();
        services.AddSingleton<NotificationRealtimeClient>();
        services.AddSingleton<NotificationCenterService>();
        _services = services.BuildServiceProvider();
    }

    /// <summary>
    /// GetRequiredService throws InvalidOperationException for a type not registered above, rather
    /// than returning null.
    /// </summary>
    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>Starts the app's data store, as App.OnStartup does, and logs the teacher in.</summary>
    public static async Task<TeacherApp> LoginAsync(ServerFixture server)
    {
        var app = new TeacherApp(server);
        await app.Get<DataDatabaseService>().InitializeAsync();
        var result = await app.Get<ITeacherAuthService>().LoginAsync("admin");
        // The error message is passed as the failure text, so a failed login reports the app's own
        // reason.
        Assert.True(result.Success, result.ErrorMessage);
        return app;
    }

    /// <summary>Creates a student through the app's own client and returns its id.</summary>
    public async Task<int> AddStudentAsync(string studentCode)
    {
        var students = Get<StudentApiClient>();
        // Only levels (2 overall, 3 per module) and activations (1 per module) are sent. Homework
        // and pace are left to the client and server.
        var added = await students.AddStudentAsync(studentCode, "Student " + studentCode, 2,
            ServerFixture.Modules.ToDictionary(m => m, _ => 3), ServerFixture.Modules.ToDictionary(m => m, _ => 1));
        Assert.True(added.IsSuccess, added.Message);
        // The add call's result carries no id, so the id is found by listing every student and
        // matching the code. Single throws if the code is missing or appears twice.
        return (await students.GetAllStudentsAsync()).Single(s => s.StudentCode == studentCode).StudentId;
    }

    public async ValueTask DisposeAsync()
    {
        // The notification center is stopped first, while the services it uses are still alive.
        // Disposing the provider then releases the rest.
        await Get<NotificationCenterService>().StopAsync();
        await _services.DisposeAsync();
    }

    /// <summary>
    /// The app's IApiService, running a step after the server has answered a notification list and
    /// before the app reads the reply.
    /// </summary>
    public sealed class StepAfterNotificationList(IApiService api, Func<Task> step) : IApiService
    {
        /// <summary>
        /// The step runs after the inner call has returned the server's JSON but before that JSON
        /// is handed back. Anything the step causes therefore happens between the server's answer
        /// and the app reading it.
        /// </summary>
        public async Task<string> GetAsync(string url)
        {
            var json = await api.GetAsync(url);
            // The prefix includes "?", so only list requests with a query string trigger the step.
            // A bare "/api/notifications" or any other URL passes straight through.
            if (url.StartsWith("/api/notifications?")) await step();
            return json;
        }

        /// <summary>
        /// Every other member forwards unchanged to the wrapped service.
        /// </summary>
        public Task<HttpResponseMessage> GetRawAsync(string url) => api.GetRawAsync(url);
        public Task<HttpResponseMessage> PostRawAsync(string url, object body) => api.PostRawAsync(url, body);
        public Task<HttpResponseMessage> PutRawAsync(string url, object body) => api.PutRawAsync(url, body);
        public Task<HttpResponseMessage> DeleteRawAsync(string url) => api.DeleteRawAsync(url);
        public Task PatchAsync(string url, object body) => api.PatchAsync(url, body);
        public Task DeleteAsync(string url) => api.DeleteAsync(url);
        public void SetAuthToken(string? token) => api.SetAuthToken(token);
    }

    /// <summary>
    /// Played completes on the first PlayComplete and never completes if the sound never plays, so
    /// callers wait on it with a timeout.
    /// </summary>
    public sealed class SoundRecorder : ICompletionSoundService
    {
        /// <summary>
        /// TrySetResult makes later PlayComplete calls no-ops instead of throwing on a task that is
        /// already complete.
        /// </summary>
        private readonly TaskCompletionSource _played = new();
        public Task Played => _played.Task;
        public void PlayComplete() => _played.TrySetResult();
    }
}
