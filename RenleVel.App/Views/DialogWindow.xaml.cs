using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using RenleVel.App.ViewModels;

namespace RenleVel.App.Views;

/// <summary>
/// The shell of every dialog: its page, chosen by the view model's type, and its button row. A button ends
/// the dialog with its result; Escape and the title bar end it with the dialog's escape result.
/// </summary>
public partial class DialogWindow : Window
{
    private readonly DialogVm _vm;
    private bool _finished;

    public DialogWindow(DialogVm vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // A close that the view model asks for marks the dialog finished first, so OnClosing does
        // not treat it as a title-bar close and answer Escape as well.
        vm.CloseAction = () =>
        {
            _finished = true;
            Close();
        };
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Taken in the preview pass, so Escape gives the escape result before any focused
            // control can use the key.
            e.Handled = true;
            _vm.Escape();
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_finished)
        {
            // Closed through the title bar: the same answer as Escape, without closing twice.
            _finished = true;
            _vm.CloseAction = null;
            _vm.Escape();
        }

        // Runs on every close, however the close came.
        _vm.WindowClosing();
        base.OnClosing(e);
    }
}
