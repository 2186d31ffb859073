/*
 * Drives a dialog in which a teacher reviews one level test submission and confirms word, grammar
 * and reading levels. Initialize must set the submission id, and optionally a notification id,
 * before LoadAsync runs. LoadAsync fetches the detail from the API, fills each log's question and
 * answer text from the content database, and seeds the three confirmed levels from the header's
 * final levels. SelectedTab filters AllLogs by phase into FilteredLogs. ConfirmAsync validates and
 * submits the levels, deletes the notification, closes this dialog and opens a prefilled
 * student-add dialog; if a student is added, it reloads the student tree and switches the shell
 * tab.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Odyssey.WPF.Common.Models.Content.LevelTest;
using Odyssey.WPF.Common.Models.Result;
using Odyssey.WPF.Common.Services.Database;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Teacher.Services.Network.ApiClients;
using Odyssey.WPF.Teacher.Services.Notifications;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Students;
using Odyssey.WPF.Teacher.Views.Teacher.Students;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.LevelTest
{
    public class LevelTestReviewDialogViewModel : BaseViewModel
    {
        private readonly LevelTestReviewApiClient _apiClient;
        private readonly ContentDatabaseService _contentDb;
        private readonly NotificationCenterService _notificationCenter;
        /// <summary>
        /// This provider resolves the student-add, student management and shell view models only at
        /// confirm time, not in the constructor.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        private int _submissionId;
        /// <summary>
        /// This is null when no notification id was passed to Initialize; ConfirmAsync deletes a
        /// notification only when it has a value.
        /// </summary>
        private int? _notificationId;
        private bool _isSubmitting;

        public bool IsSubmitting
        {
            get => _isSubmitting;
            // Raising CanExecuteChanged makes ConfirmCommand re-read !_isSubmitting. Confirm is
            // therefore disabled while a submit runs and enabled again whenever the flag is reset
            // to false.
            private set
            {
                SetProperty(ref _isSubmitting, value);
                ConfirmCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// This starts as true, so IsLoaded reads false until LoadAsync reaches its finally block.
        /// </summary>
        private bool _isLoading = true;
        private string _loadingMessage = "로딩 중...";

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                SetProperty(ref _isLoading, value);
                // IsLoaded is computed from the same field, so its change notification has to be
                // raised by hand here.
                OnPropertyChanged(nameof(IsLoaded));
            }
        }

        public bool IsLoaded => !_isLoading;

        public string LoadingMessage
        {
            get => _loadingMessage;
            set => SetProperty(ref _loadingMessage, value);
        }

        private LevelTestDetailHeader _header = new();

        public LevelTestDetailHeader Header
        {
            get => _header;
            set => SetProperty(ref _header, value);
        }

        public ObservableCollection<LevelTestDetailLogItem> AllLogs { get; } = [];
        public ObservableCollection<LevelTestDetailLogItem> FilteredLogs { get; } = [];

        /// <summary>
        /// The default matches the exact phase string "WORD", so word logs are the first shown
        /// after loading.
        /// </summary>
        private string _selectedTab = "WORD";

        public string SelectedTab
        {
            get => _selectedTab;
            set
            {
                // RefreshFilteredLogs runs on every assignment, even when the value is unchanged,
                // and rebuilds FilteredLogs from AllLogs.
                SetProperty(ref _selectedTab, value);
                RefreshFilteredLogs();
            }
        }

        /// <summary>
        /// These values are editable after loading; ConfirmAsync accepts each only when it lies in
        /// the range 1 to 10.
        /// </summary>
        private int _wordConfirmedLevel;
        private int _grammarConfirmedLevel;
        private int _readingConfirmedLevel;

        public int WordConfirmedLevel
        {
            get => _wordConfirmedLevel;
            set => SetProperty(ref _wordConfirmedLevel, value);
        }

        public int GrammarConfirmedLevel
        {
            get => _grammarConfirmedLevel;
            set => SetProperty(ref _grammarConfirmedLevel, value);
        }

        public int ReadingConfirmedLevel
        {
            get => _readingConfirmedLevel;
            set => SetProperty(ref _readingConfirmedLevel, value);
        }

        private string _statusMessage = string.Empty;

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                SetProperty(ref _statusMessage, value);
                // HasStatusMessage is derived from the same field, so it is re-raised with every
                // message change, including clearing to empty.
                OnPropertyChanged(nameof(HasStatusMessage));
            }
        }

        public bool HasStatusMessage => !string.IsNullOrEmpty(_statusMessage);

        public RelayCommand<string> SelectTabCommand { get; }
        public RelayCommand ConfirmCommand { get; }
        public RelayCommand CancelCommand { get; }

        public event Action<bool>? CloseRequested;

        public LevelTestReviewDialogViewModel(
            LevelTestReviewApiClient apiClient,
            ContentDatabaseService contentDb,
            NotificationCenterService notificationCenter,
            IServiceProvider serviceProvider)
        {
            _apiClient = apiClient;
            _contentDb = contentDb;
            _notificationCenter = notificationCenter;
            _serviceProvider = serviceProvider;

            SelectTabCommand = new RelayCommand<string>(tab =>
            {
                // Null or empty parameters are ignored, so the current tab stays selected.
                if (!string.IsNullOrEmpty(tab)) SelectedTab = tab;
            });

            ConfirmCommand = new RelayCommand(async () => await ConfirmAsync(), () => !_isSubmitting);
            // Cancel only reports false. CloseRequested reports true only after a successful
            // submit in ConfirmAsync.
            CancelCommand = new RelayCommand(() => CloseRequested?.Invoke(false));
        }

        /// <summary>
        /// This only stores the ids. LoadAsync and ConfirmAsync both read _submissionId, so call
        /// this first.
        /// </summary>
        public void Initialize(int submissionId, int? notificationId = null)
        {
            _submissionId = submissionId;
            _notificationId = notificationId;
        }

        public async Task LoadAsync()
        {
            try
            {
                IsLoading = true;
                LoadingMessage = "로딩 중...";

                // Any exception from this call, from the content lookups or from the assignments
                // below goes to the catch block, which shows its message in StatusMessage. The
                // finally block still clears IsLoading.
                var detail = await _apiClient.GetDetailAsync(_submissionId);

                Header = detail.Header;

                // 콘텐츠 DB에서 문항 텍스트 조회
                await FillContentAsync(detail.Logs);

                // Logs are completed by FillContentAsync before they are added, so the bound
                // collection never holds items without text. Clearing first prevents duplicates on
                // a second load.
                AllLogs.Clear();
                foreach (var log in detail.Logs)
                    AllLogs.Add(log);

                // 서버에서 받은 최종 급수로 초기화 (최종 검토 급수)
                WordConfirmedLevel = Header.WordFinalLevel;
                GrammarConfirmedLevel = Header.GrammarFinalLevel;
                ReadingConfirmedLevel = Header.ReadingFinalLevel;

                // Filtering runs last because AllLogs was just replaced; until this call,
                // FilteredLogs still held the previous set.
                RefreshFilteredLogs();
            }
            catch (Exception ex)
            {
                StatusMessage = $"오류: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task FillContentAsync(List<LevelTestDetailLogItem> logs)
        {
            // Ids are grouped by exact phase string and deduplicated, so each content row is
            // requested once even if a question appears in several logs.
            var wordIds = logs.Where(l => l.Phase == "WORD").Select(l => l.QuestionId).Distinct().ToList();
            var grammarIds = logs.Where(l => l.Phase == "GRAMMAR").Select(l => l.QuestionId).Distinct().ToList();
            var readingIds = logs.Where(l => l.Phase == "READING").Select(l => l.QuestionId).Distinct().ToList();

            var words = await _contentDb.GetLevelTestWordsByIdsAsync(wordIds);
            var grammars = await _contentDb.GetLevelTestGrammarByIdsAsync(grammarIds);
            var readings = await _contentDb.GetLevelTestReadingByIdsAsync(readingIds);

            // Each dictionary expects unique keys. A repeated id in the database result would make
            // ToDictionary throw, and LoadAsync would report that in StatusMessage.
            var wordDict = words.ToDictionary(w => w.WordId);
            var grammarDict = grammars.ToDictionary(g => g.GrammarId);
            var readingDict = readings.ToDictionary(r => r.ReadingId);

            // Each log is changed in place. A missing content row yields placeholder text carrying
            // the id instead of an error; for example, a WORD log with QuestionId 57 that is
            // absent from the database shows 57 in its question text.
            foreach (var log in logs)
            {
                switch (log.Phase)
                {
                    case "WORD":
                        if (wordDict.TryGetValue(log.QuestionId, out var w))
                        {
                            log.QuestionText = w.Word;
                            log.CorrectAnswer = w.PrimaryMeaning;
                        }
                        else
                        {
                            log.QuestionText = $"(콘텐츠 없음: id={log.QuestionId})";
                            log.CorrectAnswer = "(콘텐츠 없음)";
                        }
                        break;
                    case "GRAMMAR":
                        if (grammarDict.TryGetValue(log.QuestionId, out var g))
                        {
                            log.QuestionText = g.QuestionText;
                            log.CorrectAnswer = g.PrimaryAnswer;
                        }
                        else
                        {
                            log.QuestionText = $"(콘텐츠 없음: id={log.QuestionId})";
                            log.CorrectAnswer = "(콘텐츠 없음)";
                        }
                        break;
                    case "READING":
                        if (readingDict.TryGetValue(log.QuestionId, out var r))
                        {
                            log.QuestionText = r.Sentence;
                            log.CorrectAnswer = r.PrimaryTranslation;
                        }
                        else
                        {
                            log.QuestionText = $"(콘텐츠 없음: id={log.QuestionId})";
                            log.CorrectAnswer = "(콘텐츠 없음)";
                        }
                        break;
                    default:
                        // A phase other than the three known ones gets a placeholder and an empty
                        // answer. Such a log appears in FilteredLogs only if SelectedTab is set to
                        // that exact string.
                        log.QuestionText = $"(알 수 없는 단계: {log.Phase})";
                        log.CorrectAnswer = "";
                        break;
                }
            }
        }

        /// <summary>
        /// The filter comparison is exact and case-sensitive, so a tab value of "word" would match
        /// no logs.
        /// </summary>
        private void RefreshFilteredLogs()
        {
            FilteredLogs.Clear();
            foreach (var log in AllLogs.Where(l => l.Phase == _selectedTab))
                FilteredLogs.Add(log);
        }

        private async Task ConfirmAsync()
        {
            // Checks run in the order word, grammar, reading, and the first failure returns before
            // anything is sent. For example, levels 3, 0 and 12 report only the grammar message.
            if (!IsValidLevel(WordConfirmedLevel))
            {
                StatusMessage = "단어 급수는 1~10 사이여야 합니다.";
                return;
            }

            if (!IsValidLevel(GrammarConfirmedLevel))
            {
                StatusMessage = "문법 급수는 1~10 사이여야 합니다.";
                return;
            }

            if (!IsValidLevel(ReadingConfirmedLevel))
            {
                StatusMessage = "독해 급수는 1~10 사이여야 합니다.";
                return;
            }

            // Old messages are cleared and Confirm is disabled before awaiting, so a second click
            // cannot start a parallel submit.
            StatusMessage = string.Empty;
            IsSubmitting = true;

            try
            {
                var result = await _apiClient.SubmitReviewAsync(
                    _submissionId,
                    WordConfirmedLevel,
                    GrammarConfirmedLevel,
                    ReadingConfirmedLevel);

                if (!result.IsSuccess)
                {
                    // The server's message is shown when it is present. Resetting IsSubmitting
                    // re-enables Confirm so the teacher can retry.
                    StatusMessage = result.Message ?? "검토 저장에 실패했습니다.";
                    IsSubmitting = false;
                    return;
                }

                // 알림 삭제
                if (_notificationId.HasValue)
                {
                    // A failed delete is only logged and does not stop the flow, because the
                    // review has already been saved.
                    try { await _notificationCenter.DeleteAsync(_notificationId.Value); }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"[LevelTestReview] Confirm: failed to delete notification {_notificationId.Value}: {ex.Message}");
                    }
                }

                // 학생 추가 다이얼로그 열기 (pre-fill)
                var prefill = new LevelTestSubmissionForPrefill
                {
                    StudentName = Header.StudentName,
                    WordConfirmedLevel = WordConfirmedLevel,
                    GrammarConfirmedLevel = GrammarConfirmedLevel,
                    ReadingConfirmedLevel = ReadingConfirmedLevel
                };

                // 검토 다이얼로그 닫기
                CloseRequested?.Invoke(true);

                // The prefill values were copied from this view model's properties before
                // CloseRequested fired, and the student-add view model receives them before its
                // window is built.
                var studentAddVm = _serviceProvider.GetRequiredService<StudentAddDialogViewModel>();
                studentAddVm.PrepareForLevelTest(prefill);

                var studentAddWindow = new StudentAddDialogWindow(studentAddVm)
                {
                    Owner = Application.Current.MainWindow
                };

                // ShowDialog blocks until the student dialog closes. Only an explicit true counts
                // as an added student, so false or null skips the refresh.
                var studentAdded = studentAddWindow.ShowDialog() == true;

                if (studentAdded)
                {
                    // 반영 후: 학생/반 트리 갱신 및 학생 관리 탭으로 이동
                    try
                    {
                        // Errors while refreshing the tree or switching tabs are only logged,
                        // since the review and the student addition both already succeeded.
                        var studentMgmt = _serviceProvider.GetRequiredService<StudentManagementViewModel>();
                        await studentMgmt.Tree.LoadAsync();

                        var shell = _serviceProvider.GetRequiredService<TeacherShellViewModel>();
                        shell.SelectedTabIndex = 1; // 학생 관리 탭 인덱스
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"[LevelTestReview] Confirm: error refreshing student list: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch handles exceptions from the submit, from resolving services and from
                // opening the student dialog, and re-enables Confirm.
                StatusMessage = $"오류: {ex.Message}";
                IsSubmitting = false;
            }
        }

        /// <summary>
        /// The range is inclusive: 1 and 10 pass, while 0 and 11 fail.
        /// </summary>
        private static bool IsValidLevel(int level) => level is >= 1 and <= 10;
    }
}
