/*
 * Lets a teacher issue an onboarding code for a named student. IssueAsync loads this PC's stored
 * activation and sends its teacher Code, the device fingerprint and the trimmed student name to
 * the central server. It then shows the returned code or an error according to
 * IssueStudentCodeStatus. Setting IssuedCode switches the view from input to result through
 * HasCode and IsInputVisible. Copy puts the code on the clipboard, and Reset returns to the input
 * state.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Odyssey.WPF.Common.Services.Network;
using Odyssey.WPF.Common.Services.Security;
using Odyssey.WPF.Common.Services.System;
using Odyssey.WPF.Common.ViewModels.Base;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.CodeIssue
{
    /// <summary>
    /// 학생 온보딩 코드 발행 화면 ViewModel.
    /// </summary>
    public class StudentCodeIssueViewModel : BaseViewModel
    {
        private readonly ICentralServerApiService _centralApi;
        private readonly LogService _log;

        // ── 바인딩 프로퍼티 ───────────────────────────────────
        private string _studentName = string.Empty;
        public string StudentName { get => _studentName; set => SetProperty(ref _studentName, value); }

        private string _issuedCode = string.Empty;
        /// <summary>
        /// Because IssuedCode sets HasCode, and HasCode sets IsInputVisible, assigning IssuedCode
        /// alone switches the view. An empty or whitespace code turns the input panel back on.
        /// </summary>
        public string IssuedCode
        {
            get => _issuedCode;
            set
            {
                SetProperty(ref _issuedCode, value);
                HasCode = !string.IsNullOrWhiteSpace(value); // 코드가 생기면 복사/초기화 쪽으로 전환
            }
        }

        private bool _hasCode;
        public bool HasCode
        {
            get => _hasCode;
            set
            {
                SetProperty(ref _hasCode, value);
                IsInputVisible = !value;
            }
        }

        private bool _isInputVisible = true;
        public bool IsInputVisible { get => _isInputVisible; set => SetProperty(ref _isInputVisible, value); }

        private string _errorMessage = string.Empty;
        public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }

        private string _noticeMessage = string.Empty;
        public string NoticeMessage { get => _noticeMessage; set => SetProperty(ref _noticeMessage, value); }

        private bool _isLoading;
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

        public ICommand IssueCommand { get; }
        public ICommand CopyCommand { get; }
        public ICommand ResetCommand { get; }

        public StudentCodeIssueViewModel(ICentralServerApiService centralApi, LogService log)
        {
            _centralApi = centralApi;
            _log = log;
            // Only IssueCommand is gated by IsLoading; copy and reset stay available during a
            // request.
            IssueCommand = new RelayCommand(async () => await IssueAsync(), () => !IsLoading);
            CopyCommand = new RelayCommand(Copy);
            ResetCommand = new RelayCommand(Reset);
        }

        private async Task IssueAsync()
        {
            // A blank name stops here, before the activation record is read or the server is
            // called.
            var name = (StudentName ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                ErrorMessage = "학생 이름을 입력해 주세요.";
                return;
            }

            // 이 PC 가 가진 선생님 설치 코드(activation.json 의 Code 필드)를 본인 확인 키로 보낸다.
            var info = ActivationStore.Load("teacher");
            // A missing activation record and a record without a Code both leave teacherCode null
            // or blank, and both end in the same error.
            var teacherCode = info?.Code;
            if (string.IsNullOrWhiteSpace(teacherCode))
            {
                ErrorMessage = "이 PC 의 활성화 기록에 선생님 코드가 없습니다.\n" +
                               "프로그램을 다시 시작해 설치 코드를 한 번 입력해 주세요.";
                _log.Error("학생코드 발행 불가 — activation.json 에 Code 없음");
                return;
            }

            ErrorMessage = string.Empty;
            NoticeMessage = string.Empty;
            IsLoading = true;

            // The fingerprint is read fresh for this request, not taken from the stored activation
            // record.
            var result = await _centralApi.IssueStudentCodeAsync(
                teacherCode, DeviceFingerprint.Get(), name);

            IsLoading = false;

            switch (result.Status)
            {
                case IssueStudentCodeStatus.Success:
                    // A success that carries no code leaves IssuedCode empty, so HasCode stays
                    // false and the input panel remains visible.
                    IssuedCode = result.Code ?? string.Empty;
                    _log.Info($"학생코드 발행 — 학생={name}");
                    break;
                case IssueStudentCodeStatus.NotAllowed:
                    ErrorMessage = "이 PC 는 코드를 발행할 수 있는 선생님 PC 로 등록되어 있지 않습니다.\n" +
                                   "본사에 문의해 주세요.";
                    break;
                case IssueStudentCodeStatus.Offline:
                    ErrorMessage = "인터넷에 연결되어 있지 않거나 서버에 접속할 수 없습니다.\n" +
                                   "연결을 확인한 뒤 다시 시도해 주세요.";
                    break;
                // Any status other than the three handled above gets the generic retry message.
                default:
                    ErrorMessage = "코드 발행에 실패했습니다. 잠시 후 다시 시도해 주세요.";
                    break;
            }
        }

        private void Copy()
        {
            // There is nothing to copy before a code has been issued.
            if (string.IsNullOrWhiteSpace(IssuedCode)) return;
            try
            {
                Clipboard.SetText(IssuedCode);
                NoticeMessage = "코드를 복사했습니다.";
            }
            catch (Exception ex)
            {
                // 클립보드는 다른 앱이 잠시 잡고 있으면 실패할 수 있다 — No Silent Failures: 숨기지 않고 보여 준다.
                NoticeMessage = "복사에 실패했습니다. 코드를 직접 적어 주세요.";
                _log.Info($"클립보드 복사 실패 ({ex.GetType().Name})");
            }
        }

        private void Reset()
        {
            // Clearing IssuedCode also resets HasCode and shows the input panel again; the other
            // three lines only wipe text.
            IssuedCode = string.Empty;
            StudentName = string.Empty;
            ErrorMessage = string.Empty;
            NoticeMessage = string.Empty;
        }
    }
}
