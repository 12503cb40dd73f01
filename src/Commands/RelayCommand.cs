/*
 * Adapts two delegates to WPF's ICommand, casting the untyped command parameter to T before
 * calling either one. CanExecuteChanged forwards to CommandManager.RequerySuggested, so WPF
 * re-queries CanExecute on its own schedule and the command never raises the event itself.
 */
using System;
using System.Windows.Input;

namespace Cyritor.Commands;

public class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;

    private readonly Predicate<T>? _canExecute;

    public event EventHandler? CanExecuteChanged
    {
        add
        {
            CommandManager.RequerySuggested += value;
        }
        remove
        {
            CommandManager.RequerySuggested -= value;
        }
    }

    public RelayCommand(Action<T> execute)
        : this(execute, null)
    {
    }

    public RelayCommand(Action<T> execute, Predicate<T>? canExecute)
    {
        if (execute == null)
        {
            throw new ArgumentNullException("execute");
        }

        _execute = execute;
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter)
    {
        // With no predicate the command is always enabled.
        return _canExecute == null || _canExecute((T?)parameter);
    }

    public void Execute(object? parameter)
    {
        _execute((T?)parameter);
    }
}
