/*
 * ICommand implementations that hand WPF's Execute and CanExecute calls to delegates given at
 * construction. A missing execute delegate is rejected at once, and a missing predicate means
 * always executable. Re-evaluation is left to CommandManager.RequerySuggested instead of being
 * raised by the command.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace NorbeRex.Helpers;

public class RelayCommand<T> : ICommand
{
    readonly Action<T> _execute;
    readonly Predicate<T> _canExecute;

    public RelayCommand(Action<T> execute) : this(execute, null)
    {
        
    }

    public RelayCommand(Action<T> execute, Predicate<T> canExecute)
    {
        if (execute == null)
            throw new ArgumentNullException(nameof(execute));
        _execute = execute;
        _canExecute = canExecute;
    }
    
    [DebuggerStepThrough]
    public bool CanExecute(object parameter)
    {
        if (_canExecute == null)
        {
            return true;
        }
        
        // A null parameter cannot be cast to a value-type T, so default(T) is passed instead of
        // failing the cast.
        if (parameter == null && typeof(T).IsValueType)
        {
            return _canExecute(default);
        }
        
        // A non-null parameter of another type makes this cast throw InvalidCastException.
        return _canExecute((T) parameter);
    }
    
	public void Execute(object parameter)
    {
        if (parameter == null && typeof(T).IsValueType)
        {
            _execute(default);
        }
        else
        {
            _execute((T)parameter);
        }
    }

    /// <summary>
    /// WPF re-queries CanExecute whenever CommandManager suggests it, so there is no method for
    /// raising this event by hand.
    /// </summary>
    public event EventHandler CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}

/// <summary>
/// Parameterless variant: the command parameter from the binding is ignored by both CanExecute and
/// Execute.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool> _canExecute;

    public RelayCommand(Action execute, Func<bool> canExecute = null)
    {
        if (execute == null)
            throw new ArgumentNullException(nameof(execute));
        _execute = execute;
        _canExecute = canExecute;
    }

    [DebuggerStepThrough]
    public bool CanExecute(object parameter)
    {
        return _canExecute == null || _canExecute();
    }

    public void Execute(object parameter)
    {
        _execute();
    }

    public event EventHandler CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
