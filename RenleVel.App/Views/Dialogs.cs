using System.Windows;
using RenleVel.App.ViewModels;

namespace RenleVel.App.Views;

/// <summary>Opens the dialogs of the application, and the system's file and folder pickers, over the active window.</summary>
public static class Dialogs
{
    /// <summary>The window of a dialog, not yet shown: the caller sets its owner and opens it.</summary>
    public static DialogWindow CreateWindow(DialogVm vm) => new(vm);

    /// <summary>Shows the dialog over the active window and returns its result once it is closed.</summary>
    public static object? Show(DialogVm vm)
    {
        var window = CreateWindow(vm);
        // Null when no window is visible; the dialog then opens without an owner.
        window.Owner = ActiveWindow();
        window.ShowDialog();
        // The answer is read from the view model once the modal loop ends. ShowDialog's own return
        // value is not used.
        return vm.Result;
    }

    /// <summary>Shows a file or folder picker over the active window.</summary>
    public static bool? Pick(Microsoft.Win32.CommonDialog dialog) =>
        ActiveWindow() is { } owner ? dialog.ShowDialog(owner) : dialog.ShowDialog();

    /// <summary>The path a question's Browse picks: a vendor code file (.hvc), else a folder; null when cancelled.</summary>
    public static string? PickPath(bool vendorCodeFile)
    {
        if (vendorCodeFile)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            { Title = "Choose a vendor code file", Filter = "Vendor code files (*.hvc)|*.hvc|All files (*.*)|*.*" };
            // Only an explicit true counts as picked. False and null both give null.
            return Pick(dialog) == true ? dialog.FileName : null;
        }
        var folder = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the folder" };
        return Pick(folder) == true ? folder.FolderName : null;
    }

    private static Window? ActiveWindow()
    {
        var windows = Application.Current?.Windows.OfType<Window>().Where(w => w.IsVisible).ToList() ?? [];
        // The active visible window, else the main window if it is visible. Null when neither is
        // visible.
        return windows.FirstOrDefault(w => w.IsActive) ?? windows.FirstOrDefault(w => ReferenceEquals(w, Application.Current?.MainWindow));
    }
}
