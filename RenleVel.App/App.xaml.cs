using System.Windows;
using System.Windows.Threading;
using RenleVel.App.Services;
using RenleVel.App.ViewModels;
using RenleVel.App.Views;

namespace RenleVel.App;

/// <summary>
/// The start: loads the services, opens the main window, and — for development — opens it on a sample
/// state with <c>--demo=&lt;state&gt;</c> (see <see cref="DemoStates"/>).
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Matched case-insensitively, so --DEMO=live also opens a sample state.
    /// </summary>
    private const string DemoSwitch = "--demo=";
    private const string Caption = "GARRINO Integration Assistant";

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // OnStartup is async void, so an error thrown after the await below reaches this handler
        // and not the caller.
        DispatcherUnhandledException += OnUnhandledException;

        AppServices services;
        try
        {
            services = new AppServices();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure to build the services ends the process with exit code 1 before a window
            // exists.
            MessageBox.Show("The assistant could not start: " + ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        var vm = new MainViewModel(services);
        var window = new MainWindow { DataContext = vm };
        MainWindow = window;
        window.Show();

        var demo = e.Args.FirstOrDefault(a => a.StartsWith(DemoSwitch, StringComparison.OrdinalIgnoreCase));
        if (demo is null)
        {
            return;
        }

        // Example: "--demo= Live " becomes "live"; every state name is compared in lower case.
        var state = demo[DemoSwitch.Length..].Trim().ToLowerInvariant();
        if (state is not ("first-run" or "live") && !DemoStates.Names.Contains(state))
        {
            MessageBox.Show("Unknown demo state \"" + state + "\". Known: first-run, live, " + string.Join(", ", DemoStates.Names) + ".",
                Caption, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = await DemoStates.ApplyAsync(vm, services, state);
        if (dialog is not null)
        {
            // Owned by the main window so the modal dialog stays in front of it.
            dialog.Owner = window;
            dialog.ShowDialog();
        }
    }

    /// <summary>An error nothing else caught is shown, and the window stays open.</summary>
    private static void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show("Something unexpected went wrong: " + e.Exception.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking it handled keeps the application running after the message.
        e.Handled = true;
    }
}
