/*
 * Loads a student's word-test result summaries from the results API into a bindable list and
 * tracks which result module tab is shown. LoadAsync resets to the Word tab, fetches up to 50 rows
 * and fills WordResults only if the student id still matches the one recorded when the call began.
 * Clear resets everything to an empty Word view. The Show commands only switch ActiveModule, whose
 * setter raises change notices for every derived Is...Active flag. Only the Word module has data
 * here; every other tab shows the coming-soon state.
 */
using System.Collections.ObjectModel;
using Odyssey.WPF.Common.Models.Result;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Teacher.Services.Network.ApiClients;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Tabs;

public class StudentResultsTabViewModel : BaseViewModel
{
    private readonly ResultsApiClient _resultsApi;
    /// <summary>
    /// Id of the most recently requested student, compared after the await to discard stale
    /// replies; 0 after Clear.
    /// </summary>
    private int _currentStudentId;

    public ObservableCollection<WordResultSummary> WordResults { get; } = new();

    /// <summary>
    /// Starts true so the empty view shows before any load completes.
    /// </summary>
    private bool _isWordEmpty = true;
    public bool IsWordEmpty
    {
        get => _isWordEmpty;
        set => SetProperty(ref _isWordEmpty, value);
    }

    private ResultModuleTab _activeModule = ResultModuleTab.Word;
    public ResultModuleTab ActiveModule
    {
        get => _activeModule;
        set
        {
            // SetProperty only notifies ActiveModule itself; the flags below are computed from the
            // field, so each needs its own notice, and these are raised even when the value did
            // not change.
            SetProperty(ref _activeModule, value);
            OnPropertyChanged(nameof(IsWordActive));
            OnPropertyChanged(nameof(IsGrammarActive));
            OnPropertyChanged(nameof(IsSyntaxActive));
            OnPropertyChanged(nameof(IsReadingActive));
            OnPropertyChanged(nameof(IsListeningActive));
            OnPropertyChanged(nameof(IsSpeakingActive));
            OnPropertyChanged(nameof(IsPhonicsActive));
            OnPropertyChanged(nameof(IsComingSoonActive));
        }
    }

    public bool IsWordActive => _activeModule == ResultModuleTab.Word;
    public bool IsGrammarActive => _activeModule == ResultModuleTab.Grammar;
    public bool IsSyntaxActive => _activeModule == ResultModuleTab.Syntax;
    public bool IsReadingActive => _activeModule == ResultModuleTab.Reading;
    public bool IsListeningActive => _activeModule == ResultModuleTab.Listening;
    public bool IsSpeakingActive => _activeModule == ResultModuleTab.Speaking;
    public bool IsPhonicsActive => _activeModule == ResultModuleTab.Phonics;
    /// <summary>
    /// True for every tab except Word, so choosing Grammar makes both IsGrammarActive and
    /// IsComingSoonActive true.
    /// </summary>
    public bool IsComingSoonActive => _activeModule != ResultModuleTab.Word;

    public RelayCommand ShowWordCommand { get; }
    public RelayCommand ShowGrammarCommand { get; }
    public RelayCommand ShowSyntaxCommand { get; }
    public RelayCommand ShowReadingCommand { get; }
    public RelayCommand ShowListeningCommand { get; }
    public RelayCommand ShowSpeakingCommand { get; }
    public RelayCommand ShowPhonicsCommand { get; }

    public StudentResultsTabViewModel(ResultsApiClient resultsApi)
    {
        _resultsApi = resultsApi;

        // Each command returns a completed task because RelayCommand takes a Task-returning
        // delegate and these switches are synchronous.
        ShowWordCommand     = new RelayCommand(() => { ActiveModule = ResultModuleTab.Word;      return Task.CompletedTask; });
        ShowGrammarCommand  = new RelayCommand(() => { ActiveModule = ResultModuleTab.Grammar;   return Task.CompletedTask; });
        ShowSyntaxCommand   = new RelayCommand(() => { ActiveModule = ResultModuleTab.Syntax;    return Task.CompletedTask; });
        ShowReadingCommand  = new RelayCommand(() => { ActiveModule = ResultModuleTab.Reading;   return Task.CompletedTask; });
        ShowListeningCommand= new RelayCommand(() => { ActiveModule = ResultModuleTab.Listening; return Task.CompletedTask; });
        ShowSpeakingCommand = new RelayCommand(() => { ActiveModule = ResultModuleTab.Speaking;  return Task.CompletedTask; });
        ShowPhonicsCommand  = new RelayCommand(() => { ActiveModule = ResultModuleTab.Phonics;   return Task.CompletedTask; });
    }

    public async Task LoadAsync(int studentId)
    {
        _currentStudentId = studentId;
        // Every load starts on the Word tab, whatever tab was shown for the previous student.
        ActiveModule = ResultModuleTab.Word;

        // Cleared before the await so the previous student's rows disappear while the request is
        // in flight.
        WordResults.Clear();
        var items = await _resultsApi.GetWordResultsAsync(studentId, limit: 50);
        // A reply for a student no longer selected is dropped, and the list is cleared again so a
        // repeated load of the same student does not add its rows twice.
        if (_currentStudentId != studentId) return;
        WordResults.Clear();
        foreach (var item in items)
            WordResults.Add(item);

        // Derived from the filled list, so a reply with zero items shows the empty view.
        IsWordEmpty = WordResults.Count == 0;
    }

    public void Clear()
    {
        // With the id reset to 0, a reply still pending for the previous student fails the id
        // check in LoadAsync and is dropped.
        _currentStudentId = 0;
        WordResults.Clear();
        IsWordEmpty = true;
        ActiveModule = ResultModuleTab.Word;
    }
}
