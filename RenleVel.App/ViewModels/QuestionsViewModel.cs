/*
 * Backs the questions screen: each workflow Question becomes a QuestionVm, each of its options an
 * OptionVm, and QuestionsVm holds a page of them with Cancel and Continue actions. The options of
 * one question act as a radio group: selecting one calls its owner, which deselects the others and
 * runs the change callback that QuestionsVm uses to rebuild the Effect summary. A question with no
 * options takes a typed answer instead. Continue validates every question, marks each one that
 * fails, and passes engine Answer objects to the submit callback only when all of them pass.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using RenleVel.App.Infrastructure;
using RenleVel.App.Views;
using RenleVel.Core.Workflow;

namespace RenleVel.App.ViewModels;

public sealed class OptionVm : ObservableObject
{
    private readonly QuestionVm _owner;
    private bool _selected;
    private string _freeText = "";
    private string _error = "";

    public OptionVm(QuestionVm owner, QuestionOption option)
    {
        _owner = owner;
        Option = option;
        // This selects the option only if it is enabled and takes free text; otherwise it does
        // nothing.
        FocusCommand = new RelayCommand(() =>
        {
            if (Option.Enabled && Option.RequiresFreeText) IsSelected = true;
        });
        BrowseCommand = new RelayCommand(Browse);
    }

    public QuestionOption Option { get; }
    public string GroupName => _owner.Id;
    public string Id => Option.Id;
    public string Label => Option.Label;
    public string Description => Option.Description;
    public string Citation => Option.Citation;
    public bool RequiresFreeText => Option.RequiresFreeText;
    public bool Enabled => Option.Enabled;
    /// <summary>
    /// A browse button is offered only for free-text options whose validation expects a folder kind
    /// or a vendor code file.
    /// </summary>
    public bool HasBrowse => Option.RequiresFreeText
        && Option.Validation?.Kind is AnswerValidationKind.AbsoluteFolder or AnswerValidationKind.FolderOutside or AnswerValidationKind.VendorCodeFile;
    /// <summary>
    /// Free-text options never count. Otherwise a label counts as a path when it contains a
    /// backslash or ":/" and is longer than six characters, e.g. "C:\Src\App".
    /// </summary>
    public bool LabelIsPath => !Option.RequiresFreeText
        && (Option.Label.Contains('\\') || Option.Label.Contains(":/")) && Option.Label.Length > 6;
    /// <summary>
    /// A suggested option with the reason "matches your layout" shows "Suggested · matches your
    /// layout". Without a reason it shows just "Suggested".
    /// </summary>
    public string SuggestedText => Option.Suggested
        ? (string.IsNullOrWhiteSpace(Option.SuggestedReason) ? "Suggested" : $"Suggested · {Option.SuggestedReason}")
        : "";
    public bool IsSuggested => Option.Suggested;
    public string Badge => Option.Badge ?? "";
    public bool HasBadge => !string.IsNullOrWhiteSpace(Option.Badge);
    public string? DisabledReason => Option.Enabled ? null : Option.DisabledReason;

    /// <summary>The option's description and, where it could not be chosen, why.</summary>
    public string DetailText
    {
        get
        {
            var parts = new List<string>();
            // At most one part is added: a disabled option with a non-blank reason shows that
            // reason instead of its description. So Join returns either that one part or "".
            if (!Option.Enabled && !string.IsNullOrWhiteSpace(Option.DisabledReason))
                parts.Add(Option.DisabledReason!);
            else if (!string.IsNullOrWhiteSpace(Option.Description)) parts.Add(Option.Description!);
            return string.Join(" ", parts);
        }
    }
    public bool HasDetail => DetailText.Length > 0;

    public bool IsSelected
    {
        get => _selected;
        set
        {
            // Disabled options can't be selected but can still be cleared. Only a change to true
            // informs the owner.
            if (value && !Option.Enabled) return;
            if (Set(ref _selected, value) && value) _owner.OptionSelected(this);
        }
    }
    /// <summary>
    /// Skips the setter so the owner isn't called again while OptionSelected is clearing the other
    /// options.
    /// </summary>
    internal void Deselect()
    {
        if (!_selected) return;
        _selected = false;
        Raise(nameof(IsSelected));
    }

    public string FreeText
    {
        get => _freeText;
        // Typing clears the previous validation error and tells the owner, so the page summary is
        // rebuilt.
        set { if (Set(ref _freeText, value)) { Error = ""; _owner.Changed(); } }
    }
    public string Error
    {
        get => _error;
        set { if (Set(ref _error, value)) Raise(nameof(HasError)); }
    }
    public bool HasError => _error.Length > 0;

    public ICommand FocusCommand { get; }
    public ICommand BrowseCommand { get; }

    private void Browse()
    {
        // PickPath gets true only for the VendorCodeFile kind. A null result changes nothing; a
        // picked path is stored as the answer and also selects this option.
        if (Dialogs.PickPath(Option.Validation?.Kind == AnswerValidationKind.VendorCodeFile) is { } path) { FreeText = path; IsSelected = true; }
    }
}

public sealed class QuestionVm : ObservableObject
{
    /// <summary>
    /// Supplied by QuestionsVm and run after every answer change.
    /// </summary>
    private readonly Action _changed;
    private string _textAnswer = "";
    private string _error = "";

    public QuestionVm(Question question, Action changed)
    {
        Question = question;
        _changed = changed;
        Options = new ObservableCollection<OptionVm>(
            question.Options.Select(o => new OptionVm(this, o)));
        // The default option is preselected only when it is enabled. Selecting it runs
        // OptionSelected, and so the change callback, while this question is still being built.
        var initial = Options.FirstOrDefault(o => o.Id == question.DefaultOptionId && o.Enabled);
        if (initial != null) initial.IsSelected = true;
        // A problem reported with the question shows as an error from the start, and it clears
        // when the answer changes.
        if (!string.IsNullOrWhiteSpace(question.Problem)) Error = question.Problem!;
    }

    public Question Question { get; }
    public string Id => Question.Id;
    public string Text => Question.Text;
    public string? Topic => Question.Topic;
    public ObservableCollection<OptionVm> Options { get; }
    public bool HasOptions => Options.Count > 0;
    public bool IsTextOnly => Options.Count == 0;
    public bool HasBrowse => IsTextOnly
        && Question.Validation?.Kind is AnswerValidationKind.AbsoluteFolder or AnswerValidationKind.FolderOutside or AnswerValidationKind.VendorCodeFile;
    /// <summary>
    /// A new RelayCommand is made on every read of this property.
    /// </summary>
    public ICommand BrowseCommand => new RelayCommand(() =>
    {
        if (Dialogs.PickPath(Question.Validation?.Kind == AnswerValidationKind.VendorCodeFile) is { } path) TextAnswer = path;
    });
    public string FreeTextLabel => Question.FreeTextLabel ?? "Your answer";

    public string TextAnswer
    {
        get => _textAnswer;
        set { if (Set(ref _textAnswer, value)) { Error = ""; _changed(); } }
    }
    public string Error
    {
        get => _error;
        set { if (Set(ref _error, value)) Raise(nameof(HasError)); }
    }
    public bool HasError => _error.Length > 0;

    /// <summary>
    /// OptionSelected keeps at most one option selected, so the first match is the only one.
    /// </summary>
    public OptionVm? Selected => Options.FirstOrDefault(o => o.IsSelected);

    internal void OptionSelected(OptionVm option)
    {
        foreach (var other in Options)
            if (!ReferenceEquals(other, option)) other.Deselect();
        // Selected is computed rather than stored, so it has to be raised by hand.
        Error = "";
        Raise(nameof(Selected));
        _changed();
    }
    internal void Changed() => _changed();

    /// <summary>Checks the answer and, if it fails, sets the error that says why.</summary>
    public bool Validate()
    {
        if (IsTextOnly)
        {
            // If the question has a validator, that validator alone decides, blank input included;
            // Check returns null to accept. Without a validator, only a blank answer fails.
            var complaint = Question.Validation?.Check(TextAnswer) ??
                (string.IsNullOrWhiteSpace(TextAnswer) ? "Please type an answer." : null);
            Error = complaint ?? "";
            return complaint == null;
        }
        var chosen = Selected;
        if (chosen == null) { Error = "Choose one of the options."; return false; }
        if (chosen.RequiresFreeText)
        {
            var complaint = chosen.Option.Validation?.Check(chosen.FreeText) ??
                (string.IsNullOrWhiteSpace(chosen.FreeText) ? "Please type an answer." : null);
            // For a free-text option, the error is shown on the option, not on the question.
            chosen.Error = complaint ?? "";
            return complaint == null;
        }
        return true;
    }

    /// <summary>The engine's own answer object.</summary>
    public Answer ToAnswer()
    {
        // This assumes Validate has passed, since Selected! needs a chosen option. The option id
        // is null for text-only questions, and the free text is null unless the option requires
        // it.
        if (IsTextOnly) return new Answer(Question.Id, null, TextAnswer.Trim());
        var chosen = Selected!;
        return new Answer(Question.Id, chosen.Id,
            chosen.RequiresFreeText ? chosen.FreeText.Trim() : null);
    }

    public string Summary
    {
        get
        {
            if (IsTextOnly) return TextAnswer.Trim();
            var chosen = Selected;
            if (chosen == null) return "";
            // For label "Other folder:" and free text " D:\Out ", this gives "Other folder:
            // D:\Out".
            return chosen.RequiresFreeText
                ? $"{chosen.Label} {chosen.FreeText.Trim()}"
                : chosen.Label;
        }
    }
}

public sealed class QuestionsVm : WorkViewModel
{
    private readonly Action<IReadOnlyList<Answer>> _submit;
    private string _effect = "";
    private string _summaryError = "";

    public QuestionsVm(int step, IReadOnlyList<Question> questions, int firstNumber,
        IReadOnlyList<string> earlierAnswers, bool conflict,
        Action<IReadOnlyList<Answer>> submit, Action cancel)
    {
        StepIndex = step;
        IsConflict = conflict;
        FirstNumber = firstNumber;
        EarlierAnswers = earlierAnswers;
        _submit = submit;
        Questions = new ObservableCollection<QuestionVm>(
            questions.Select(q => new QuestionVm(q, UpdateEffect)));
        Continue = new RelayCommand(Submit);
        Actions.Add(new ActionVm("Cancel the request", new RelayCommand(cancel), ActionKind.Normal));
        Actions.Add(new ActionVm("Continue", Continue, ActionKind.Primary));
        InfoText = $"Questions {firstNumber} to {firstNumber + questions.Count - 1}.";
        // This builds the initial summary from the preselected defaults, since the callbacks made
        // during construction did nothing.
        UpdateEffect();
    }

    public bool IsConflict { get; }
    public int FirstNumber { get; }
    public IReadOnlyList<string> EarlierAnswers { get; }
    public bool HasEarlierAnswers => EarlierAnswers.Count > 0;
    public ObservableCollection<QuestionVm> Questions { get; }
    public ICommand Continue { get; }
    public UnderstandVm? Understand { get; set; }
    public string Heading => IsConflict ? "I read your request as" : "A few questions";
    public string Pager
    {
        get
        {
            var last = FirstNumber + Questions.Count - 1;
            // With FirstNumber 4 and three questions this gives "Questions 4 to 6"; with one
            // question it gives "Question 4".
            return FirstNumber == last ? $"Question {FirstNumber}" : $"Questions {FirstNumber} to {last}";
        }
    }

    public string Effect { get => _effect; private set { if (Set(ref _effect, value)) Raise(nameof(HasEffect)); } }
    public bool HasEffect => _effect.Length > 0;
    public string SummaryError { get => _summaryError; private set { if (Set(ref _summaryError, value)) Raise(nameof(HasSummaryError)); } }
    public bool HasSummaryError => _summaryError.Length > 0;

    private void UpdateEffect()
    {
        // This guards the construction-time calls made while Questions is still null.
        if (Questions == null) return;
        var lines = Questions.Select(q => q.Summary).Where(s => s.Length > 0).ToList();
        // Blank summaries are dropped, so with answers "Yes" and "" the effect is just "Yes".
        Effect = lines.Count == 0 ? "" : string.Join(" · ", lines);
    }

    private void Submit()
    {
        bool ok = true;
        // Using &= instead of && means every question is validated and shows its error, not just
        // those up to the first failure.
        foreach (var q in Questions) ok &= q.Validate();
        if (!ok) { SummaryError = "Please fix the marked answers, then continue."; return; }
        SummaryError = "";
        // The answers are passed in question order.
        _submit(Questions.Select(q => q.ToAnswer()).ToList());
    }

    /// <summary>What the user has decided so far, one line per question.</summary>
    public IReadOnlyList<string> AnswerLines()
        => Questions.Select(q => $"{q.Text} {q.Summary}").ToList();

    /// <summary>What the user has chosen so far, as label and answer.</summary>
    public IReadOnlyList<KeyValueVm> ChosenLines()
        => Questions.Select(q => new KeyValueVm(q.Text, q.Summary)).ToList();
}
