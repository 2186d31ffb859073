/*
 * Exposes the completion popup currently shown and accepts new ones through Enqueue and
 * DismissCurrent. Property-change notifications let bindings follow CurrentPopup.
 */
namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Diagnosis;

public interface ICompletionPopupQueueService : System.ComponentModel.INotifyPropertyChanged
{
    CompletionPopupViewModel? CurrentPopup { get; }

    void Enqueue(CompletionPopupViewModel item);

    void DismissCurrent();
}
