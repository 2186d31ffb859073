/*
 * Shows completion popups one at a time. Enqueue adds items to a first-in, first-out queue; when
 * nothing is showing or waiting, it plays the completion sound and shows the item at once.
 * ShowNext is the single path for advancing, and both the timer tick and DismissCurrent call it.
 * It either moves the next item into CurrentPopup and restarts the 3-second timer, or clears
 * CurrentPopup once the queue is empty.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Odyssey.WPF.Teacher.Services.Audio;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Diagnosis;

public class CompletionPopupQueueService : ICompletionPopupQueueService, INotifyPropertyChanged
{
    private readonly DispatcherTimer _timer;
    private readonly ICompletionSoundService _soundService;

    private readonly Queue<CompletionPopupViewModel> _queue = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    private CompletionPopupViewModel? _currentPopup;
    public CompletionPopupViewModel? CurrentPopup
    {
        get => _currentPopup;
        private set
        {
            if (_currentPopup == value) return;
            _currentPopup = value;
            OnPropertyChanged(nameof(CurrentPopup));
        }
    }

    public CompletionPopupQueueService(ICompletionSoundService soundService)
    {
        _soundService = soundService;
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        _timer.Tick += OnTimerTick;
    }

    public void Enqueue(CompletionPopupViewModel item)
    {
        if (item is null) return;

        // This is computed before the new item is added. If a popup is showing or items are
        // waiting, the new item just waits its turn and no sound plays, so a burst of three
        // enqueues plays the sound once.
        var wasEmpty = CurrentPopup is null && _queue.Count == 0;

        _queue.Enqueue(item);

        if (wasEmpty)
        {
            _soundService.PlayComplete();
            ShowNext();
        }
    }

    public void DismissCurrent()
    {
        if (CurrentPopup is null)
            return;

        ShowNext();
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        ShowNext();
    }

    private void ShowNext()
    {
        // The timer is stopped first, so each newly shown popup gets a full 3 seconds, even after
        // a manual dismiss partway through an interval.
        _timer.Stop();

        if (_queue.Count > 0)
        {
            CurrentPopup = _queue.Dequeue();
            _timer.Start();
        }
        else
        {
            CurrentPopup = null;
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
