/*
 * Two ICommand adapters for view-model actions. RelayCommand runs a synchronous delegate.
 * AsyncRelayCommand awaits a task and reports itself not executable while it runs, so a second
 * click during the run is ignored. CanExecuteChanged is raised only around async runs; callers
 * invoke RaiseCanExecuteChanged when the inputs to their predicate change.
 */
using System.Windows.Input;

namespace PrintSplitter.App.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no predicate, the command can always execute.
    /// </summary>
    public bool CanExecute(object? parameter) { return _canExecute?.Invoke() ?? true; }

    public void Execute(object? parameter) { _execute(); }

    public void RaiseCanExecuteChanged() { CanExecuteChanged?.Invoke(this, EventArgs.Empty); }
}

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _isExecuting;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        return !_isExecuting && (_canExecute?.Invoke() ?? true);
    }

    /// <summary>
    /// Because this method is async void, an exception from the delegate is rethrown on the
    /// captured UI context and not returned to the caller.
    /// </summary>
    public async void Execute(object? parameter)
    {
        await ExecuteAsync(parameter).ConfigureAwait(true);
    }

    public async Task ExecuteAsync(object? parameter = null)
    {
        // Direct calls are refused too while a run is in progress or the predicate is false.
        if (!CanExecute(parameter)) { return; }
        _isExecuting = true;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        try { await _execute().ConfigureAwait(true); }
        finally
        {
            _isExecuting = false;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void RaiseCanExecuteChanged() { CanExecuteChanged?.Invoke(this, EventArgs.Empty); }
}
