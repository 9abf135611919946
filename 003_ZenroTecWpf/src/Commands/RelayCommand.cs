/*
 * Runs an asynchronous delegate as a WPF command that disables itself while a run is in progress.
 * Execute checks CanExecute, marks the command busy and raises CanExecuteChanged so bound controls
 * update, then awaits the delegate. Whatever the outcome, it clears the flag and raises the event
 * again.
 */
using System;
using System.Threading.Tasks;

namespace ZenroTec.Wpf.Commands;

public sealed class RelayCommand : System.Windows.Input.ICommand
{
    private readonly Func<object?, Task> _executeAsync;
    private readonly Func<object?, bool>? _canExecute;
    /// <summary>
    /// Set for the span of one Execute. While it is true, CanExecute returns false whatever the
    /// predicate says, so a second click cannot start an overlapping run.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Static, so it receives failures from every RelayCommand instance. Exceptions from the
    /// delegate are reported here because async void Execute cannot pass them to its caller.
    /// </summary>
    public static event Action<Exception>? UnhandledExecutionException;

    public RelayCommand(Func<object?, Task> executeAsync, Func<object?, bool>? canExecute = null)
    {
        _executeAsync = executeAsync;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        if (_busy)
        {
            return false;
        }

        return _canExecute?.Invoke(parameter) ?? true;
    }

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        try
        {
            SetBusy(true);
            await _executeAsync(parameter).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            UnhandledExecutionException?.Invoke(ex);
        }
        finally
        {
            SetBusy(false);
        }
    }

    public void RaiseCanExecuteChanged() =>
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    private void SetBusy(bool busy)
    {
        _busy = busy;
        RaiseCanExecuteChanged();
    }
}
