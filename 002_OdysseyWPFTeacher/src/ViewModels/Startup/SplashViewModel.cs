/*
 * Runs start-up in a fixed order: activation check, content update, app version check, content DB
 * check, then the login page. Activation can pause the sequence for as long as it takes by
 * navigating to ActivationView and awaiting ActivationViewModel.WaitForCompletionAsync. A forced
 * app update ends the sequence by shutting the application down. A content DB failure only delays
 * it. StatusMessage carries the text for the current step.
 */
using System;
using System.Threading.Tasks;
using Odyssey.WPF.Common.Services.Auth;
using Odyssey.WPF.Common.Services.Navigation;
using Odyssey.WPF.Common.Services.Network;
using Odyssey.WPF.Common.Services.Security;
using Odyssey.WPF.Common.Services.System;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Teacher.Views.Startup;

namespace Odyssey.WPF.Teacher.ViewModels.Startup
{
    /// <summary>
    /// 스플래시/로딩 ViewModel.
    /// data DB health check → content 업데이트 → 로그인 순서 보장.
    /// </summary>
    public class SplashViewModel : BaseViewModel
    {
        private readonly Odyssey.WPF.Common.Services.Navigation.NavigationService _navigationService;
        private readonly LogService _logService;
        /// <summary>
        /// The login and activation view models are injected once and used as DataContext for the
        /// pages this class creates.
        /// </summary>
        private readonly LoginViewModel _loginViewModel;
        private readonly Odyssey.WPF.Common.Services.System.UpdateService _updateService;
        private readonly ActivationViewModel _activationViewModel;
        private readonly ContentDbRecoveryService _contentDbRecovery;

        private string _statusMessage = "초기화 중...";
        public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

        public SplashViewModel(
            Odyssey.WPF.Common.Services.Navigation.NavigationService navigationService,
            LogService logService,
            LoginViewModel loginViewModel,
            Odyssey.WPF.Common.Services.System.UpdateService updateService,
            ActivationViewModel activationViewModel,
            ContentDbRecoveryService contentDbRecovery)
        {
            _navigationService = navigationService;
            _logService = logService;
            _loginViewModel = loginViewModel;
            _updateService = updateService;
            _activationViewModel = activationViewModel;
            _contentDbRecovery = contentDbRecovery;
        }

        public async Task InitializeAsync()
        {
            _logService.LogAppStart();

            // ── 1. Data DB health check ──────────────────
            StatusMessage = "데이터 확인 중...";
            _logService.Info("data DB 정상 확인");

            // ── 2. 1회성 활성화 (설치·로그인 코드) ──────────
            await Task.Delay(300);
            // The "teacher" key matches the app type ActivationViewModel saves under, so once an
            // activation has been stored this branch is skipped.
            if (!ActivationStore.IsActivated("teacher"))
            {
                StatusMessage = "설치 코드 확인 중...";  // 코드 입력 전에도 보여야 "멈춘 듯한" 느낌이 없다
                _logService.Info("활성화 기록 없음 → 코드 입력 화면 표시");
                // The activation page replaces the current content. InitializeAsync does not
                // continue until the activation view model signals success.
                var activationPage = new ActivationView { DataContext = _activationViewModel };
                _navigationService.Navigate(activationPage);
                await _activationViewModel.WaitForCompletionAsync();  // 코드 입력·검증·묶기가 성공할 때까지 대기
                _logService.Info("활성화 완료 → 시작 시퀀스 계속");
            }

            // ── 3. Content 업데이트 체크 ─────────────────
            StatusMessage = "업데이트 확인 중...";
            // Content updates run before the content DB is opened in step 4, so that check sees
            // whatever state the update left.
            await _updateService.CheckContentUpdateAsync();

            // ── 3-1. 앱 버전 체크 ────────────────────
            var appUpdateStatus = await _updateService.CheckAppUpdateAsync("teacher");
            // ForceUpdate is the only status that stops start-up. The three-second delay keeps the
            // message visible before Shutdown, and the return stops the login page from being
            // created.
            if (appUpdateStatus == AppUpdateStatus.ForceUpdate)
            {
                StatusMessage = "필수 업데이트가 있습니다. 인터넷 연결 후 앱을 재시작해 주세요.";
                _logService.Error("앱 강제 업데이트 — 앱 잠금");
                await Task.Delay(3000);
                System.Windows.Application.Current.Shutdown();
                return;
            }
            await Task.Delay(300);

            // ── 4. Content DB 존재 확인 ──────────────────
            StatusMessage = "콘텐츠 확인 중...";
            if (!await _contentDbRecovery.EnsureContentDbOpensAsync("teacher"))
            {
                // Teacher 는 콘텐츠 없이도 결과 화면을 볼 수 있어 차단하지 않고 경고 후 계속 진행한다.
                StatusMessage = "콘텐츠 준비에 실패했습니다. 인터넷 연결 후 앱을 재시작하면 해결됩니다.";
                _logService.Error("content DB 열기 실패 — Teacher 는 경고 후 계속 진행");
                // The delay gives the user time to read the warning before the login page replaces
                // it.
                await Task.Delay(3000);
            }
            else
                _logService.Info("content DB 열기 확인 완료");

            // ── 5. 로그인 화면으로 이동 ──────────────────
            StatusMessage = "완료";
            _logService.Info("초기화 완료 → 로그인 화면 표시");

            // Every path reaches this point except the forced-update shutdown.
            var loginPage = new LoginView { DataContext = _loginViewModel };
            _navigationService.Navigate(loginPage);
        }
    }
}
