/*
 * Sends the entered code to ITeacherAuthService. On success it resolves a TeacherShellViewModel
 * from the service provider and initializes it with the returned teacher. It then attaches that
 * view model to a new TeacherShellView, which replaces the current page through NavigationService.
 */
using System;
using System.Threading.Tasks;
using Odyssey.WPF.Common.Services.Auth;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Odyssey.WPF.Common.Services.Navigation;
using Odyssey.WPF.Common.Services.Database;
using Odyssey.WPF.Common.Services.App;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Teacher.ViewModels.Teacher;
using Odyssey.WPF.Teacher.Views.Teacher;

namespace Odyssey.WPF.Teacher.ViewModels.Startup
{
    /// <summary>
    /// 로그인 ViewModel.
    /// </summary>
    public class LoginViewModel : BaseViewModel
    {
        private readonly ITeacherAuthService _teacherAuthService;
        private readonly Odyssey.WPF.Common.Services.Navigation.NavigationService _navigationService;
        private readonly DataDatabaseService _dataDb;
        private readonly SessionService _session;
        private readonly IServiceProvider _services;

        private string _code = string.Empty;  // String.Empty — 바인딩 시 NullReferenceException 방지

        public string Code { get => _code; set => SetProperty(ref _code, value); }

        private string _errorMessage = string.Empty;
        public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }

        private bool _isLoading;
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

        public ICommand LoginCommand { get; }

        public LoginViewModel(
            ITeacherAuthService teacherAuthService,
            Odyssey.WPF.Common.Services.Navigation.NavigationService navigationService,
            DataDatabaseService dataDb,
            SessionService session,
            IServiceProvider services)
        {
            _teacherAuthService = teacherAuthService;
            _navigationService = navigationService;
            _dataDb = dataDb;
            _session = session;
            _services = services;

            // The command reports cannot-execute while IsLoading is true, and IsLoading stays true
            // for the length of the auth call.
            LoginCommand = new RelayCommand(async() => await LoginAsync(), () => !IsLoading);
        }

        /// <summary>
        /// Code is sent as typed, without trimming. On failure the service's own message is shown,
        /// or a generic one when that message is null, and the user stays on this page.
        /// </summary>
        private async Task LoginAsync()
        {
            ErrorMessage = string.Empty;
            IsLoading = true;

            var result = await _teacherAuthService.LoginAsync(Code);

            IsLoading = false;

            if (!result.Success)
            {
                ErrorMessage = result.ErrorMessage ?? "로그인에 실패했습니다.";
                return;
            }

            // 선생님 쉘로 이동
            var shellVm = _services.GetRequiredService<TeacherShellViewModel>();
            // Initialization is awaited before navigating, so the view binds to a view model that
            // already holds the logged-in teacher.
            await shellVm.InitializeAsync(result.Teacher);
            _navigationService.Navigate(new TeacherShellView
            {
                DataContext = shellVm  // ← 이 DataContext 설정이 핵심
            });
        }
    }
}
