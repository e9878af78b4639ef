using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;
using RenleVel.App.Infrastructure;
using RenleVel.Core.Inspection;
using RenleVel.Core.Garrino;
using RenleVel.Core.Requests;
using RenleVel.Core.Workflow;

namespace RenleVel.App.ViewModels;

/// <summary>
/// The part of the window the request flow uses: the step, the footnote and the actions of one
/// page.
/// </summary>
public abstract class WorkViewModel : ObservableObject
{
    /// <summary>The step the page belongs to.</summary>
    public int StepIndex { get; protected set; }

    private bool _readOnly;
    /// <summary>Whether the page's fields cannot be edited.</summary>
    public bool IsReadOnly
    {
        get => _readOnly;
        set
        {
            // IsEditable is derived from the same field, so it is raised together with this
            // property.
            if (Set(ref _readOnly, value))
            {
                Raise(nameof(IsEditable));
                OnReadOnlyChanged();
            }
        }
    }

    /// <summary>The inverse of <see cref="IsReadOnly"/>, for bindings.</summary>
    public bool IsEditable => !_readOnly;

    private string _infoText = "";
    /// <summary>The footnote shown with the actions.</summary>
    public string InfoText { get => _infoText; protected set => Set(ref _infoText, value); }

    public ObservableCollection<ActionVm> Actions { get; } = new();
    protected virtual void OnReadOnlyChanged() { }

    /// <summary>The page's heading, and the line under it.</summary>
    public virtual string Title => "";
    public virtual string Label => "";

    /// <summary>
    /// The action marked primary that is available, or nothing when there is none.
    /// </summary>
    public ActionVm? PrimaryAction =>
        Actions.FirstOrDefault(a => a.IsPrimary && a.Command.CanExecute(null));
}

/// <summary>The context a stencil button can see: the safety choice and whether a commit is possible.</summary>
public readonly record struct ExampleContext(SafetyPreference Safety, bool CommitPossible);

/// <summary>
/// One fill-in-the-blanks button on the first-run page: the request it screws into the box, a
/// subtitle built from the two safety choices, and whether it is available at all.
/// </summary>
public sealed class ExampleVm : ObservableObject
{
    /// <summary>
    /// The context is read on every property access, so Refresh must be called after the safety
    /// choice or repository state changes.
    /// </summary>
    private readonly Func<ExampleContext> _context;
    private readonly string _request;
    private readonly string _tag;
    private readonly bool _joinWithAnd;
    private readonly bool _needsCommit;

    public ExampleVm(string request, string tag, bool joinWithAnd, bool needsCommit,
        Func<ExampleContext> context, Action<ExampleVm> fill)
    {
        _request = request;
        _tag = tag;
        _joinWithAnd = joinWithAnd;
        _needsCommit = needsCommit;
        _context = context;
        // CanExecute follows IsAvailable, so the button disables itself when the example is
        // unavailable.
        FillCommand = new RelayCommand(() => fill(this), () => IsAvailable);
    }

    /// <summary>What the box gets: the safety step the selector names is added automatically.</summary>
    public string Text
    {
        get
        {
            if (_needsCommit)
            {
                // The commit example already names its safety step, so its text is used unchanged.
                return _request;
            }

            var joiner = _joinWithAnd ? ", and " : ", ";
            // For example, the license check with Backup gives "Integrate a license check when the
            // application starts, copy the files as backup before modifying.". Encryption with
            // Commit ends in ", and commit before changing.".
            return _context().Safety switch
            {
                SafetyPreference.Backup => _request + joiner + "copy the files as backup before " +
                    (_joinWithAnd ? "changing." : "modifying."),
                SafetyPreference.Commit => _request + joiner + "commit before changing.",
                _ => _request + "."
            };
        }
    }

    /// <summary>The tag and the safety step, or why the example is not available.</summary>
    public string Subtitle
    {
        get
        {
            var context = _context();
            // The missing repository is reported before the Backup conflict, because a commit is
            // impossible in any case.
            if (_needsCommit && !context.CommitPossible)
            {
                return "Not available: the source folder is not a git repository.";
            }

            if (_needsCommit && context.Safety == SafetyPreference.Backup)
            {
                return "Not available with Backup copy: choose Git commit in the Safety selector.";
            }

            var reading = _needsCommit
                ? "git commit with a descriptive note"
                : context.Safety switch
                {
                    SafetyPreference.Backup => "backup copy",
                    SafetyPreference.Commit => "git commit",
                    _ => "safety step asked"
                };
            return _tag + " · " + reading;
        }
    }

    /// <summary>
    /// This refuses in exactly the two cases that Subtitle explains.
    /// </summary>
    public bool IsAvailable => !_needsCommit ||
        (_context() is { CommitPossible: true, Safety: not SafetyPreference.Backup });

    public ICommand FillCommand { get; }

    public void Refresh()
    {
        Raise(nameof(Text));
        Raise(nameof(Subtitle));
        Raise(nameof(IsAvailable));
    }
}

/// <summary>
/// The first-run page: three examples and the state of the GARRINO install and the backend.
/// </summary>
public sealed class FirstRunVm : WorkViewModel
{
    public FirstRunVm(Func<ExampleContext> context, Action<ExampleVm> fill,
        string garrinoText, bool garrinoOk, string backendText, bool backendOk)
    {
        StepIndex = 0;
        Examples = new[]
        {
            new ExampleVm("Integrate a license check when the application starts",
                tag: "License check", joinWithAnd: false, needsCommit: false, context, fill),
            new ExampleVm("Encrypt the settings file contents with the protection key when saving " +
                          "and decrypt them when loading", tag: "Encryption",
                joinWithAnd: true, needsCommit: false, context, fill),
            new ExampleVm("Integrate a license check when the application starts, commit before " +
                          "changing and use a descriptive commit note.", tag: "License check",
                joinWithAnd: false, needsCommit: true, context, fill)
        };
        GarrinoText = garrinoText;
        GarrinoOk = garrinoOk;
        BackendText = backendText;
        BackendOk = backendOk;
        InfoText = "Type a request or pick an example, then press Enter or the arrow.";
    }

    public IReadOnlyList<ExampleVm> Examples { get; }
    public string GarrinoText { get; }
    public bool GarrinoOk { get; }
    public string BackendText { get; }
    public bool BackendOk { get; }

    public void RefreshExamples()
    {
        foreach (var example in Examples)
        {
            example.Refresh();
        }

        // This makes command CanExecute be re-queried so FillCommand follows the new availability.
        RelayCommand.Refresh();
    }
}

/// <summary>The request as it was understood: folder, change, place and safety step.</summary>
public sealed class UnderstandVm : WorkViewModel
{
    public UnderstandVm(string requestText, string folder, string safety)
    {
        StepIndex = 0;
        Lines = BuildLines(requestText, folder, safety);
        InfoText = "Inspection only reads files.";
    }

    public IReadOnlyList<KeyValueVm> Lines { get; }

    private static IReadOnlyList<KeyValueVm> BuildLines(string text, string folder, string safety)
    {
        var parsed = RequestParser.Parse(text);
        var lines = new List<KeyValueVm>();
        // An explicit folder wins over a folder named in the request text.
        var folderText = folder.Length > 0 ? folder : (parsed.SourceFolder ?? "");
        lines.Add(new KeyValueVm("Source folder",
            folderText.Length > 0 ? folderText : "Not named yet: you will be asked",
            Mono: folderText.Length > 0));

        var neededChanges = new List<string>();
        // Tasks are flags, so several changes can be listed, joined with "; ".
        if (parsed.Tasks.HasFlag(IntegrationTask.LicenseCheck))
        {
            neededChanges.Add("Integrate a Sentinel GARRINO license check");
        }

        if (parsed.Tasks.HasFlag(IntegrationTask.EncryptDecrypt))
        {
            neededChanges.Add("Encrypt and decrypt data with the protection key");
        }

        if (parsed.Tasks.HasFlag(IntegrationTask.MemoryReadWrite))
        {
            neededChanges.Add("Read and write protection key memory");
        }

        lines.Add(new KeyValueVm("Change",
            neededChanges.Count > 0 ? string.Join("; ", neededChanges) : "Not clear yet: you will be asked"));
        // The Where row appears only when the request names a placement.
        if (parsed.Placement is { } requestedPlace)
        {
            lines.Add(new KeyValueVm("Where", requestedPlace switch
            {
                PlacementHint.Periodic => "At startup and periodically",
                PlacementHint.BeforeOperation => "Before the operations you named",
                _ => "When the application starts"
            }));
        }

        var stepWording = parsed.SafetyStep switch
        {
            SafetyStep.Backup => "Backup copy (named in your request)",
            SafetyStep.Commit => "Git commit (named in your request)",
            SafetyStep.Both => "Backup copy and git commit (named in your request)",
            _ => ""
        };
        // For example, a request naming a commit, with the selector on "Backup copy", gives "Git
        // commit (named in your request); selector: Backup copy".
        lines.Add(new KeyValueVm("Safety step", stepWording.Length > 0
            ? stepWording + "; selector: " + safety : safety));
        return lines;
    }
}

/// <summary>What the inspection found in the source folder. Nothing is changed.</summary>
public sealed class InspectVm : WorkViewModel
{
    public InspectVm(string folder)
    {
        StepIndex = 1;
        Folder = folder;
        InfoText = "Nothing was changed.";
        Items = new ObservableCollection<KeyValueVm>();
    }

    public string Folder { get; }
    public string Lead => "Read-only. Nothing in " + Folder + " was changed.";
    public ObservableCollection<KeyValueVm> Items { get; }
    public bool HasItems => Items.Count > 0;

    /// <summary>
    /// This matches lines like "- Build: dotnet build App.sln". The key stops at the first colon,
    /// so the value may itself contain colons.
    /// </summary>
    private static readonly Regex Line = new(@"^-\s*(?<key>[^:]+):\s*(?<value>.*)$",
        RegexOptions.Compiled);

    /// <summary>Splits the inspector's summary into key/value rows.</summary>
    public void SetSummary(string text)
    {
        Items.Clear();
        // Line endings are normalised so both CRLF and LF input split cleanly. Lines that do not
        // match are skipped.
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var match = Line.Match(raw.Trim());
            if (!match.Success)
            {
                continue;
            }

            var key = match.Groups["key"].Value.Trim();
            // These keys hold commands or code, so they are shown in a monospace font.
            var mono = key is "Build" or "Entry point" or "Settings save and load code";
            Items.Add(new KeyValueVm(key, match.Groups["value"].Value.Trim(), mono));
        }

        // Items changes do not notify HasItems, so it is raised here once after all rows are
        // added.
        Raise(nameof(HasItems));
    }
}

/// <summary>
/// A page shown while the work goes on, with its text and the time elapsed.
/// </summary>
public sealed class WaitingVm : WorkViewModel
{
    private string _text;
    private string _elapsed = "";

    public WaitingVm(int step, string title, string text)
    {
        StepIndex = step;
        Title = title;
        _text = text;
        InfoText = "Nothing in your project changes during this step.";
    }

    public override string Title { get; }

    public string Text { get => _text; set => Set(ref _text, value); }

    /// <summary>The elapsed-time line.</summary>
    public string Elapsed
    {
        get => _elapsed;
        set => Set(ref _elapsed, value);
    }
}

/// <summary>
/// The end of a run: its title, its message and a symbol for how it ended.
/// </summary>
public sealed class EndVm : WorkViewModel
{
    public EndVm(int step, EndKind kind, string title, string message, ICommand newRequest)
    {
        StepIndex = step;
        Kind = kind;
        Title = title;
        Message = message;
        // The footnote is dropped only when the message contains this exact phrase, matched
        // case-sensitively.
        InfoText = message.Contains("Files were already changed", StringComparison.Ordinal) ? "" : "Nothing in your project was changed.";
        Actions.Add(new ActionVm("New request", newRequest, ActionKind.Primary));
    }

    public EndKind Kind { get; }
    public override string Title { get; }

    public string Message { get; }

    /// <summary>
    /// A stopped run gets the square. Every other end kind gets the warning sign.
    /// </summary>
    public string Symbol => Kind != EndKind.Stopped ? "⚠" : "■";
}
