using System.Windows;
using System.Windows.Input;

namespace RenleVel.App.Infrastructure;

/// <summary>A command that runs an asynchronous action. It is off while the action runs, and an error
/// the action lets through is shown instead of ending the application.</summary>
public sealed class AsyncRelayCommand(Func<Task> execute) : ICommand
{
    private bool _running;

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => !_running;

    public async void Execute(object? parameter)
    {
        // Guards against a second click that arrives before the requery has disabled the button.
        if (_running)
        {
            return;
        }

        _running = true;
        // Makes every bound button ask CanExecute again, so this one greys out while the action
        // runs.
        RelayCommand.Refresh();
        try
        {
            await execute();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // OutOfMemoryException is not caught and leaves this async void method for the
            // dispatcher's handler.
            MessageBox.Show(ex.Message, "GARRINO Integration Assistant", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _running = false;
            RelayCommand.Refresh();
        }
    }
}
