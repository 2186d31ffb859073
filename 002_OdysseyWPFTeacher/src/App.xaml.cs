/*
 * Boots the teacher desktop client on the .NET generic host. It reads appsettings.json from the
 * executable's folder and registers the shared infrastructure plus the teacher services, view
 * models and windows in the container. Startup then starts the host, routes the three
 * unhandled-exception sources to the log, makes sure the mini server is running, initializes the
 * data database, shows the main window and navigates to the splash view. The host is kept in a
 * field so the exception handlers and OnExit can resolve services from it. OnExit stops the
 * notification center before stopping and disposing the host.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Odyssey.WPF.Common.Extensions;
using Odyssey.WPF.Common.Services.Auth;
using Odyssey.WPF.Common.Services.Database;
using Odyssey.WPF.Common.Services.Navigation;
using Odyssey.WPF.Common.Services.Realtime;
using Odyssey.WPF.Common.Services.Security;
using Odyssey.WPF.Common.Services.System;
using Odyssey.WPF.Common.Models.Realtime;
using Odyssey.WPF.Teacher.Services.Audio;
using Odyssey.WPF.Teacher.Services.Auth;
using Odyssey.WPF.Teacher.Services.MiniServer;
using Odyssey.WPF.Teacher.Services.Notifications;
using Odyssey.WPF.Teacher.Services.Photo;
using Odyssey.WPF.Teacher.Services.Printing.Core;
using Odyssey.WPF.Teacher.Services.Printing.Results;
using Odyssey.WPF.Teacher.Services.Printing.Results.Builders;
using Odyssey.WPF.Teacher.Services.Network.ApiClients;
using Odyssey.WPF.Teacher.ViewModels.Startup;
using Odyssey.WPF.Teacher.ViewModels.Teacher;
using Odyssey.WPF.Teacher.ViewModels.Teacher.CodeIssue;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Dashboard;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Dashboard.Widgets;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Diagnosis;
using Odyssey.WPF.Teacher.ViewModels.Teacher.LevelTest;
using Odyssey.WPF.Teacher.ViewModels.Teacher.LiveResults;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Notifications;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Settings;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Students;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Controls;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Tabs;
using Odyssey.WPF.Teacher.Views.Startup;
using Odyssey.WPF.Teacher.Views.Teacher.LevelTest;
using Odyssey.WPF.Teacher.Views.Teacher.Students;
using Odyssey.WPF.Teacher.Views.Teacher.Students.Controls;

namespace Odyssey.WPF.Teacher;

public partial class App : Application
{
    /// <summary>
    /// The null-forgiving initializer only silences the compiler. The exception handlers are
    /// attached after the host is built, so they see a non-null value.
    /// </summary>
    private IHost _host = null!;

    /// <summary>
    /// This is async void because it overrides a void method. An exception after an await is
    /// rethrown on the dispatcher, where the UI handler catches it once attached. A failure while
    /// building or starting the host comes before any handler is attached.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _host = Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration((_, config) =>
            {
                // AppContext.BaseDirectory is the executable's folder, not the working directory,
                // so the file is found however the program is launched.
                var basePath = AppContext.BaseDirectory;
                config.SetBasePath(basePath);
                // optional: false makes Build throw when the file is absent, and reloadOnChange:
                // false means edits made while running are not read.
                config.AddJsonFile("appsettings.json", optional: false, reloadOnChange: false);
            })
            .ConfigureServices(RegisterServices)
            .Build();

        // StartAsync runs the container's hosted services before any window exists.
        await _host.StartAsync();

        // Each handler resolves LogService from the host, so they are attached only after it has
        // started.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // This runs synchronously, before the database is initialized and before any view is
        // shown.
        _host.Services.GetRequiredService<MiniServerLauncher>().EnsureRunning();

        await _host.Services.GetRequiredService<DataDatabaseService>().InitializeAsync();

        // MainWindow is a singleton whose constructor binds NavigationService to its content area,
        // so it must be resolved before Navigate is called.
        var mainWindow = _host.Services.GetRequiredService<MainWindow>();
        mainWindow.Show();

        var nav = _host.Services.GetRequiredService<NavigationService>();
        var splashVm = _host.Services.GetRequiredService<SplashViewModel>();
        // The splash view is created directly, not from the container. Its singleton view model is
        // set as DataContext before navigating and is initialized only after the view is on
        // screen.
        nav.Navigate(new SplashView { DataContext = splashVm });
        await splashVm.InitializeAsync();
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // The error is logged first, then the user sees a fixed message with no exception details.
        _host.Services.GetRequiredService<LogService>().Error("UI 스레드 오류", e.Exception);
        MessageBox.Show(
            "오류가 발생했습니다. 선생님께 문의해 주세요.",
            "Odyssey English",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        // Marking it handled keeps the application running after a UI-thread exception instead of
        // shutting down.
        e.Handled = true;
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception, and in that case the as cast passes null to
        // the logger. This event only logs; it cannot stop the process from terminating.
        _host.Services.GetRequiredService<LogService>().Error("백그라운드 스레드 오류", e.ExceptionObject as Exception);
    }

    private void OnUnobservedTaskException(
        object? sender,
        UnobservedTaskExceptionEventArgs e)
    {
        _host.Services.GetRequiredService<LogService>().Error("Task 오류", e.Exception);
        // SetObserved keeps the runtime's unobserved-task policy from escalating the exception
        // once it has been logged.
        e.SetObserved();
    }

    /// <summary>
    /// Singletons share one instance for the whole run. Dialogs and their view models are
    /// transient, so each opening gets fresh state.
    /// </summary>
    private static void RegisterServices(IServiceCollection services)
    {
        services.AddCommonInfrastructure("teacher");

        services.AddSingleton<SplashViewModel>();
        services.AddSingleton<ContentDbRecoveryService>();
        services.AddSingleton<LoginViewModel>();
        services.AddSingleton<ActivationViewModel>();
        services.AddSingleton<MainWindow>();
        services.AddSingleton<MiniServerLauncher>();
        services.AddSingleton<IPhotoStorageService, PhotoStorageService>();
        services.AddSingleton<ITeacherAuthService, TeacherAuthService>();
        services.AddSingleton<TeacherShellViewModel>();
        services.AddSingleton<TeacherDashboardViewModel>();
        services.AddSingleton<PendingHomeworkWidgetViewModel>();
        services.AddSingleton<AttentionNeededWidgetViewModel>();
        services.AddSingleton<HeadquartersNoticeWidgetViewModel>();
        services.AddSingleton<LiveMonitoringWidgetViewModel>();
        services.AddSingleton<TodayResultsWidgetViewModel>();
        services.AddSingleton<StudentManagementViewModel>();
        services.AddTransient<StudentAddDialogViewModel>();
        services.AddTransient<StudentAddDialogWindow>();
        services.AddTransient<LevelTestReviewDialogViewModel>();
        services.AddTransient<LevelTestReviewDialogWindow>();
        // A factory delegate is registered because the view model needs a student id that the
        // container cannot supply. Each call resolves the database and photo storage services from
        // the captured provider.
        services.AddTransient<Func<int, PhotoCropDialogViewModel>>(sp => studentId =>
            new PhotoCropDialogViewModel(studentId,
                sp.GetRequiredService<DataDatabaseService>(),
                sp.GetRequiredService<IPhotoStorageService>()));
        // The window factory goes through the view model factory, so calling it with student id 42
        // builds a new view model for 42 and a new window that wraps it.
        services.AddTransient<Func<int, PhotoCropDialogWindow>>(sp => studentId =>
        {
            var viewModelFactory = sp.GetRequiredService<Func<int, PhotoCropDialogViewModel>>();
            var viewModel = viewModelFactory(studentId);
            return new PhotoCropDialogWindow(viewModel);
        });
        services.AddTransient<ClassStudentTreeViewModel>();
        services.AddTransient<DeletedStudentsPanelViewModel>();
        services.AddTransient<DeletedStudentsPanelView>();
        services.AddTransient<ClassStudentTreeView>();
        services.AddTransient<ClassEditDialogViewModel>();
        services.AddSingleton<StudentWorkspaceViewModel>();
        services.AddSingleton<StudentOverviewTabViewModel>();
        services.AddSingleton<StudentResultsTabViewModel>();
        services.AddSingleton<StudentProgressTabViewModel>();
        services.AddSingleton<StudentSettingsTabViewModel>();
        services.AddSingleton<ICompletionSoundService, CompletionSoundService>();
        services.AddSingleton<ICompletionPopupQueueService, CompletionPopupQueueService>();
        services.AddSingleton<LiveResultsViewModel>();
        services.AddSingleton<DiagnosisPageViewModel>();
        services.AddSingleton<SettingsHomeViewModel>();
        services.AddSingleton<StudentCodeIssueViewModel>();

        // SignalR 연결 옵션 (appsettings.json에서 읽음)
        services.AddSingleton(sp =>
        {
            var config = sp.GetRequiredService<IConfiguration>();
            // The indexer returns null for a missing key. The throw happens when the options are
            // first resolved, not when the host is built.
            var baseUrl = config["MiniServerBaseUrl"]
                ?? throw new InvalidOperationException("appsettings.json 에 'MiniServerBaseUrl' 키가 없습니다.");
            // AcademyCode and UserCode start empty and are not filled in during registration.
            return new SignalRConnectionOptions
            {
                BaseUrl     = baseUrl,
                AcademyCode = string.Empty,
                UserType    = "teacher",
                UserCode    = string.Empty
            };
        });
        services.AddSingleton<ISignalRConnectionManager, SignalRConnectionManager>();
        services.AddSingleton<PrintHeaderBuilder>();
        services.AddSingleton<PrintFooterBuilder>();
        services.AddSingleton<PrintExecutor>();
        services.AddSingleton<WordResultPrintBuilder>();
        services.AddSingleton<GrammarResultPrintBuilder>();
        services.AddSingleton<WritingResultPrintBuilder>();
        services.AddSingleton<SyntaxResultPrintBuilder>();
        services.AddSingleton<IResultPrintService, ResultPrintService>();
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
        services.AddSingleton<NotificationCenterViewModel>();
    }

    /// <summary>
    /// The stops run on the thread pool and are waited for, so shutdown goes on only after they
    /// finish, and their awaits need no dispatcher.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        Task.Run(async () =>
        {
            try
            {
                // A failure here is logged and swallowed so that the host is still stopped.
                await _host.Services.GetRequiredService<NotificationCenterService>().StopAsync();
            }
            catch (Exception ex)
            {
                _host.Services.GetRequiredService<LogService>().Error("[NotificationCenterService.StopAsync] 종료 실패", ex);
            }

            await _host.StopAsync();
        }).GetAwaiter().GetResult();
        // Dispose runs only after the blocking wait above returns, so the container's services are
        // released after both stops have ended.
        _host.Dispose();
        base.OnExit(e);
    }
}
