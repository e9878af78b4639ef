using System.Windows.Input;

namespace RenleVel.App.Infrastructure;

/// <summary>A command that runs an action; WPF asks <see cref="CanExecute"/> again on its own
/// and whenever <see cref="Refresh"/> is called.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute)
        : this(execute, null)
    {
    }

    public RelayCommand(Action execute, Func<bool>? canExecute)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        // Tied to RequerySuggested, so one call to Refresh reaches every command at once.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>Makes every command ask again whether it can run.</summary>
    public static void Refresh() => CommandManager.InvalidateRequerySuggested();

    /// <summary>
    /// Without a predicate the command can always run.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        // Checked again because the answer may have changed since WPF last asked.
        if (CanExecute(parameter))
        {
            _execute();
        }
    }
}
