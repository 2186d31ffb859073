/*
 * Drives a teacher's live results screen. It pulls recent student results from the API client,
 * filters them by module tab into an observable collection, and groups that collection by class or
 * student through a default collection view. A DispatcherTimer reloads the results every five
 * seconds while IsActive is true, and setting IsActive to true also starts an immediate load.
 * Opening a result makes ShowLogDetailCommand fetch that result's per-item logs, join them by id
 * with question text from the content database, build module-specific row lists and raise one of
 * the per-module open flags. The print commands then pass the last stored result item and its
 * matching row list to the print service, so a detail must be opened before a print has anything
 * to send.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Threading;
using Odyssey.WPF.Common.Models.Content.Grammar;
using Odyssey.WPF.Common.Models.Content.Listening;
using Odyssey.WPF.Common.Models.Content.Reading;
using Odyssey.WPF.Common.Models.Content.Speaking;
using Odyssey.WPF.Common.Models.Content.Syntax;
using Odyssey.WPF.Common.Models.Content.Word;
using Odyssey.WPF.Common.Models.Content.Writing;
using Odyssey.WPF.Common.Models.Log;
using Odyssey.WPF.Common.Models.Result;
using Odyssey.WPF.Common.Services.Database;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Teacher.Models.Print;
using Odyssey.WPF.Teacher.Services.Network.ApiClients;
using Odyssey.WPF.Teacher.Services.Printing.Results;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.LiveResults;

/// <summary>
/// Holds one open flag and one or more row lists per module, and each detail popup binds to its own
/// flag. LogDetailTitle is shared, so it always shows whichever module was opened last.
/// </summary>
public class LiveResultsViewModel : BaseViewModel
{
    private readonly DataDatabaseService        _dataDb;
    private readonly ContentDatabaseService     _contentDb;
    private readonly LiveResultsApiClient       _apiClient;
    private readonly DispatcherTimer            _refreshTimer;
    private readonly IResultPrintService        _printService;
    /// <summary>
    /// Result whose detail was last opened by the WORD, GRAMMAR, SYNTAX or WRITING branch. Every
    /// print command reads it and returns without printing while it is null. The READING, SPEAKING
    /// and LISTENING branches leave it unchanged.
    /// </summary>
    private LiveResultItem? _currentLogDetailItem;
    private LiveResultsSortMode _sortMode;
    private bool _isLogDetailOpen;
    private bool _isGrammarLogDetailOpen;
    private bool _isSyntaxLogDetailOpen;
    private bool _isSpeakingLogDetailOpen;
    private bool _isReadingLogDetailOpen;
    private bool _isListeningLogDetailOpen;
    private bool _isWritingLogDetailOpen;
    /// <summary>
    /// Gates the timer's refresh. It is a plain field set through IsActive, with no change
    /// notification.
    /// </summary>
    private bool _isActive;

    // ─── 필터 탭 ──────────────────────────────────────────────────
    public List<string> FilterTabs { get; } = ["전체", "단어", "문법", "구문", "리딩", "말하기", "영작", "듣기"];
    /// <summary>
    /// Must equal one of the FilterTabs labels for filtering to apply. ApplyFilter treats any other
    /// value, including this initial one, as no filter.
    /// </summary>
    private string _selectedTab = "전체";
    public string SelectedTab
    {
        get => _selectedTab;
        // Refilters on every assignment, even when the value is unchanged, because ApplyFilter
        // runs whatever SetProperty returns.
        set { SetProperty(ref _selectedTab, value); ApplyFilter(); }
    }

    // ─── 데이터 ──────────────────────────────────────────────────
    private List<LiveResultItem> _allResults = [];
    /// <summary>
    /// Display subset of _allResults, which holds the unfiltered last download. ApplyFilter clears
    /// and refills this same instance, and that matters because LiveResultsView is created over it
    /// once in the constructor.
    /// </summary>
    private ObservableCollection<LiveResultItem> _liveResults = [];

    public ObservableCollection<LiveResultItem> LiveResults
    {
        get => _liveResults;
        set => SetProperty(ref _liveResults, value);
    }

    /// <summary>정렬/그룹화가 적용된 실제 바인딩 대상</summary>
    public ICollectionView LiveResultsView { get; }

    public LiveResultsSortMode SortMode
    {
        get => _sortMode;
        set
        {
            // The three IsSort flags are computed from _sortMode, so their notifications are
            // raised here by hand for the toggle buttons. ApplyGrouping then rebuilds the group
            // descriptions.
            SetProperty(ref _sortMode, value);
            OnPropertyChanged(nameof(IsSortAllActive));
            OnPropertyChanged(nameof(IsSortByClassActive));
            OnPropertyChanged(nameof(IsSortByStudentActive));
            ApplyGrouping();
        }
    }

    /// <summary>
    /// Derived flags with no backing fields; they change only through SortMode.
    /// </summary>
    public bool IsSortAllActive      => _sortMode == LiveResultsSortMode.All;
    public bool IsSortByClassActive  => _sortMode == LiveResultsSortMode.ByClass;
    public bool IsSortByStudentActive => _sortMode == LiveResultsSortMode.ByStudent;

    // ─── 단어 로그 상세 ──────────────────────────────────────────
    private string _logDetailTitle = string.Empty;
    private List<WordLogEntry> _logDetails = [];
    private List<ResultRow> _grammarLogDetails = [];
    private List<SyntaxResultRow> _syntaxLogDetails = [];
    private List<SpeakingResultRow> _speakingLogDetails = [];

    public bool IsLogDetailOpen
    {
        get => _isLogDetailOpen;
        set => SetProperty(ref _isLogDetailOpen, value);
    }

    public string LogDetailTitle
    {
        get => _logDetailTitle;
        set => SetProperty(ref _logDetailTitle, value);
    }

    public List<WordLogEntry> LogDetails
    {
        get => _logDetails;
        set
        {
            SetProperty(ref _logDetails, value);
            // HasWrongWords is computed from _logDetails, so its notification must be raised
            // together with the list.
            OnPropertyChanged(nameof(HasWrongWords));
        }
    }

    /// <summary>
    /// True whenever the word log list has any entry. The list is not filtered by correctness here.
    /// </summary>
    public bool HasWrongWords => _logDetails != null && _logDetails.Count > 0;

    // ─── 문법 로그 상세 ──────────────────────────────────────────
    public List<ResultRow> GrammarLogDetails
    {
        get => _grammarLogDetails;
        set => SetProperty(ref _grammarLogDetails, value);
    }

    public bool IsGrammarLogDetailOpen
    {
        get => _isGrammarLogDetailOpen;
        set => SetProperty(ref _isGrammarLogDetailOpen, value);
    }

    // ─── 구문 로그 상세 ──────────────────────────────────────────
    public List<SyntaxResultRow> SyntaxLogDetails
    {
        get => _syntaxLogDetails;
        set => SetProperty(ref _syntaxLogDetails, value);
    }

    public bool IsSyntaxLogDetailOpen
    {
        get => _isSyntaxLogDetailOpen;
        set => SetProperty(ref _isSyntaxLogDetailOpen, value);
    }

    // ─── 말하기 로그 상세 ────────────────────────────────────────
    public List<SpeakingResultRow> SpeakingLogDetails
    {
        get => _speakingLogDetails;
        set => SetProperty(ref _speakingLogDetails, value);
    }

    public bool IsSpeakingLogDetailOpen
    {
        get => _isSpeakingLogDetailOpen;
        set => SetProperty(ref _isSpeakingLogDetailOpen, value);
    }

    // ─── 리딩 로그 상세 (4탭) ───────────────────────────────────
    public bool IsReadingLogDetailOpen
    {
        get => _isReadingLogDetailOpen;
        set => SetProperty(ref _isReadingLogDetailOpen, value);
    }

    /// <summary>
    /// Default reading tab. ShowLogDetailCommand resets the tab to this value each time a READING
    /// result opens.
    /// </summary>
    private string _selectedReadingTab = "단어";
    public string SelectedReadingTab
    {
        get => _selectedReadingTab;
        set => SetProperty(ref _selectedReadingTab, value);
    }

    /// <summary>
    /// One list per reading tab, all filled together by LoadReadingLogDetailsAsync from a single
    /// log download.
    /// </summary>
    private List<ReadingWordResultRow>  _readingWordRows     = [];
    private List<SyntaxResultRow>       _readingSyntaxRows   = [];
    private List<ReadingKorExamResultRow> _readingKorExamRows = [];
    private List<ReadingReadAlongResultRow> _readingReadAlongRows = [];

    public List<ReadingWordResultRow>       ReadingWordRows      { get => _readingWordRows;     set => SetProperty(ref _readingWordRows, value); }
    public List<SyntaxResultRow>             ReadingSyntaxRows    { get => _readingSyntaxRows;   set => SetProperty(ref _readingSyntaxRows, value); }
    public List<ReadingKorExamResultRow>     ReadingKorExamRows   { get => _readingKorExamRows;  set => SetProperty(ref _readingKorExamRows, value); }
    public List<ReadingReadAlongResultRow>   ReadingReadAlongRows { get => _readingReadAlongRows; set => SetProperty(ref _readingReadAlongRows, value); }

    // ─── 듣기 로그 상세 ─────────────────────────────────────────
    private List<ListeningResultRow> _listeningLogDetails = [];
    public bool IsListeningLogDetailOpen
    {
        get => _isListeningLogDetailOpen;
        set => SetProperty(ref _isListeningLogDetailOpen, value);
    }
    public List<ListeningResultRow> ListeningLogDetails
    {
        get => _listeningLogDetails;
        set => SetProperty(ref _listeningLogDetails, value);
    }

    // ─── 영작 로그 상세 (영작/받아쓰기 2탭) ─────────────────────
    public bool IsWritingLogDetailOpen
    {
        get => _isWritingLogDetailOpen;
        set => SetProperty(ref _isWritingLogDetailOpen, value);
    }

    /// <summary>
    /// Default writing tab. ShowLogDetailCommand resets the tab to this value each time a WRITING
    /// result opens.
    /// </summary>
    private string _selectedWritingTab = "영작";
    public string SelectedWritingTab
    {
        get => _selectedWritingTab;
        set => SetProperty(ref _selectedWritingTab, value);
    }

    /// <summary>
    /// Writing test rows feed both writing print commands. The dictation rows are displayed only.
    /// </summary>
    private List<WritingTestResultRow> _writingTestRows    = [];
    private List<WritingSpeakingTestResultRow> _writingSpeakingRows = [];

    public List<WritingTestResultRow>           WritingTestRows    { get => _writingTestRows;    set => SetProperty(ref _writingTestRows, value); }
    public List<WritingSpeakingTestResultRow>   WritingSpeakingRows { get => _writingSpeakingRows; set => SetProperty(ref _writingSpeakingRows, value); }

    /// <summary>
    /// ShowLogDetailCommand dispatches on LiveResultItem.Module. Each other command either stores a
    /// tab string, lowers one popup flag or prints.
    /// </summary>
    public RelayCommand<LiveResultItem?> ShowLogDetailCommand { get; }
    public RelayCommand<string?>         SelectTabCommand      { get; }
    public RelayCommand<string?>         SelectSortModeCommand { get; }
    public RelayCommand                  CloseLogDetailCommand        { get; }
    public RelayCommand                  CloseGrammarLogDetailCommand { get; }
    public RelayCommand                  CloseSyntaxLogDetailCommand  { get; }
    public RelayCommand                  CloseSpeakingLogDetailCommand { get; }
    public RelayCommand<string?>         SelectReadingTabCommand      { get; }
    public RelayCommand                  CloseReadingLogDetailCommand { get; }
    public RelayCommand<string?>         SelectWritingTabCommand      { get; }
    public RelayCommand                  CloseWritingLogDetailCommand { get; }
    public RelayCommand                  CloseListeningLogDetailCommand { get; }

    // ─── 인쇄 Commands ───────────────────────────────────────
    public RelayCommand PrintWordWriteCommand     { get; }
    /// <summary>
    /// Each print command pairs a PrintMode with the list shown by the matching detail popup. The
    /// plain grammar, syntax and writing prints share PrintMode.ProblemWithAnswer and differ only
    /// in the list they pass.
    /// </summary>
    public RelayCommand PrintWordEnglishTestCommand { get; }
    public RelayCommand PrintWordMeaningTestCommand { get; }
    public RelayCommand PrintGrammarCommand        { get; }
    public RelayCommand PrintGrammarWrongOnlyCommand { get; }
    public RelayCommand PrintWritingCommand       { get; }
    public RelayCommand PrintWritingWrongOnlyCommand { get; }
    public RelayCommand PrintSyntaxCommand        { get; }
    public RelayCommand PrintSyntaxWrongOnlyCommand { get; }

    /// <summary>
    /// Wires every command and starts the refresh timer. Nothing loads until IsActive is set to
    /// true, or until a tick finds it true.
    /// </summary>
    public LiveResultsViewModel(
        DataDatabaseService dataDb,
        ContentDatabaseService contentDb,
        LiveResultsApiClient apiClient,
        IResultPrintService printService)
    {
        _dataDb     = dataDb;
        _contentDb  = contentDb;
        _apiClient  = apiClient;
        _printService = printService;

        // Takes the default view of _liveResults, so the grouping set in ApplyGrouping applies to
        // every control bound to LiveResultsView. This must happen before any filter or grouping
        // call.
        LiveResultsView = CollectionViewSource.GetDefaultView(_liveResults);

        SelectTabCommand = new RelayCommand<string?>(async tab =>
        {
            // A null parameter falls back to the all tab, which ApplyFilter treats as no filter.
            SelectedTab = tab ?? "전체";
            await Task.CompletedTask;
        });

        SelectSortModeCommand = new RelayCommand<string?>(async mode =>
        {
            // Any string other than ByClass or ByStudent, null included, selects All and so
            // removes grouping.
            SortMode = mode switch
            {
                "ByClass"   => LiveResultsSortMode.ByClass,
                "ByStudent" => LiveResultsSortMode.ByStudent,
                _           => LiveResultsSortMode.All,
            };
            await Task.CompletedTask;
        });

        ShowLogDetailCommand = new RelayCommand<LiveResultItem?>(async result =>
        {
            // A null item leaves every popup and the current print item as they were.
            if (result == null)
            {
                return;
            }

            // Module codes are compared case-sensitively. A module not matched by any branch opens
            // nothing.
            if (result.Module == "WORD")
            {
                // Stored before loading, so the word print commands address this result.
                _currentLogDetailItem = result;
                var logs = await _apiClient.GetWordLogsByResultIdAsync(result.ResultId);

                // 단어 정보 join용: Content DB에서 word_id로 영단어(word) + 뜻(meaning) 조회
                var wordIds = logs.Select(l => l.WordId).Distinct().ToList();
                // Each distinct word id is queried once. ToDictionary throws if the content query
                // returns the same WordId twice. Logs whose id is absent keep whatever Word and
                // Meaning they arrived with.
                var words = (await _contentDb.GetWordsByIdsAsync(wordIds))
                    .ToDictionary(w => w.WordId);

                foreach (var log in logs)
                {
                    if (words.TryGetValue(log.WordId, out var w))
                    {
                        log.Word    = w.Word;
                        log.Meaning = w.Meaning;
                    }
                }

                LogDetails     = logs;
                // The word title includes the level between session type and time; the other
                // modules leave the level out.
                LogDetailTitle = $"{result.StudentName} — {result.SessionTypeDisplay} {result.LevelDisplay}  {result.TimeDisplay}";
                IsLogDetailOpen = true;
            }
            else if (result.Module == "GRAMMAR")
            {
                _currentLogDetailItem = result;
                // Each question normally has two log rows: ExamStep 1 for the first attempt and
                // ExamStep 2 for the retry.
                var logs = await _apiClient.GetGrammarLogsByResultIdAsync(result.ResultId);

                // DB: 1문제당 2행 (step 1=first, 2=second)
                var grammarIds = logs.Select(l => l.GrammarId).Distinct().ToList();
                var items = (await _contentDb.GetItemsByIdsAsync(grammarIds))
                    .ToDictionary(x => x.GrammarId);

                var rows = new List<ResultRow>();
                int num = 0;
                // Only first-attempt rows start a question. num advances before the content
                // lookup, so a question missing from the content database leaves a gap in the
                // numbering instead of renumbering the rest.
                foreach (var log in logs.Where(l => l.ExamStep == 1))
                {
                    num++;
                    if (!items.TryGetValue(log.GrammarId, out var item)) continue;

                    // Matched by GrammarId alone. If the same question was logged twice in one
                    // result, the first step-2 row found is used for every copy.
                    var secondLog = logs.FirstOrDefault(l => l.GrammarId == log.GrammarId
                        && l.ExamStep == 2);
                    // A question counts as correct if either attempt was correct. Example: first
                    // attempt wrong and retry right gives true and shows the retry answer. First
                    // attempt right with no step-2 row gives true and shows the first answer.
                    bool finalCorrect = log.IsCorrect || (secondLog?.IsCorrect ?? false);
                    // The answer shown is the retry's when a retry exists, otherwise the first
                    // attempt's.
                    var resultLog     = secondLog ?? log;

                    var row = new ResultRow
                    {
                        Number         = num,
                        Mark           = finalCorrect ? "⭕" : "❌",
                        Direction      = item.Direction ?? "",
                        Example        = item.Example   ?? "",
                        IsMultipleChoice = item.IsMultipleChoice,
                    };

                    if (item.IsMultipleChoice)
                    {
                        // 객관식: 학생 답안(보기 번호)으로 판단
                        int studentChoice = int.TryParse(resultLog.StudentAnswer, out var sc) ? sc : 0;
                        // 보기 1개씩 추가
                        for (int i = 1; i <= 5; i++)
                        {
                            // Choices 1 to 5 are checked, and empty or null ones are skipped, so a
                            // three-option item produces three lines.
                            var choiceText = GetChoiceText(item, i);
                            if (string.IsNullOrEmpty(choiceText)) continue;

                            // When the stored answer is not a number, studentChoice is 0, which
                            // matches no choice, so only the answer tag appears.
                            bool studentSelected = studentChoice == i;
                            // 정답: 1이 항상 정답 (보기1=정답 규칙)
                            bool isAnswer        = i == 1;

                            // Tag examples: if the student chose 1, choice 1 is tagged as both
                            // chosen and correct. If the student chose 3, choice 3 is tagged as
                            // chosen and choice 1 as the answer. Every other choice gets an empty
                            // tag.
                            string tag = "";
                            if (studentSelected && isAnswer)  tag = "(학생 선택, 정답)";
                            else if (studentSelected)          tag = "(학생 선택)";
                            else if (isAnswer)                 tag = "(정답)";

                            row.Choices.Add(new ResultChoiceLine
                            {
                                Number = $"{i})",
                                Text   = choiceText,
                                Tag    = tag,
                            });
                        }

                        // The explanation comes from the column of the choice the student picked,
                        // and only for a wrong final result. A non-numeric answer skips this,
                        // leaving Comment at its default.
                        if (!finalCorrect && int.TryParse(resultLog.StudentAnswer, out int sel))
                            row.Comment = GetComment(item, sel);
                    }
                    else
                    {
                        // 주관식
                        row.ShortAnswerInput   = resultLog.StudentAnswer ?? "";
                        // Short-answer rows show the raw input beside the stored answer, with
                        // empty strings in place of nulls.
                        row.ShortAnswerCorrect = item.Answer ?? "";
                        // For short-answer items the explanation is read from Choice2, not from a
                        // Comment column.
                        if (!finalCorrect)
                            row.Comment = item.Choice2 ?? ""; // 주관식 명분 전용 컬럼
                    }

                    rows.Add(row);
                }

                // The rows replace the list wholesale, and the popup is raised only after the list
                // and title are set, so it opens on the finished rows.
                GrammarLogDetails  = rows;
                LogDetailTitle     = $"{result.StudentName} — {result.SessionTypeDisplay}  {result.TimeDisplay}";
                IsGrammarLogDetailOpen = true;
            }
            else if (result.Module == "SYNTAX")
            {
                _currentLogDetailItem = result;
                SyntaxLogDetails = await BuildSyntaxRowsAsync(result.ResultId);
                LogDetailTitle   = $"{result.StudentName} — {result.SessionTypeDisplay}  {result.TimeDisplay}";
                IsSyntaxLogDetailOpen = true;
            }
            else if (result.Module == "READING")
            {
                // Fills all four reading tab lists before the popup opens, and the tab goes back
                // to the word tab each time.
                await LoadReadingLogDetailsAsync(result.ResultId);
                LogDetailTitle         = $"{result.StudentName} — {result.SessionTypeDisplay}  {result.TimeDisplay}";
                SelectedReadingTab     = "단어";
                IsReadingLogDetailOpen = true;
            }
            else if (result.Module == "SPEAKING")
            {
                // Speaking rows are built from the step3 logs only; see BuildSpeakingRowsAsync.
                SpeakingLogDetails = await BuildSpeakingRowsAsync(result.ResultId);
                LogDetailTitle     = $"{result.StudentName} — {result.SessionTypeDisplay}  {result.TimeDisplay}";
                IsSpeakingLogDetailOpen = true;
            }
            else if (result.Module == "WRITING")
            {
                _currentLogDetailItem = result;
                // UnitNo is passed on because writing questions are looked up by unit, not by an
                // id list.
                await LoadWritingLogDetailsAsync(result.ResultId, result.UnitNo);
                LogDetailTitle         = $"{result.StudentName} — {result.SessionTypeDisplay}  {result.TimeDisplay}";
                SelectedWritingTab     = "영작";
                IsWritingLogDetailOpen = true;
            }
            else if (result.Module == "LISTENING")
            {
                // Listening questions are also loaded by unit, so UnitNo goes with the result id.
                ListeningLogDetails = await BuildListeningRowsAsync(result.ResultId, result.UnitNo);
                LogDetailTitle          = $"{result.StudentName} — {result.SessionTypeDisplay}  {result.TimeDisplay}";
                IsListeningLogDetailOpen = true;
            }
        });

        // Closing only lowers the flag. The row lists and the current print item stay until
        // another result is opened.
        CloseLogDetailCommand = new RelayCommand(() =>
        {
            IsLogDetailOpen = false;
            return Task.CompletedTask;
        });

        CloseGrammarLogDetailCommand = new RelayCommand(() =>
        {
            IsGrammarLogDetailOpen = false;
            return Task.CompletedTask;
        });

        CloseSyntaxLogDetailCommand = new RelayCommand(() =>
        {
            IsSyntaxLogDetailOpen = false;
            return Task.CompletedTask;
        });

        CloseSpeakingLogDetailCommand = new RelayCommand(() =>
        {
            IsSpeakingLogDetailOpen = false;
            return Task.CompletedTask;
        });

        // Null falls back to the word tab; any other string is stored as given.
        SelectReadingTabCommand = new RelayCommand<string?>(async tab =>
        {
            SelectedReadingTab = tab ?? "단어";
            await Task.CompletedTask;
        });

        CloseReadingLogDetailCommand = new RelayCommand(() =>
        {
            IsReadingLogDetailOpen = false;
            return Task.CompletedTask;
        });

        // Null falls back to the writing tab; any other string is stored as given.
        SelectWritingTabCommand = new RelayCommand<string?>(async tab =>
        {
            SelectedWritingTab = tab ?? "영작";
            await Task.CompletedTask;
        });

        CloseWritingLogDetailCommand = new RelayCommand(() =>
        {
            IsWritingLogDetailOpen = false;
            return Task.CompletedTask;
        });

        CloseListeningLogDetailCommand = new RelayCommand(() =>
        {
            IsListeningLogDetailOpen = false;
            return Task.CompletedTask;
        });

        // ─── 인쇄 Commands ───────────────────────────────────
        PrintWordWriteCommand = new RelayCommand(async () =>
        {
            // No result has been opened in a printable module yet, so there is nothing to print.
            if (_currentLogDetailItem == null) return;
            await _printService.PrintAsync(_currentLogDetailItem,
                PrintMode.WordWrite, LogDetails);
        });

        PrintWordEnglishTestCommand = new RelayCommand(async () =>
        {
            if (_currentLogDetailItem == null) return;
            await _printService.PrintAsync(_currentLogDetailItem,
                PrintMode.WordEnglishTest, LogDetails);
        });

        PrintWordMeaningTestCommand = new RelayCommand(async () =>
        {
            if (_currentLogDetailItem == null) return;
            await _printService.PrintAsync(_currentLogDetailItem,
                PrintMode.WordMeaningTest, LogDetails);
        });

        // Grammar prints pass GrammarLogDetails as last built. The wrong-only variant also
        // receives the full list; only the PrintMode tells the two apart.
        PrintGrammarCommand = new RelayCommand(async () =>
        {
            if (_currentLogDetailItem == null) return;
            await _printService.PrintAsync(_currentLogDetailItem,
                PrintMode.ProblemWithAnswer, GrammarLogDetails);
        });

        PrintGrammarWrongOnlyCommand = new RelayCommand(async () =>
        {
            if (_currentLogDetailItem == null) return;
            await _printService.PrintAsync(_currentLogDetailItem,
                PrintMode.GrammarWrongOnly, GrammarLogDetails);
        });

        PrintWritingCommand = new RelayCommand(async () =>
        {
            if (_currentLogDetailItem == null) return;
            // Only the row list differs from the grammar and syntax print, which use the same
            // mode.
            await _printService.PrintAsync(_currentLogDetailItem,
                PrintMode.ProblemWithAnswer, WritingTestRows);
        });

        PrintWritingWrongOnlyCommand = new RelayCommand(async () =>
        {
            if (_currentLogDetailItem == null) return;
            await _printService.PrintAsync(_currentLogDetailItem,
                PrintMode.WritingWrongOnly, WritingTestRows);
        });

        PrintSyntaxCommand = new RelayCommand(async () =>
        {
            if (_currentLogDetailItem == null) return;
            await _printService.PrintAsync(_currentLogDetailItem,
                PrintMode.ProblemWithAnswer, SyntaxLogDetails);
        });

        PrintSyntaxWrongOnlyCommand = new RelayCommand(async () =>
        {
            if (_currentLogDetailItem == null) return;
            await _printService.PrintAsync(_currentLogDetailItem,
                PrintMode.SyntaxWrongOnly, SyntaxLogDetails);
        });

        // 갱신: 활성 상태일 때 5초마다 _allResults를 API로부터 재로드 후 필터 재적용
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // Ticks arrive on the UI thread. An inactive screen skips the download, but the timer
        // keeps running. The handler does not wait for an earlier refresh, so a tick can start
        // while a previous RefreshAsync is still awaiting.
        _refreshTimer.Tick += async (_, _) =>
        {
            if (IsActive)
            {
                await RefreshAsync();
            }
        };
        // Runs from construction for the object's lifetime. Only IsActive decides whether a tick
        // does any work.
        _refreshTimer.Start();
    }


    public bool IsActive
    {
        get => _isActive;
        set
        {
            // Setting true starts a refresh at once without awaiting it, so the list fills without
            // waiting up to five seconds for the next tick. Setting false only stops later ticks
            // from refreshing.
            _isActive = value;
            if (value) _ = RefreshAsync();
        }
    }

    public async Task RefreshAsync()
    {
        // Replaces the whole cached list on each call, passing 50 to the API client, then
        // reapplies the current tab so the filter survives refreshes.
        _allResults = await _apiClient.GetAllRecentResultsAsync(50);
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Maps each tab label to its module code. The match is on the label text, so FilterTabs
        // and these cases must stay in step.
        var filtered = _selectedTab switch
        {
            "단어"   => _allResults.Where(x => x.Module == "WORD"),
            "문법"   => _allResults.Where(x => x.Module == "GRAMMAR"),
            "구문"   => _allResults.Where(x => x.Module == "SYNTAX"),
            "리딩"   => _allResults.Where(x => x.Module == "READING"),
            "말하기" => _allResults.Where(x => x.Module == "SPEAKING"),
            "영작"   => _allResults.Where(x => x.Module == "WRITING"),
            "듣기"   => _allResults.Where(x => x.Module == "LISTENING"),
            _        => _allResults.AsEnumerable()
        };

        // Clearing and refilling in place keeps LiveResultsView attached to the same collection,
        // so the grouping set by ApplyGrouping carries over to the new items.
        _liveResults.Clear();
        foreach (var item in filtered)
        {
            _liveResults.Add(item);
        }
    }

    // ─── 정렬 모드 적용 ──────────────────────────────────────────
    private void ApplyGrouping()
    {
        // DeferRefresh makes the view regroup once when the block ends, instead of once after the
        // clear and again after the add.
        using (LiveResultsView.DeferRefresh())
        {
            LiveResultsView.GroupDescriptions.Clear();
            // All adds no description and leaves a flat list. ByClass groups on ClassNameDisplay,
            // and ByStudent groups on StudentName.
            switch (_sortMode)
            {
                case LiveResultsSortMode.ByClass:
                    LiveResultsView.GroupDescriptions.Add(
                        new PropertyGroupDescription(nameof(LiveResultItem.ClassNameDisplay)));
                    break;
                case LiveResultsSortMode.ByStudent:
                    LiveResultsView.GroupDescriptions.Add(
                        new PropertyGroupDescription(nameof(LiveResultItem.StudentName)));
                    break;
            }
        }
    }

    // ─── 구문 로그 상세 조립 ──────────────────────────────────────
    // 로그(DB syn_log + syn_log_detail) 는 sentence_id 정수 + 학생입력만 가지고,
    // 정답 청크/한국어는 Content의 syn_solved/syn_rv_solved 에 따로 있음.
    // 로그 + Content 를 join 해 SyntaxResultRow 로 재구성.
    private async Task<List<SyntaxResultRow>> BuildSyntaxRowsAsync(long resultId)
    {
        // An empty log list returns before any content query.
        var logs = await _apiClient.GetSyntaxLogDetailsByResultIdAsync(resultId);
        if (logs.Count == 0) return [];

        // 1) Content에서 문제(정답) 일괄 조회 — STUDY→syn_solved, REVIEW→syn_rv_solved (list_type으로 분기)
        var studyIds  = logs.Where(l => l.ListType != "REVIEW").Select(l => l.SentenceId).Distinct().ToList();
        // Any ListType other than REVIEW, null included, is treated as study and looked up in the
        // study table.
        var reviewIds = logs.Where(l => l.ListType == "REVIEW").Select(l => l.SentenceId).Distinct().ToList();

        var studySentences  = await _contentDb.GetSyntaxSentencesByIdsAsync(studyIds);
        var reviewSentences = await _contentDb.GetSyntaxReviewSentencesByIdsAsync(reviewIds);

        // sentenceId → (engText, engChunk, korChunk, syntaxChunk)  ← Content(syn_solved/syn_rv_solved)에서 조회
        var solvedLookup = new Dictionary<int, (string Eng, string EngChunk, string KorChunk, string SynChunk)>();
        // Both tables fill one lookup keyed by SentenceId. If a review sentence shares an id with
        // a study sentence, the review entry is written last and wins.
        foreach (var s in studySentences)
            solvedLookup[s.SentenceId] = (s.EngText ?? "", s.EngChunk ?? "", s.KorChunk ?? "", s.SyntaxChunk ?? "");
        foreach (var s in reviewSentences)
            solvedLookup[s.SentenceId] = (s.EngText ?? "", s.EngChunk ?? "", s.KorChunk ?? "", s.SyntaxChunk ?? "");

        var rows = new List<SyntaxResultRow>();
        int n = 0;
        // n counts every log, so a sentence missing from content is skipped but still uses up its
        // number.
        foreach (var log in logs)
        {
            n++;
            if (!solvedLookup.TryGetValue(log.SentenceId, out var problem))
                continue;

            var engChunks = SplitSlash(problem.EngChunk);   // 영어 청크 (문제 원본)
            var synChunks = SplitSlash(problem.SynChunk);   // 정답 구문 라벨
            var korChunks = SplitSlash(problem.KorChunk);   // 정답 한국어 (sentence 레벨)

            // 정답 행 — 영어(문제 원본) + 정답 구문 (항상 녹색)
            var answerCells = new List<ResultChunkCell>();
            // Answer cells follow the English chunks: extra syntax labels are dropped and missing
            // ones become empty. Example: EngChunk "I / like / it" with SynChunk "S / V" gives
            // cells I:S, like:V, and it with an empty label.
            for (int i = 0; i < engChunks.Length; i++)
                answerCells.Add(new ResultChunkCell
                {
                    Words     = engChunks[i],
                    Label     = i < synChunks.Length ? synChunks[i] : "",
                    IsCorrect = true,
                });

            // 학생 행 — 학생 입력 청크(student_chunk_words) + 학생 구문(chunk_code)
            var studentSynCells = log.Chunks.Select(ch => new ResultChunkCell
            {
                Words     = ch.StudentChunkWords ?? "",
                Label     = ch.ChunkCode ?? "",            // 학생의 구문 코드
                IsCorrect = ch.SyntaxCorrect,
            }).ToList();

            // 한국어 행 — 정답 한국어(korChunks, sentence 레벨 1개) = 항상 녹색
            //             + 학생 한국어(student_kor_input, chunk 레벨, 청크별 한 줄) = 녹색/빨강
            var korAnswer = string.Join(" / ", korChunks);
            // One student translation per chunk, joined with " / " to match the answer format. A
            // null input becomes an empty segment, so a, null, c gives "a /  / c".
            var korStudent = string.Join(" / ", log.Chunks.Select(ch => ch.StudentKorInput ?? ""));

            // A sentence with no chunks counts as wrong for both syntax and translation, because
            // All alone returns true on an empty list.
            bool synOk = log.Chunks.Count > 0 && log.Chunks.All(ch => ch.SyntaxCorrect);
            bool korOk = log.Chunks.Count > 0 && log.Chunks.All(ch => ch.KorCorrect);

            // IsCorrect comes from the log itself and is not recomputed from synOk and korOk.
            rows.Add(new SyntaxResultRow
            {
                Number            = n,
                IsCorrect         = log.IsCorrect,
                EngText           = problem.Eng,
                AnswerChunks      = answerCells,
                StudentSyntaxChunks = studentSynCells,
                SyntaxCorrect     = synOk,
                KorAnswer         = korAnswer,
                StudentKorInput   = korStudent,
                KorCorrect        = korOk,
            });
        }

        return rows;
    }

    private async Task LoadReadingLogDetailsAsync(long resultId)
    {
        // One download holds every step, and each tab takes the rows whose StepType matches. Rows
        // with any other StepType appear in no tab.
        var details = await _apiClient.GetReadingLogDetailsByResultIdAsync(resultId);

        // ─── 탭1: 단어 ──────────────────────────────────────────────
        var wordLogs = details.Where(l => l.StepType == "WORD").ToList();

        // ─── 탭2: 구문 ──────────────────────────────────────────────
        var syntaxLogs = details.Where(l => l.StepType == "SYNTAX").ToList();

        // ─── 탭3: 해석 시험 ─────────────────────────────────────────
        var korExamLogs = details.Where(l => l.StepType == "KOR_EXAM").ToList();

        // ─── 탭4: 따라 읽기 ─────────────────────────────────────────
        var readAlongLogs = details.Where(l => l.StepType == "READ_ALONG").ToList();

        // The builders run one after another, each with its own content query, and each returns an
        // empty list when its step has no rows.
        ReadingWordRows = await BuildReadingWordRowsAsync(wordLogs);
        ReadingSyntaxRows = await BuildReadingSyntaxRowsAsync(syntaxLogs);
        ReadingKorExamRows = await BuildReadingKorExamRowsAsync(korExamLogs);
        ReadingReadAlongRows = await BuildReadingReadAlongRowsAsync(readAlongLogs);
    }

    // ─── 탭1 빌더: 단어 ────────────────────────────────────────────
    private async Task<List<ReadingWordResultRow>> BuildReadingWordRowsAsync(
        List<Common.Models.Log.ReadingLogDetail> wordLogs)
    {
        if (wordLogs.Count == 0) return [];

        // For WORD step rows, ItemId holds the word id.
        var wordInts = wordLogs.Select(l => l.ItemId).Distinct().ToList();
        var words = (await _contentDb.GetReadingWordsByIdsAsync(wordInts))
            .ToDictionary(w => w.WordId);

        var rows = new List<ReadingWordResultRow>();
        int n = 0;

        foreach (var log in wordLogs)
        {
            n++;
            // A missing word is not skipped: the row still appears, with a placeholder naming the
            // id, unlike in the syntax builders.
            words.TryGetValue(log.ItemId, out var wd);

            // Score is rounded with Math.Round's default round-half-to-even rule, so 72.5 becomes
            // 72 and 73.5 becomes 74.
            rows.Add(new ReadingWordResultRow
            {
                Number       = n,
                Mark         = log.IsCorrect ? "⭕" : "❌",
                Word         = wd?.Word    ?? $"(word_id={log.ItemId})",
                Meaning      = wd?.Meaning ?? "",
                StudentInput = log.StudentInput ?? "",
                Score        = (int)Math.Round(log.Score),
                IsCorrect    = log.IsCorrect,
            });
        }

        return rows;
    }

    // ─── 탭2 빌더: 구문 ────────────────────────────────────────────
    private async Task<List<SyntaxResultRow>> BuildReadingSyntaxRowsAsync(
        List<Common.Models.Log.ReadingLogDetail> syntaxLogs)
    {
        if (syntaxLogs.Count == 0) return [];

        var sentenceIds = syntaxLogs.Select(l => l.ItemId).Distinct().ToList();
        // Reading syntax sentences are looked up only in the study syntax table, with ItemId used
        // as the sentence id.
        var sentences = await _contentDb.GetSyntaxSentencesByIdsAsync(sentenceIds);

        var lookup = new Dictionary<int, (string Eng, string EngChunk, string KorChunk, string SynChunk)>();
        foreach (var s in sentences)
            lookup[s.SentenceId] = (s.EngText ?? "", s.EngChunk ?? "", s.KorChunk ?? "", s.SyntaxChunk ?? "");

        var rows = new List<SyntaxResultRow>();
        int n = 0;

        foreach (var log in syntaxLogs)
        {
            n++;
            // A sentence missing from content drops its row, but n still advances.
            if (!lookup.TryGetValue(log.ItemId, out var problem)) continue;

            var engChunks = SplitSlash(problem.EngChunk);
            var synChunks = SplitSlash(problem.SynChunk);
            var korChunks = SplitSlash(problem.KorChunk);   // sentence-level (1개)

            var answerCells = new List<ResultChunkCell>();
            for (int i = 0; i < engChunks.Length; i++)
                answerCells.Add(new ResultChunkCell
                {
                    Words     = engChunks[i],
                    Label     = i < synChunks.Length ? synChunks[i] : "",
                    IsCorrect = true,
                });

            // SyntaxCorrect is nullable on reading logs. A missing value counts as wrong, both for
            // each cell and in synOk.
            var studentSynCells = log.Chunks.Select(ch => new ResultChunkCell
            {
                Words     = ch.StudentChunkWords ?? "",
                Label     = ch.ChunkCode         ?? "",
                IsCorrect = ch.SyntaxCorrect ?? false,
            }).ToList();

            var korAnswer = string.Join(" / ", korChunks);

            bool synOk = log.Chunks.Count > 0 && log.Chunks.All(ch => ch.SyntaxCorrect ?? false);
            bool korOk = log.Chunks.Count > 0 && log.Chunks.All(ch => ch.KorCorrect);

            rows.Add(new SyntaxResultRow
            {
                Number              = n,
                IsCorrect           = log.IsCorrect,
                EngText             = problem.Eng,
                AnswerChunks        = answerCells,
                StudentSyntaxChunks = studentSynCells,
                SyntaxCorrect       = synOk,
                KorAnswer           = korAnswer,
                StudentKorInput     = string.Join(" / ", log.Chunks.Select(ch => ch.StudentKorInput ?? "")),
                KorCorrect          = korOk,
            });
        }

        return rows;
    }

    // ─── 탭3 빌더: 해석 시험 ──────────────────────────────────────
    private async Task<List<ReadingKorExamResultRow>> BuildReadingKorExamRowsAsync(
        List<Common.Models.Log.ReadingLogDetail> korExamLogs)
    {
        if (korExamLogs.Count == 0) return [];

        var sentenceIds = korExamLogs.Select(l => l.ItemId).Distinct().ToList();
        var sentences = (await _contentDb.GetReadingSentencesByIdsAsync(sentenceIds))
            .ToDictionary(s => s.SentenceId);

        var rows = new List<ReadingKorExamResultRow>();
        int n = 0;

        foreach (var log in korExamLogs)
        {
            n++;
            // Unlike read-along rows, a sentence missing from content drops the row here, while n
            // still advances.
            if (!sentences.TryGetValue(log.ItemId, out var sentence)) continue;

            // Cells follow the sentence's English chunks. Student chunks are sorted by ChunkIdx
            // and paired by position, so the first sorted student chunk fills the first English
            // chunk whatever its index value is.
            var engChunks = sentence.GetEngChunks();
            var korChunks = sentence.GetKorChunks();
            var chunks    = log.Chunks.OrderBy(ch => ch.ChunkIdx).ToList();
            int chunkCount = engChunks.Length;

            var cells = new List<ReadingKorExamChunkCell>();
            for (int i = 0; i < chunkCount; i++)
            {
                // A missing student chunk at a position gives an empty input and a score of 0.
                // Student chunks beyond the English chunk count are dropped.
                var ch = i < chunks.Count ? chunks[i] : null;
                cells.Add(new ReadingKorExamChunkCell
                {
                    EngChunk   = engChunks[i],
                    AnswerKor  = i < korChunks.Length ? korChunks[i] : "",
                    StudentKor = ch?.StudentKorInput ?? "",
                    Score      = ch != null ? (int)Math.Round(ch.KorScore) : 0,
                });
            }

            // 평균 점수: 청크별 점수 평균
            double avgScore = cells.Count > 0
                ? cells.Average(c => c.Score)
                : log.Score;

            // AverageScore is the mean of the rounded chunk scores; for example 80, 60 and 0 give
            // about 46.67. The log's own Score is used only when the sentence has no English
            // chunks.
            rows.Add(new ReadingKorExamResultRow
            {
                Number       = n,
                EngText      = sentence.EngText,
                AverageScore = avgScore,
                Chunks       = cells,
            });
        }

        return rows;
    }

    // ─── 탭4 빌더: 따라 읽기 ──────────────────────────────────────
    private async Task<List<ReadingReadAlongResultRow>> BuildReadingReadAlongRowsAsync(
        List<Common.Models.Log.ReadingLogDetail> readAlongLogs)
    {
        if (readAlongLogs.Count == 0) return [];

        var sentenceIds = readAlongLogs.Select(l => l.ItemId).Distinct().ToList();
        var sentences = (await _contentDb.GetReadingSentencesByIdsAsync(sentenceIds))
            .ToDictionary(s => s.SentenceId);

        var rows = new List<ReadingReadAlongResultRow>();
        int n = 0;

        foreach (var log in readAlongLogs)
        {
            n++;
            // A missing sentence still gives a row, with a placeholder naming the id.
            sentences.TryGetValue(log.ItemId, out var sentence);

            // Rounded once and used for both the displayed score and its category.
            int score = (int)Math.Round(log.Score);
            rows.Add(new ReadingReadAlongResultRow
            {
                Number        = n,
                EngText       = sentence?.EngText  ?? $"(sentence_id={log.ItemId})",
                KorText       = sentence?.KorText  ?? "",
                StudentInput  = log.StudentInput   ?? "",
                Score         = score,
                ScoreCategory = ClassifyReadAlongScore(score),
            });
        }

        return rows;
    }

    /// <summary>
    /// Bands: 80 and above is Good, 50 to 79 is Mid, and below 50 is Bad. A log score of 79.6
    /// rounds to 80 and lands in Good; 49.4 rounds to 49 and lands in Bad.
    /// </summary>
    private static string ClassifyReadAlongScore(int score) => score switch
    {
        >= 80 => "Good",
        >= 50 => "Mid",
        _     => "Bad",
    };

    // ─── 말하기 로그 상세 조립 ──────────────────────────────────
    // 세션당 여러 문장이므로 step3(말하기 시험) 로그를 문장별로 1행씩 표시.
    //   sentence_id → Content spk_sentence 조회 / match_rate → 일치율(%) / recognized_text → 인식 텍스트
    private async Task<List<SpeakingResultRow>> BuildSpeakingRowsAsync(long resultId)
    {
        // An empty log list returns before any filtering or content query.
        var logs = await _apiClient.GetSpeakingLogsByResultIdAsync(resultId);
        if (logs.Count == 0) return [];

        // Only rows whose Step equals step3 become rows, so a result whose logs are all from other
        // steps yields an empty list.
        var step3Logs = logs.Where(l => l.Step == "step3").ToList();
        if (step3Logs.Count == 0) return [];

        // sentence_id → Content spk_sentence (영어/한국어 문장) 일괄 조회
        var sentenceIds = step3Logs.Select(l => l.SentenceId).Distinct().ToList();
        var lookup = (await _contentDb.GetSpeakingSentencesByIdsAsync(sentenceIds))
            .ToDictionary(s => s.SentenceId);

        var rows = new List<SpeakingResultRow>();
        int n = 0;
        foreach (var log in step3Logs)
        {
            n++;
            lookup.TryGetValue(log.SentenceId, out var sentence);
            // Null correctness, match rate and mastery values fall back to false and 0, so every
            // row has values to show.
            bool isCorrect = log.IsCorrect ?? false;

            rows.Add(new SpeakingResultRow
            {
                Number          = n,
                Mark            = isCorrect ? "⭕" : "❌",
                SentenceEn      = sentence?.SentenceEn ?? $"(sentence_id={log.SentenceId})",
                SentenceKo      = sentence?.SentenceKo ?? "",
                RecognizedText  = log.RecognizedText   ?? "",
                MatchRate       = log.MatchRate        ?? 0,
                IsCorrect       = isCorrect,
                MasteryBefore   = log.MasteryBefore    ?? 0,
                MasteryAfter    = log.MasteryAfter     ?? 0,
            });
        }

        return rows;
    }

    /// <summary>
    /// Splits on slashes and trims each piece, removing empty pieces. So " a / / b " gives a and b,
    /// and null or blank input gives an empty array.
    /// </summary>
    private static string[] SplitSlash(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return [];
        return s.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Trim())
                .Where(c => c.Length > 0)
                .ToArray();
    }

    // ─── 문법 보기 텍스트 추출 ────────────────────────────────────
    private static string GetChoiceText(GrammarItem item, int no) => no switch
    {
        1 => item.Choice1 ?? "",
        2 => item.Choice2 ?? "",
        3 => item.Choice3 ?? "",
        4 => item.Choice4 ?? "",
        5 => item.Choice5 ?? "",
        _ => "",
    };

    // ─── 문법 명분 추출 ───────────────────────────────────────────
    private static string GetComment(GrammarItem item, int no) => no switch
    {
        2 => item.Comment2 ?? "",
        3 => item.Comment3 ?? "",
        4 => item.Comment4 ?? "",
        5 => item.Comment5 ?? "",
        _ => "",
    };

    // ─── 영작 로그 상세 조립 ──────────────────────────────────
    // 영작 문제는 Content의 `wrt_solved` 테이블에 있음 (Category='STUDY' 필터, 세션 목표 단원에서만)
    // wrt_log.sentence_id가 Content wrt_solved.SentenceId를 참조
    // sentence_kor는 wrt_log에 없으므로 wrt_solved에서 조회
    private async Task LoadWritingLogDetailsAsync(long resultId, int unitId)
    {
        // The API returns the writing test logs and the dictation logs together. Each list is
        // joined with content for the same unit.
        var (testLogs, speakLogs) = await _apiClient.GetWritingLogsByResultIdAsync(resultId);
        WritingTestRows     = await BuildWritingTestRowsAsync(testLogs, unitId);
        WritingSpeakingRows = await BuildWritingSpeakingRowsAsync(speakLogs, unitId);
    }

    private async Task<List<WritingTestResultRow>> BuildWritingTestRowsAsync(
        List<WritingLogEntry> logs, int unitId)
    {
        // With no test logs there is no content query.
        if (logs.Count == 0) return [];

        // Loads every STUDY sentence of the unit, and only LineNo 1 rows go into the lookup.
        // ToDictionary requires SentenceId to be unique among those rows and throws on a
        // duplicate.
        var sentences = await _contentDb.GetWritingSentencesByUnitAsync(unitId, "STUDY");
        // Content에서 각 sentence의 영작 문제(STUDY, line_no=1) 집계
        var wordProblem = sentences
            .Where(s => s.LineNo == 1)
            .ToDictionary(s => s.SentenceId);

        var rows = new List<WritingTestResultRow>();
        // Row numbers start at 1 and count every log, because unmatched logs are kept with empty
        // text instead of being skipped.
        int n = 1;
        foreach (var log in logs)
        {
            wordProblem.TryGetValue(log.SentenceId, out var prob);
            rows.Add(new WritingTestResultRow
            {
                RowNo         = n++,
                IsCorrect     = log.IsCorrect == 1,
                KorText       = prob?.KorText ?? "",
                EngText       = (prob?.EngText ?? "").Replace("[", "").Replace("]", ""),
                StudentAnswer = string.IsNullOrWhiteSpace(log.StudentAnswer) ? "(미입력)" : log.StudentAnswer,
                Score         = log.Score / 5,
                GradingSource = log.GradingSource,
            });
        }

        return rows;
    }

    // ─── 듣기 로그 상세 조립 ──────────────────────────────────
    // list_id는 Content의 `lst_solved` 테이블을 참조 (세션 목표 단원에서 조회)
    private async Task<List<ListeningResultRow>> BuildListeningRowsAsync(long resultId, int unitId)
    {
        var logs = await _apiClient.GetListeningLogsByResultIdAsync(resultId);
        // An empty log list returns before the unit's questions are loaded.
        if (logs.Count == 0) return [];

        var questions = await _contentDb.GetListeningQuestionsByUnitAsync(unitId);
        // All listening questions of the unit are keyed by ListId. A duplicate ListId would make
        // ToDictionary throw.
        var qLookup = questions.ToDictionary(q => q.ListId);

        var rows = new List<ListeningResultRow>();
        // Rows are ordered by QueNo and numbered with it directly, so the numbers follow the
        // stored question numbers even where there are gaps.
        foreach (var log in logs.OrderBy(l => l.QueNo))
        {
            qLookup.TryGetValue(log.ListId, out var q);
            // A blank answer shows as unanswered. An unmatched question leaves the direction and
            // correct answer empty but keeps the row.
            rows.Add(new ListeningResultRow
            {
                Number        = log.QueNo,
                Mark          = log.IsCorrect ? "⭕" : "❌",
                Direction     = q?.Direction ?? "",
                CorrectAnswer = q != null ? q.Answer.ToString() : "",
                StudentAnswer = string.IsNullOrWhiteSpace(log.StudentAnswer) ? "미응답" : log.StudentAnswer,
                IsCorrect     = log.IsCorrect,
            });
        }

        return rows;
    }

    // ─── 받아쓰기 로그 상세 조립 ──────────────────────────────
    private async Task<List<WritingSpeakingTestResultRow>> BuildWritingSpeakingRowsAsync(
        List<WritingLogSpeakingEntry> logs, int unitId)
    {
        if (logs.Count == 0) return [];

        var patterns = await _contentDb.GetWritingPatternSpeakingByUnitAsync(unitId);
        // Dictation patterns are keyed by PatternId, and each log's SentenceId is matched against
        // that key.
        var pLookup = patterns.ToDictionary(p => p.PatternId);

        var rows = new List<WritingSpeakingTestResultRow>();
        int n = 1;
        foreach (var log in logs)
        {
            pLookup.TryGetValue(log.SentenceId, out var p);
            // Same rules as the writing test rows: only 1 counts as correct, Score is divided by
            // 5, and a blank recognition shows a recognition-failed marker.
            rows.Add(new WritingSpeakingTestResultRow
            {
                RowNo          = n++,
                IsCorrect      = log.IsCorrect == 1,
                SentenceKo     = p?.SentenceKo ?? "",
                SentenceEn     = p?.SentenceEn ?? "",
                RecognizedText = string.IsNullOrWhiteSpace(log.RecognizedText) ? "(인식 실패)" : log.RecognizedText,
                Score          = log.Score / 5,
            });
        }

        return rows;
    }
}
