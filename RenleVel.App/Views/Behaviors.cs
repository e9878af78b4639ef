using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenleVel.App.ViewModels;

namespace RenleVel.App.Views;

/// <summary>What the page templates need beyond plain bindings: a command run on focus, a bindable
/// password box, and a diff list that scrolls to the change the plan page asks for.</summary>
public static class Behaviors
{
    public static readonly DependencyProperty FocusCommandProperty = DependencyProperty.RegisterAttached(
        "FocusCommand", typeof(ICommand), typeof(Behaviors), new PropertyMetadata(null, OnFocusCommandChanged));

    public static ICommand? GetFocusCommand(DependencyObject element) => (ICommand?)element.GetValue(FocusCommandProperty);

    public static void SetFocusCommand(DependencyObject element, ICommand? value) => element.SetValue(FocusCommandProperty, value);

    private static void OnFocusCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is UIElement element)
        {
            // Detach first so that switching from one command to another never attaches the
            // handler twice. A null command leaves the handler detached.
            element.GotKeyboardFocus -= RunFocusCommand;
            if (e.NewValue is not null)
            {
                element.GotKeyboardFocus += RunFocusCommand;
            }
        }
    }

    private static void RunFocusCommand(object sender, KeyboardFocusChangedEventArgs e)
    {
        // The command is read at focus time, so the current value runs, not the one present when
        // the handler was attached.
        if (GetFocusCommand((DependencyObject)sender) is { } command && command.CanExecute(null))
        {
            command.Execute(null);
        }
    }

    /// <summary>The text of a <see cref="PasswordBox"/>, which has no bindable property of its own.</summary>
    public static readonly DependencyProperty PasswordProperty = DependencyProperty.RegisterAttached(
        "Password", typeof(string), typeof(Behaviors),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

    public static string? GetPassword(DependencyObject element) => (string?)element.GetValue(PasswordProperty);

    public static void SetPassword(DependencyObject element, string? value) => element.SetValue(PasswordProperty, value);

    private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box)
        {
            return;
        }

        // Detached while the box is written, so setting Password here does not raise TakePassword
        // and write the same value back.
        box.PasswordChanged -= TakePassword;
        // A null value shows as an empty box.
        var value = (string?)e.NewValue ?? "";
        // Only written when it differs, so a value that came from the box itself is not set into
        // it again.
        if (box.Password != value)
        {
            box.Password = value;
        }

        box.PasswordChanged += TakePassword;
    }

    private static void TakePassword(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        SetPassword(box, box.Password);
    }

    /// <summary>The plan page whose <see cref="PlanVm.ScrollToLine"/> this list follows.</summary>
    public static readonly DependencyProperty ScrollSourceProperty = DependencyProperty.RegisterAttached(
        "ScrollSource", typeof(PlanVm), typeof(Behaviors), new PropertyMetadata(null, OnScrollSourceChanged));

    public static PlanVm? GetScrollSource(DependencyObject element) => (PlanVm?)element.GetValue(ScrollSourceProperty);

    public static void SetScrollSource(DependencyObject element, PlanVm? value) => element.SetValue(ScrollSourceProperty, value);

    private static readonly DependencyProperty ScrollHandlerProperty = DependencyProperty.RegisterAttached(
        "ScrollHandler", typeof(Action<DiffLine>), typeof(Behaviors));

    private static void OnScrollSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ListBox list)
        {
            return;
        }

        // The handler is stored on the list so that the old plan's event loses exactly the
        // delegate that was added to it.
        if (e.OldValue is PlanVm old && list.GetValue(ScrollHandlerProperty) is Action<DiffLine> previous)
        {
            old.ScrollToLine -= previous;
        }

        if (e.NewValue is PlanVm plan)
        {
            Action<DiffLine> scroll = line =>
            {
                // Select first, then scroll, so the line that was asked for is both highlighted
                // and visible.
                list.SelectedItem = line;
                list.ScrollIntoView(line);
            };
            list.SetValue(ScrollHandlerProperty, scroll);
            plan.ScrollToLine += scroll;
        }
    }
}
