/*
 * Sends the trimmed code, the app type and a device fingerprint to the central server, then
 * branches on the reply's Status string. The branches save the activation, ask before moving the
 * code to this PC, or show an error. On success the saved ActivationInfo is stored and a
 * TaskCompletionSource is completed, which releases whoever awaits WaitForCompletionAsync. The
 * move confirmation is a second pass through the same method with forceReplace set.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Odyssey.WPF.Common.Services.Network;
using Odyssey.WPF.Common.Services.Security;
using Odyssey.WPF.Common.Services.System;
using Odyssey.WPF.Common.ViewModels.Base;

namespace Odyssey.WPF.Teacher.ViewModels.Startup
{
    /// <summary>
    /// 선생님 앱 설치·로그인 코드 입력 화면 ViewModel — 1회성.
    /// 입력한 코드를 중앙 서버로 보내 학원 귀속 + 이 PC(지문) 묶기를 시작하고, 결과에 따라 화면을 바꾼다.
    /// 코드가 이미 다른 PC 에 묶여 있으면 바로 찾아가지 않고 "이 PC로 옮기기"를 한 번 더 확인받는다.
    /// 성공하면 <see cref="WaitForCompletionAsync"/> 가 풀려 <see cref="SplashViewModel"/> 가
    /// 로그인 단계로 넘어간다.
    /// </summary>
    public class ActivationViewModel : BaseViewModel
    {
        /// <summary>
        /// Sent to the server as the app type and saved in ActivationInfo. SplashViewModel and
        /// StudentCodeIssueViewModel query ActivationStore with the same "teacher" key.
        /// </summary>
        private const string ThisAppType = "teacher";

        private readonly ICentralServerApiService _centralApi;
        private readonly LogService _log;
        /// <summary>
        /// RunContinuationsAsynchronously stops the awaiting start-up code from running inline
        /// inside TrySetResult, so ActivateAsync finishes its own steps first. TrySetResult also
        /// tolerates a second success without throwing.
        /// </summary>
        private readonly TaskCompletionSource _completed =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        // ── 바인딩 프로퍼티 ───────────────────────────────────
        private string _code = string.Empty;
        public string Code { get => _code; set => SetProperty(ref _code, value); }

        private string _errorMessage = string.Empty;
        public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }

        private bool _isLoading;
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

        private bool _isReplaceConfirmVisible;
        /// <summary>
        /// Every set also sets IsNormalVisible to the opposite value, so showing the move
        /// confirmation hides the normal input panel and vice versa.
        /// </summary>
        public bool IsReplaceConfirmVisible
        {
            get => _isReplaceConfirmVisible;
            set
            {
                SetProperty(ref _isReplaceConfirmVisible, value);
                IsNormalVisible = !value;
            }
        }

        private bool _isNormalVisible = true;
        public bool IsNormalVisible { get => _isNormalVisible; set => SetProperty(ref _isNormalVisible, value); }

        // ── 커맨드 ────────────────────────────────────────────
        public ICommand ActivateCommand { get; }
        public ICommand ForceActivateCommand { get; }
        public ICommand CancelReplaceCommand { get; }

        public ActivationViewModel(ICentralServerApiService centralApi, LogService log)
        {
            _centralApi = centralApi;
            _log = log;

            // The two activate commands share ActivateAsync and differ only in forceReplace; both
            // report cannot-execute while IsLoading is true. CancelReplace just returns to the
            // normal panel without contacting the server.
            ActivateCommand = new RelayCommand(async () => await ActivateAsync(forceReplace: false), () => !IsLoading);
            ForceActivateCommand = new RelayCommand(async () => await ActivateAsync(forceReplace: true), () => !IsLoading);
            CancelReplaceCommand = new RelayCommand(() =>
            {
                IsReplaceConfirmVisible = false;
                ErrorMessage = string.Empty;
            });
        }

        /// <summary>활성화가 성공해 로그인 단계로 넘어가도 된다는 신호를 기다린다.</summary>
        public Task WaitForCompletionAsync() => _completed.Task;

        private async Task ActivateAsync(bool forceReplace)
        {
            // Null is treated as empty and the code is trimmed, so blank or whitespace-only input
            // stops here before any network call.
            var code = (Code ?? string.Empty).Trim();
            if (code.Length == 0)
            {
                ErrorMessage = "설치·로그인 코드를 입력해 주세요.";
                return;
            }

            ErrorMessage = string.Empty;
            IsLoading = true;

            // No Silent Failures: 어떤 재료로 계산됐는지 남긴다.
            var fingerprint = DeviceFingerprint.Get();
            // The fingerprint is computed once, and that same value is sent to the server and
            // saved in ActivationInfo.
            _log.Info($"활성화 시도 — forceReplace={forceReplace}, 지문재료={DeviceFingerprint.LastSourceInfo}");

            var result = await _centralApi.ActivateAsync(code, ThisAppType, fingerprint, forceReplace);
            // IsLoading is cleared before the result is examined, so every branch below leaves the
            // commands enabled again.
            IsLoading = false;

            // A null result is taken to mean the server could not be reached, so there is no
            // status to branch on.
            if (result == null)
            {
                ErrorMessage = "인터넷에 연결되어 있지 않거나 서버에 접속할 수 없습니다.\n" +
                               "연결을 확인한 뒤 다시 시도해 주세요.";
                _log.Info("활성화 실패 — 중앙 서버 연결 불가");
                return;
            }

            _log.Info($"활성화 응답 — status={result.Status}");

            switch (result.Status)
            {
                // already_active is handled exactly like activated: the record is saved again with
                // the current time. Its Code is what StudentCodeIssueViewModel later sends as the
                // teacher key.
                case "activated":
                case "already_active":
                    var info = new ActivationInfo(
                        ThisAppType, fingerprint, result.AcademyId, result.AcademyName, DateTime.Now, code);
                    // 저장 결과를 반드시 확인한다 (No Silent Failures) — 실패해도 이번 세션은 진행하되 기록한다.
                    if (!ActivationStore.Save(info))
                        _log.Error("activation.json 저장 실패 — 다음 실행 시 코드를 다시 묻게 됨");
                    IsReplaceConfirmVisible = false;
                    _log.Info($"활성화 완료 — 학원={result.AcademyName ?? "(미상)"}");
                    _completed.TrySetResult();
                    break;

                // The code stays unbound here; the confirm panel's command runs ActivateAsync
                // again with forceReplace true.
                case "replace_required":
                    IsReplaceConfirmVisible = true;
                    ErrorMessage = "이 코드는 이미 다른 PC 에서 사용 중입니다.\n" +
                                   "이 PC 로 옮기면 기존 PC 에서는 사용할 수 없게 됩니다.";
                    break;

                case "invalid_code":
                    ErrorMessage = "설치·로그인 코드가 올바르지 않습니다. 다시 확인해 주세요.";
                    break;

                case "consumed":
                    ErrorMessage = "이미 사용된 코드입니다. 본사에 문의해 주세요.";
                    break;

                case "revoked":
                    ErrorMessage = "사용이 중지된 코드입니다. 본사에 문의해 주세요.";
                    break;

                case "academy_inactive":
                    ErrorMessage = "학원 계약이 종료되어 사용할 수 없습니다. 본사에 문의해 주세요.";
                    break;

                case "type_mismatch":
                    ErrorMessage = "이 코드는 선생님용이 아닙니다. 받으신 코드를 다시 확인해 주세요.";
                    break;

                // An unrecognised status shows the server's Message if it has text, and a generic
                // failure message otherwise.
                default:
                    ErrorMessage = string.IsNullOrWhiteSpace(result.Message)
                        ? "활성화에 실패했습니다. 본사에 문의해 주세요."
                        : result.Message;
                    break;
            }
        }
    }
}
