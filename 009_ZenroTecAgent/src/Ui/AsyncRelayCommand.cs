/*
 * Adapts an async delegate to ICommand for UI binding. CanExecute asks the optional predicate and
 * returns true when there is none. The owner must call RaiseCanExecuteChanged so bound controls
 * query it again. Execute returns at the first await, and exceptions from the delegate surface on
 * the captured context rather than at the caller.
 */
using System.Windows.Input;

namespace ZenroTec.Agent.Ui;

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _executeAsync;
    private readonly Predicate<object?>? _canExecute;

    public AsyncRelayCommand(Func<object?, Task> executeAsync, Predicate<object?>? canExecute = null)
    {
        _executeAsync = executeAsync ?? throw new ArgumentNullException(nameof(executeAsync));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        return _canExecute?.Invoke(parameter) ?? true;
    }

    public async void Execute(object? parameter)
    {
        await _executeAsync(parameter);
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
