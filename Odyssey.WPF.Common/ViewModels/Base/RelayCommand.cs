using System.Windows.Input;

namespace Odyssey.WPF.Common.ViewModels.Base;

/// <summary>
/// 동기(Action) 또는 비동기(Func&lt;Task&gt;) 실행 명령. CanExecuteChanged 는 WPF 의
/// CommandManager.RequerySuggested 에 걸려 있어 입력이 있을 때마다 다시 평가되고,
/// RaiseCanExecuteChanged 로 즉시 다시 평가시킬 수 있다.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(() => { execute(); return Task.CompletedTask; }, canExecute)
    {
    }

    public RelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    /// <summary>비동기 본문의 예외는 Dispatcher 의 처리되지 않은 예외 처리기로 간다.</summary>
    public async void Execute(object? parameter) => await _execute();

    public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
}

/// <summary>
/// 매개변수를 받는 명령. 매개변수가 T 가 아니면 default(T) 로 실행한다.
/// </summary>
public class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;
    private readonly Func<T?, bool>? _canExecute;

    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(Cast(parameter)) ?? true;

    public void Execute(object? parameter) => _execute(Cast(parameter));

    public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();

    private static T? Cast(object? parameter) => parameter is T value ? value : default;
}
