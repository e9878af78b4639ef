using System.Windows.Input;

namespace RenleVel.App.Infrastructure;

/// <summary>How a button of an action bar looks: plain, the primary (Enter) action, or an action that
/// can't be undone.</summary>
public enum ActionKind
{
    /// <summary>
    /// Normal is the default kind, so an ActionVm built without one is neither primary nor danger.
    /// </summary>
    Normal,
    Primary,
    Danger,
}

/// <summary>One button in a page's action bar.</summary>
public sealed class ActionVm(string text, ICommand command, ActionKind kind = ActionKind.Normal)
{
    public string Text { get; } = text;
    public ICommand Command { get; } = command;
    public ActionKind Kind { get; } = kind;
    /// <summary>
    /// Bool views of Kind for bindings that need a flag; exactly one kind applies.
    /// </summary>
    public bool IsPrimary => Kind == ActionKind.Primary;
    public bool IsDanger => Kind == ActionKind.Danger;
}
