/*
 * Drives the diagnosis page. Every five seconds while the page is active, it fetches the academy's
 * students, their unacknowledged diagnoses and each student's modules for today, then rebuilds the
 * student cards. Before the rebuild, each student-module status is compared with the previous
 * poll, and completion popups are pushed into a shared queue. Cards are reused by student ID
 * across polls, and students with no modules today are left out. Row clicks on a card travel up
 * through the page's detail command into LiveResultsVm.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Threading;
using Odyssey.WPF.Common.Services.App;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Common.Models.Diagnosis;
using Odyssey.WPF.Teacher.Services.Network.ApiClients;
using Odyssey.WPF.Teacher.ViewModels.Teacher.LiveResults;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Diagnosis;

/// <summary>
/// 진단 확인 페이지. 학원별 학생 카드 + 미확인 빨간 표시 <br/>
/// 5초 polling → 새 진단/완료 시 카드 갱신.
/// </summary>
public class DiagnosisPageViewModel : BaseViewModel
{
    private readonly DiagnosisApiClient _apiClient;
    private readonly AcademyContext _academyContext;
    /// <summary>
    /// Created and started in the constructor. Its ticks run on the dispatcher of the thread that
    /// created this view model.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;
    private bool _isLoading;
    private bool _isActive;

    public ObservableCollection<StudentDiagnosisCardViewModel> StudentCards { get; } = new();
    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }
    public string LastRefreshedAt { get => _lastRefreshedAt; private set => SetProperty(ref _lastRefreshedAt, value); }
    private string _lastRefreshedAt = string.Empty;

    /// <summary>페이지 활성 여부 — false면 polling 스킵, true로 바뀌면 즉시 새로고침.</summary>
    public bool IsActive
    {
        get => _isActive;
        set
        {
            // There is no equality check, so setting true again still triggers another refresh.
            // The value is mirrored to LiveResultsVm before that refresh starts.
            _isActive = value;
            LiveResultsVm.IsActive = value;
            // Starts an immediate refresh instead of waiting up to five seconds for the next tick.
            if (value) RefreshAsync();
        }
    }

    public RelayCommand RefreshCommand { get; }

    /// <summary>모듈 상세 표시를 위임할 LiveResultsViewModel</summary>
    public LiveResultsViewModel LiveResultsVm { get; }

    /// <summary>완료 팝업 큐.</summary>
    public ICompletionPopupQueueService PopupQueue { get; }

    /// <summary>모듈 상세 명령 — (학생ID, 학생명, 행)을 받아 LiveResultsVm.ShowLogDetailCommand에 위임.</summary>
    public RelayCommand<(int StudentId, string Name, ModuleStatusRow? Row)> OpenModuleDetailCommand { get; }

    // 새 완료 감지에 사용할 이전 polling 캐시.
    // key = (studentId, module). value = (status, completedAt). 빈 dict로 시작해 첫 polling은 토스트 0건.
    private readonly Dictionary<(int StudentId, string Module), (string Status, DateTime? CompletedAt)> _prevModuleCache = new();
    /// <summary>
    /// Stays true until the first DetectNewCompletionsAndEnqueue run finishes. A refresh that
    /// throws before reaching that call keeps it true.
    /// </summary>
    private bool _firstPoll = true;

    public DiagnosisPageViewModel(DiagnosisApiClient apiClient, AcademyContext academyContext, LiveResultsViewModel liveResultsVm, ICompletionPopupQueueService popupQueue)
    {
        _apiClient = apiClient;
        _academyContext = academyContext;
        LiveResultsVm = liveResultsVm;
        PopupQueue = popupQueue;

        RefreshCommand = new RelayCommand(async () => await RefreshAsync());
        OpenModuleDetailCommand = new RelayCommand<(int, string, ModuleStatusRow?)>(async tuple =>
        {
            var (_, _, row) = tuple;
            // Rows without a detail flag or a result ID cannot open a log, so the click is
            // ignored. The tuple's student ID and name come from the card that raised it.
            if (row is null || !row.HasDetail || row.ResultId is null) return;
            // Converts the module row into the LiveResultItem that ShowLogDetailCommand takes. A
            // missing CompletedAt becomes an empty string, and SessionType is left empty.
            var item = new Odyssey.WPF.Common.Models.Result.LiveResultItem
            {
                Module = row.Module,
                ResultId = row.ResultId.Value,
                StudentId = tuple.Item1,
                StudentName = tuple.Item2,
                Level = row.Level,
                UnitNo = row.UnitNo,
                CompletedAt = row.CompletedAt ?? "",
                SessionType = "",
            };
            LiveResultsVm.ShowLogDetailCommand.Execute(item);
            await Task.CompletedTask;
        });

        _refreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5),
        };
        // The timer is not paused when the page deactivates; an inactive tick simply skips the
        // refresh.
        _refreshTimer.Tick += async (_, _) =>
        {
            if (IsActive) await RefreshAsync();
        };
        _refreshTimer.Start();
    }

    /// <summary>5초 polling 또는 수동 새로고침 시 호출.</summary>
    public async Task RefreshAsync()
    {
        try
        {
            IsLoading = true;
            var academyCode = _academyContext.Code;

            // 1) 카드용 학생 + 미확인
            var students = await _apiClient.GetStudentsWithCardAsync(academyCode);
            // Pendings are grouped per student so each card gets only its own list. A student with
            // no entry gets an empty list below.
            var pendings = await _apiClient.GetPendingForAcademyAsync(academyCode);
            var pendingsByStudent = pendings
                .GroupBy(p => p.StudentId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // 2) 각 학생의 오늘 모듈 동시 fetch (Task.WhenAll)
            var modulesByStudent = await FetchModulesForAllAsync(students);

            // 새 완료 감지 + 큐잉 (merge 직전). 학생-모듈별 (status, completedAt) diff:
            //   미완료→완료 / 완료→완료이지만 CompletedAt 갱신(새 시도)
            DetectNewCompletionsAndEnqueue(students, modulesByStudent);

            // 3) 카드 ViewModel 갱신 (기존 카드 재사용 — merge)
            var existing = StudentCards.ToDictionary(c => c.StudentId);
            // The existing dictionary, built just above from the current cards, lets a card keep
            // its instance across polls. The order of nextCards follows the students list from the
            // API.
            var nextCards = new List<StudentDiagnosisCardViewModel>(students.Count);
            foreach (var s in students)
            {
                // A student not seen before gets a fresh card wired to the page command. Existing
                // students keep their card instance.
                if (!existing.TryGetValue(s.StudentId, out var card))
                    card = new StudentDiagnosisCardViewModel(s.StudentId, s.Name, OpenModuleDetailCommand);
                card.UpdatePendings(pendingsByStudent.TryGetValue(s.StudentId, out var ps) ? ps : new List<PendingDiagnosis>());
                card.UpdateTodayModules(modulesByStudent.TryGetValue(s.StudentId, out var rows) ? rows : new List<ModuleStatusRow>());
                card.RefreshPhoto();
                // Students with no modules today are dropped even if they have unacknowledged
                // pendings. If such a student comes back later, a new card is created.
                if (!card.HasAnyModule) continue;
                nextCards.Add(card);
            }
            // The collection is cleared and refilled only after every fetch has succeeded, so an
            // exception earlier in the try leaves the previous cards on screen.
            StudentCards.Clear();
            foreach (var c in nextCards) StudentCards.Add(c);

            // Set only when a rebuild completes, so it shows the time of the last successful
            // refresh.
            LastRefreshedAt = DateTime.Now.ToString("HH:mm:ss");
        }
        catch (InvalidOperationException)
        {
            // 학원 미선택
        }
        catch (Exception)
        {
            // 네트워크 오류 — silent skip
        }
        finally
        {
            // Runs on success and on failure alike, so IsLoading never stays true after a refresh
            // ends.
            IsLoading = false;
        }
    }

    /// <summary>새 완료(미완료→완료 또는 완료→완료이지만 CompletedAt 갱신) 식별 → 큐에 push. <br/>
    /// 첫 polling(_firstPoll)은 캐시 초기화만 하고 토스트 0건. <br/>
    /// 학생ID → 이름 매핑이 students에 없으면 "학생#ID"로 fallback.</summary>
    private void DetectNewCompletionsAndEnqueue(
        List<StudentCardBasic> students,
        Dictionary<int, List<ModuleStatusRow>> modulesByStudent)
    {
        // studentId → name lookup
        var nameById = students.ToDictionary(s => s.StudentId, s => s.Name);

        // Only students present in modulesByStudent are visited, and cache entries for modules
        // that disappear from the response are kept. A duplicate StudentId in students makes the
        // name lookup's ToDictionary throw, and RefreshAsync's general catch then skips the whole
        // refresh.
        foreach (var (studentId, modules) in modulesByStudent)
        {
            foreach (var m in modules)
            {
                // The key combines student and module, so the same module for two students is
                // tracked separately.
                var key = (studentId, m.Module);
                var nextStatus = m.Status;
                var nextCompletedAt = TryParseDate(m.CompletedAt);
                var trigger = false;

                // A key seen for the first time never triggers, even after the first poll; it only
                // seeds the cache.
                if (!_firstPoll && _prevModuleCache.TryGetValue(key, out var prev))
                {
                    // 미완료→완료: prev가 Completed이면 트리거 안 함
                    var newTransitionToCompleted = prev.Status != "Completed" && nextStatus == "Completed";

                    // 완료→완료이지만 CompletedAt이 변경됨(새 시도). 같은 CompletedAt 유지 polling에서는 발화 안 함
                    var sameCompletedTime = prev.Status == "Completed" && nextStatus == "Completed"
                        && prev.CompletedAt != nextCompletedAt;

                    // Example: prev (any status other than Completed, null) and next (Completed,
                    // 10:05) fires through the first flag. Prev (Completed, 10:05) and next
                    // (Completed, 10:20) fires through the second flag. Two polls that both read
                    // (Completed, 10:05) fire nothing.
                    trigger = newTransitionToCompleted || sameCompletedTime;
                }

                if (trigger)
                {
                    var studentName = nameById.TryGetValue(studentId, out var nm) ? nm : $"학생#{studentId}";
                    PopupQueue.Enqueue(new CompletionPopupViewModel
                    {
                        StudentId = studentId,
                        StudentName = studentName,
                        ModuleLabel = m.ModuleLabel,
                        ScoreValue = m.BestScore,
                    });
                }

                // The cache is written for every row, whether it triggered or not and including on
                // the first poll, so the next poll compares against this one.
                _prevModuleCache[key] = (nextStatus, nextCompletedAt);
            }
        }

        // Cleared only after the loop, so every row of the first poll is seeded without any
        // popups.
        if (_firstPoll) _firstPoll = false;
    }

    /// <summary>
    /// Null, empty or unparsable strings become null, so two missing timestamps compare equal and
    /// do not count as a new attempt.
    /// </summary>
    private static DateTime? TryParseDate(string? iso)
        => DateTime.TryParse(iso, out var d) ? d : (DateTime?)null;

    /// <summary>학생 카드들의 오늘 모듈을 동시 fetch → 학생 ID → rows dictionary</summary>
    private async Task<Dictionary<int, List<ModuleStatusRow>>> FetchModulesForAllAsync(List<StudentCardBasic> students)
    {
        // One task per student is started when ToList enumerates the Select below, so the requests
        // run concurrently.
        var tasks = students.Select(async s =>
        {
            try
            {
                var rows = await _apiClient.GetTodayModulesAsync(s.StudentId);
                return (s.StudentId, rows);
            }
            catch (Exception)
            {
                // A failure for one student yields an empty list instead of failing the whole
                // refresh. That student's card then has no modules and is dropped.
                return (s.StudentId, new List<ModuleStatusRow>());
            }
        });
        var results = await Task.WhenAll(tasks.ToList());
        return results.ToDictionary(t => t.StudentId, t => t.Item2);
    }
}

/// <summary>학생 진단 카드 VM. 미확인 빨간 표시.</summary>
public class StudentDiagnosisCardViewModel : BaseViewModel
{
    public int StudentId { get; }
    public string StudentName { get; }

    /// <summary>사진 절대경로 (학원 PC 로컬). %APPDATA%\Odyssey\Photos\Profile\{StudentID}.jpg</summary>
    public string PhotoFullPath
    {
        // Recomputed on every read from the roaming application data folder; no file check happens
        // here.
        get
        {
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(roaming, "Odyssey", "Photos", "Profile", $"{StudentId}.jpg");
        }
    }
    public bool HasPhoto { get => _hasPhoto; private set => SetProperty(ref _hasPhoto, value); }
    public bool HasAnyModule { get => _hasAnyModule; private set => SetProperty(ref _hasAnyModule, value); }
    public ObservableCollection<PendingDiagnosis> UnacknowledgedPendings { get; } = new();
    public ObservableCollection<ModuleStatusRow> TodayModules { get; } = new();
    public bool IsRedAlert { get => _isRedAlert; private set => SetProperty(ref _isRedAlert, value); }
    public int UnacknowledgedCount { get => _unacknowledgedCount; private set => SetProperty(ref _unacknowledgedCount, value); }

    /// <summary>모듈 행 클릭 → 페이지의 OpenModuleDetailCommand에 위임.
    /// 카드 단위 명령이 아니라 행 단위이므로 ModuleStatusRow 파라미터로 받음.</summary>
    public RelayCommand<ModuleStatusRow>? OpenModuleDetailCommand { get; }

    private bool _hasPhoto;
    private bool _hasAnyModule;
    private bool _isRedAlert;
    private int _unacknowledgedCount;

    public StudentDiagnosisCardViewModel(int studentId, string studentName,
        RelayCommand<(int StudentId, string Name, ModuleStatusRow? Row)>? parentCommand = null)
    {
        StudentId = studentId;
        StudentName = studentName;
        // The initial photo state is assigned to the field directly, so constructing a card raises
        // no change notification.
        _hasPhoto = File.Exists(PhotoFullPath);
        // Each row is wrapped with this card's ID and name before it reaches the page command.
        // With no parent command, which is the default, clicks do nothing.
        OpenModuleDetailCommand = new RelayCommand<ModuleStatusRow>(async row =>
        {
            if (row is null || parentCommand is null) return;
            parentCommand.Execute((StudentId, StudentName, row));
            await Task.CompletedTask;
        });
    }

    /// <summary>사진 상태 refresh (파일 변경 감지)</summary>
    public void RefreshPhoto()
    {
        var hasPhoto = File.Exists(PhotoFullPath);
        // Notifies only when the file appears or disappears. It also raises a change for
        // PhotoFullPath, so bindings on the path read it again.
        if (hasPhoto != _hasPhoto)
        {
            HasPhoto = hasPhoto;
            OnPropertyChanged(nameof(PhotoFullPath));
        }
    }

    public void UpdatePendings(IEnumerable<PendingDiagnosis> pendings)
    {
        // Replaces the whole list on each call, and IsRedAlert follows the count. For example, two
        // pendings give a count of 2 and a red alert, and none clears the alert.
        UnacknowledgedPendings.Clear();
        foreach (var p in pendings) UnacknowledgedPendings.Add(p);
        UnacknowledgedCount = UnacknowledgedPendings.Count;
        IsRedAlert = UnacknowledgedCount > 0;
    }

    public void UpdateTodayModules(IEnumerable<ModuleStatusRow> rows)
    {
        // HasAnyModule is what RefreshAsync checks to decide whether the card stays on the page.
        TodayModules.Clear();
        foreach (var r in rows) TodayModules.Add(r);
        HasAnyModule = TodayModules.Count > 0;
    }

    public void RemovePending(int pendingId)
    {
        // Removes the first pending with a matching ID, then recomputes the count and the alert.
        // An unknown ID leaves everything unchanged.
        var target = UnacknowledgedPendings.FirstOrDefault(p => p.PendingId == pendingId);
        if (target is null) return;
        UnacknowledgedPendings.Remove(target);
        UnacknowledgedCount = UnacknowledgedPendings.Count;
        IsRedAlert = UnacknowledgedCount > 0;
    }
}
