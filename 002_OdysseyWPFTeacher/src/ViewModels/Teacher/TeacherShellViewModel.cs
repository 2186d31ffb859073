/*
 * Coordinates the teacher's main screen. It holds one child view model per section, tracks the
 * selected tab index and exposes one flag per tab. SelectTabCommand accepts an index as a string
 * or an int, and reloads home data whenever tab 0 is the result. InitializeAsync must be called
 * with the signed-in teacher to set the displayed name and load student, then home, data.
 * LogoutAsync asks for confirmation, signs out and navigates to a login view whose view model is
 * resolved from the container.
 */
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Common.Services.Auth;
using Odyssey.WPF.Common.Services.Navigation;
using Odyssey.WPF.Common.Models.Domain;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Dashboard;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Students;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Diagnosis;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Settings;
using Odyssey.WPF.Teacher.ViewModels.Teacher.CodeIssue;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Notifications;
using Odyssey.WPF.Teacher.Views.Startup;
using Odyssey.WPF.Teacher.ViewModels.Startup;
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher
{
    public class TeacherShellViewModel : BaseViewModel
    {
        private readonly ITeacherAuthService _authService;
        private readonly NavigationService _navigation;
        /// <summary>
        /// Used only at logout, to resolve a LoginViewModel.
        /// </summary>
        private readonly IServiceProvider _services;

        public TeacherDashboardViewModel HomeViewModel { get; }
        public StudentManagementViewModel StudentViewModel { get; }
        public DiagnosisPageViewModel DiagnosisViewModel { get; }
        public SettingsHomeViewModel SettingsViewModel { get; }
        public StudentCodeIssueViewModel CodeIssueViewModel { get; }
        public NotificationCenterViewModel NotificationCenterViewModel { get; }
        
        private int _selectedTabIndex;
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set 
            { 
                SetProperty(ref _selectedTabIndex, value);
                OnPropertyChanged(nameof(IsHomeTab));
                OnPropertyChanged(nameof(IsStudentTab));
                OnPropertyChanged(nameof(IsDiagnosisTab));
                OnPropertyChanged(nameof(IsSettingsTab));
                OnPropertyChanged(nameof(IsCodeIssueTab));

                // 진단 탭(2) 활성 여부 갱신
                DiagnosisViewModel.IsActive = value == 2;
            }
        }

        public bool IsHomeTab => SelectedTabIndex == 0;
        public bool IsStudentTab => SelectedTabIndex == 1;
        public bool IsDiagnosisTab => SelectedTabIndex == 2;
        public bool IsSettingsTab => SelectedTabIndex == 3;
        /// <summary>
        /// Indexes 0–4 map to these flags. Any other int is accepted by the setter and leaves all
        /// five false.
        /// </summary>
        public bool IsCodeIssueTab => SelectedTabIndex == 4;

        /// <summary>
        /// A plain auto-property, so InitializeAsync raises its change notification by hand.
        /// </summary>
        public string TeacherName { get; private set; } = string.Empty;
        public RelayCommand<object?> SelectTabCommand { get; }
        public RelayCommand LogoutCommand { get; }

        public TeacherShellViewModel(
            TeacherDashboardViewModel homeVm,
            StudentManagementViewModel studentVm,
            DiagnosisPageViewModel diagnosisVm,
            SettingsHomeViewModel settingsVm,
            StudentCodeIssueViewModel codeIssueVm,
            NotificationCenterViewModel notificationVm,
            ITeacherAuthService authService,
            NavigationService navigation,
            IServiceProvider services)
        {
            HomeViewModel = homeVm;
            StudentViewModel = studentVm;
            DiagnosisViewModel = diagnosisVm;
            SettingsViewModel = settingsVm;
            CodeIssueViewModel = codeIssueVm;
            NotificationCenterViewModel = notificationVm;
            _authService = authService;
            _navigation = navigation;
            _services = services;

            SelectTabCommand = new RelayCommand<object?>(async param =>
            {
                // Both "3" and 3 select tab 3. A null, an unparsable string or another type leaves
                // the index unchanged, yet home still reloads if the index is already 0.
                if (param is string strParam && int.TryParse(strParam, out int index))
                {
                    SelectedTabIndex = index;
                }
                else if (param is int intParam)
                {
                    SelectedTabIndex = intParam;
                }
                
                // 홈 탭이면 데이터 로드
                if (SelectedTabIndex == 0)
                {
                    await HomeViewModel.LoadAsync();
                }
                return;
            });

            LogoutCommand = new RelayCommand(async () => await LogoutAsync());
        }

        public async Task InitializeAsync(TeacherInfo teacher)
        {
            TeacherName = teacher.Name;
            OnPropertyChanged(nameof(TeacherName));
            
            // 초기 데이터 로드
            await StudentViewModel.InitializeAsync();
            await HomeViewModel.LoadAsync();
        }

        private async Task LogoutAsync()
        {
            // Any answer other than Yes cancels the logout with no side effects.
            if (MessageBox.Show("로그아웃 하시겠습니까?", "로그아웃 확인",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            await _authService.LogoutAsync();
            // Resolved at logout time rather than injected into this view model.
            var loginVm = _services.GetRequiredService<LoginViewModel>();
            _navigation.Navigate(new LoginView { DataContext = loginVm });
        }
    }
}
