using System.IO;
using RenleVel.Core.Inspection;
using RenleVel.Core.Garrino;
using RenleVel.Core.Garrino.Kit;
using RenleVel.Core.Requests;
using RenleVel.Core.Safety;
using RenleVel.Core.Settings;

namespace RenleVel.Core.Workflow;

/// <summary>
/// Turns the parsed request plus the inspection of the project into the questions the user must still decide.
/// One question at a time: the wizard asks them in order, applies the answer to the shared
/// <see cref="Choices"/>, and only then gets the next question, so a condition question can follow the answer
/// it depends on without the planner guessing. <see cref="Complete"/> fills in the safety details that
/// depend on the answers given.
/// </summary>
public sealed class QuestionPlanner
{
    /// <summary>The sample that keeps running with the protected features turned off.</summary>
    public const string ContinueCitation = "Samples\\Licensing\\csharp\\TextEditor\\EditorForm.cs";

    /// <summary>The largest Feature ID that can be typed.</summary>
    public const int MaxFeatureId = 65471;

    /// <summary>Question id of the "SafetyStep conflict" question.</summary>
    public const string SafetyConflictQuestionId = "safety-conflict";

    /// <summary>The id of the choice that lets the user type the path of a vendor code file.</summary>
    public const string BrowseVendorCodeId = "browse";

    /// <summary>The badge shown on the demo vendor code choices.</summary>
    public const string DemoBadge = "for testing only";

    /// <summary>
    /// The one object every answer writes into. The wizard reads it after Complete.
    /// </summary>
    public WorkflowChoices Choices { get; } = new();

    private readonly ParsedRequest _request;
    private readonly ProjectInspection _inspection;
    private readonly GarrinoInstallation _garrino;
    private readonly AppSettings _settings;
    private readonly ProjectLanguage _language;
    private readonly GarrinoLanguageSupport _support;
    private readonly GitStatus _git;
    private readonly RunPreferences? _preferences;

    /// <summary>The safety decisions still missing; Complete decides the final SafetyPlan from them.</summary>
    private bool? _wantsBackup;
    /// <summary>
    /// Null means undecided. Until both flags are set, NextQuestions offers only the SafetyStep
    /// question.
    /// </summary>
    private bool? _wantsCommit;

    /// <summary>True when the user answered the conflict question with "a backup copy instead".</summary>
    private bool _commitReplacedByBackup;

    /// <summary>True when the request and the Safety selector both asked for a different step.</summary>
    private readonly bool _safetyConflict;
    /// <summary>
    /// The two conflict fields are assigned only when preferences are given. They are read only
    /// while _safetyConflict is true.
    /// </summary>
    private readonly SafetyStep _conflictRequestStep;
    private readonly SafetyPreference _conflictBarStep;

    /// <summary>The answers already given, in the order they were given.</summary>
    private readonly Dictionary<string, AnsweredQuestion> _answered = new(StringComparer.Ordinal);
    /// <summary>
    /// Answered lists answers in this order. Record removes an id again when its answer can't be
    /// applied.
    /// </summary>
    private readonly List<string> _answerOrder = [];

    /// <summary>Per question, why the last answer couldn't be used; the question comes back with that reason.</summary>
    private readonly Dictionary<string, string> _problems = new(StringComparer.Ordinal);

    /// <summary>
    /// The vendor code options of the current VendorCode question, keyed by option id, each with its flag
    /// "this is the sample vendor code".
    /// Refilled every time the VendorCode question is created.
    /// </summary>
    private readonly Dictionary<string, (string Path, bool IsSample)> _vendorCodeOptions = new(StringComparer.Ordinal);

    /// <summary>The request still needs encryption or memory access, which is what the demo vendor code affects.</summary>
    private bool RequestEncryptsOrWritesMemory =>
        _request.Tasks.HasFlag(IntegrationTask.EncryptDecrypt) ||
        _request.Tasks.HasFlag(IntegrationTask.MemoryReadWrite);

    /// <summary>
    /// The vendor code behind a choice is the Sentinel GARRINO <b>demo</b> vendor code (DEMOMA.hvc) or the sample
    /// vendor code of a binding – not a new vendor code for the project's own development. The demo vendor code
    /// only unlocks the demo keys, so what the integration encrypts with it can't be read back after the project
    /// switches to the production vendor code.
    /// </summary>
    public static bool IsDemoVendorCode(string vendorCodeSource, bool isSample) =>
        isSample || (!string.IsNullOrWhiteSpace(vendorCodeSource) &&
                     Path.GetFileNameWithoutExtension(vendorCodeSource).Equals("DEMOMA", StringComparison.OrdinalIgnoreCase));

    /// <summary>The warning about encrypting data with the demo vendor code (in simple words).</summary>
    public const string DemoVendorCodeEncryptionWarning =
        "Data that you encrypt now with the demo vendor code (DEMOMA or the Sentinel GARRINO sample vendor code) " +
        "can't be decrypted after the project switches to your production vendor code. Switch to the production " +
        "vendor code before real data is encrypted, or plan a migration of the encrypted data.";

    /// <param name="preferences">
    /// What the Safety selector on the start screen is set to. When it says backup copy or git commit,
    /// that step is planned; when the request asks for the other one, the user is asked which one counts
    /// (<see cref="SafetyConflictQuestionId"/>). <c>null</c> keeps the request's own wording
    /// (tests, command-line runs).
    /// </param>
    public QuestionPlanner(ParsedRequest request, ProjectInspection inspection, GarrinoInstallation garrino, AppSettings settings, RunPreferences? preferences = null)
    {
        _request = request ?? throw new ArgumentNullException(nameof(request));
        _inspection = inspection ?? throw new ArgumentNullException(nameof(inspection));
        _garrino = garrino ?? throw new ArgumentNullException(nameof(garrino));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // A language is required. The inspection is rejected with ArgumentException when it has
        // none.
        _language = inspection.Language ?? throw new ArgumentException("The inspection has no language.", nameof(inspection));
        // _support stays null when the installation has no binding for the language. Sample
        // citations, the sample vendor code and the memory header citation are then absent.
        garrino.Languages.TryGetValue(_language, out _support);
        _git = inspection.Git;

        _preferences = preferences;

        Choices.Tasks = request.Tasks;

        var step = request.SafetyStep;
        // Without preferences only the request decides. A step other than Backup, Commit or Both
        // leaves both flags null, so the SafetyStep question is asked.
        if (preferences is null)
        {
            ApplyStep(step);
        }
        else
        {
            switch (preferences.Safety)
            {
                case SafetyPreference.Backup:
                    // Here the request wants a commit and the selector a backup copy. Nothing is
                    // applied, and both flags stay null until the conflict question is answered.
                    if (step == SafetyStep.Commit)
                    {
                        _safetyConflict = true; // the request wants a commit, the bar a backup copy
                    }
                    else
                    {
                        // A request for both steps is kept as both; any other request takes the
                        // selector's backup copy.
                        ApplyStep(step == SafetyStep.Both ? SafetyStep.Both : SafetyStep.Backup);
                    }
                    break;
                case SafetyPreference.Commit:
                    if (step == SafetyStep.Backup)
                    {
                        _safetyConflict = true;
                    }
                    else
                    {
                        ApplyStep(step == SafetyStep.Both ? SafetyStep.Both : SafetyStep.Commit);
                    }
                    break;
                // With the selector on "ask", a request for only one step is not applied either,
                // so the SafetyStep question still comes.
                default: // ask: only a request for both steps is taken as given
                    if (step == SafetyStep.Both)
                    {
                        ApplyStep(SafetyStep.Both);
                    }
                    break;
            }

            // Stored for every preference, but used only when a conflict was found above.
            _conflictRequestStep = step;
            _conflictBarStep = preferences.Safety;
        }

        // The plan starts empty. The commit flag itself is set only by the GitCommit answer; here
        // only the planned message is filled in.
        Choices.Safety = new SafetyPlan();
        if (_wantsCommit == true)
        {
            // The message may be replaced by the user's own text later.
            Choices.Safety = Choices.Safety with
            {
                CommitMessage = CommitMessages.Build(request.Tasks, request.WantsDescriptiveCommitMessage),
            };
        }
    }

    /// <summary>
    /// A step other than the three named ones changes nothing, and both flags keep their values.
    /// </summary>
    private void ApplyStep(SafetyStep step)
    {
        switch (step)
        {
            case SafetyStep.Backup:
                _wantsBackup = true;
                _wantsCommit = false;
                break;
            case SafetyStep.Commit:
                _wantsBackup = false;
                _wantsCommit = true;
                break;
            case SafetyStep.Both:
                _wantsBackup = true;
                _wantsCommit = true;
                break;
        }
    }

    /// <summary>Set when the user chose to stop instead of changing the project.</summary>
    public string? StopReason { get; private set; }

    /// <summary>Set when something prevents offering any choice at all.</summary>
    public string? BlockingProblem { get; private set; }

    /// <summary>The answers given so far, in the order they were given.</summary>
    public IReadOnlyList<AnsweredQuestion> Answered => _answerOrder.Select(id => _answered[id]).ToList();

    /// <summary>The question for the folder that holds the source code of the application.</summary>
    public static Question SourceFolderQuestion() => new(
        "source-folder", "SourceFolder",
        "Which folder contains the source code of your application? Please type the full path, for example C:\\git\\MyApplication.",
        Options: [],
        DefaultOptionId: null,
        AllowFreeText: true,
        FreeTextLabel: "Source code folder",
        Validation: new AnswerValidation(AnswerValidationKind.AbsoluteFolder, 0, long.MaxValue));

    /// <summary>
    /// The questions that can be offered now, in order: the unanswered part of the order list (safety,
    /// vendor code, suffix, feature ID, placement, failure, logout, encryption, unencrypted recognition,
    /// memory, session, ambiguities) with the conditional questions only when the earlier answers need
    /// them. The wizard asks the first one, records the answer, and asks again.
    /// </summary>
    public IReadOnlyList<Question> NextQuestions()
    {
        var list = new List<Question>();
        void add(Question? question)
        {
            // Null questions (not needed now) and answered ones are skipped, so calling
            // NextQuestions again only returns what is still open.
            if (question is not null && !_answered.ContainsKey(question.Id))
            {
                // A question that was answered before, but not usably, comes back with the problem
                // described in it.
                list.Add(_problems.TryGetValue(question.Id, out var problem)
                    ? question with { Problem = problem }
                    : question);
            }
        }

        // After a stop or a blocking problem no question is offered again.
        if (StopReason is not null || BlockingProblem is not null)
        {
            return list;
        }

        // Built on every call, which also refills _vendorCodeOptions. It runs before the safety
        // questions, so a missing vendor code blocks before anything is asked.
        var vendorCode = VendorCodeQuestion();
        if (vendorCode is null)
        {
            BlockingProblem = "No vendor code file was found in the VendorCodes folder of the Sentinel GARRINO installation, " +
                              $"and there is no sample vendor code for {ProjectInspector.DisplayName(_language)}. " +
                              "Install the vendor code file first (it is created with Sentinel GARRINO Vendor Tools).";
            // BlockingProblem is set, so every later call returns empty through the check above.
            return [];
        }

        // The Safety selector and the request disagree: nothing else is planned before the user decides
        // which one counts.
        if (_safetyConflict && !_answered.ContainsKey(SafetyConflictQuestionId))
        {
            // Only the conflict question is returned. Its answer sets the flags that decide the
            // rest.
            add(SafetyConflictQuestion());
            return list;
        }

        // The V1 safety questions come before anything that changes the project.
        if (_wantsBackup is null || _wantsCommit is null)
        {
            // While undecided, only the SafetyStep question is returned. Once it is answered, the
            // call below yields the follow-ups for the chosen step.
            AddSafetyQuestions(add);
            return list;
        }

        AddSafetyQuestions(add);
        add(vendorCode);
        // The suffix depends on the chosen vendor code file, so it is only considered after that
        // answer.
        if (_answered.ContainsKey(vendorCode.Id))
        {
            add(SuffixQuestion());
        }

        add(FeatureIdQuestion());
        // Placement is skipped only when the request named startup and no license check is
        // requested.
        if (_request.Placement != PlacementHint.Startup || _request.Tasks.HasFlag(IntegrationTask.LicenseCheck))
        {
            add(PlacementQuestion());
        }

        add(FailureQuestion());

        // One logout question per requested task, in the fixed order license check, encryption,
        // memory.
        foreach (var task in RequestedTasks())
        {
            add(LogoutQuestion(task));
        }

        if (_request.Tasks.HasFlag(IntegrationTask.EncryptDecrypt))
        {
            add(EncryptQuestion());
            add(UnencryptedQuestion());
        }

        if (_request.Tasks.HasFlag(IntegrationTask.MemoryReadWrite))
        {
            add(MemoryFileQuestion());
            add(MemoryNumberQuestion("memory-offset", "MemoryOffset", "At which position (offset, in bytes) in the memory should the data start?", "Offset in bytes (0 or more)", min: 0));
            add(MemoryNumberQuestion("memory-length", "MemoryLength", "How many bytes of the memory should be read or written?", "Length in bytes (1 or more)", min: 1));
            add(MemoryDataQuestion());
        }

        // Reuse is asked only when there is an existing session and an operation that could use
        // it.
        if (RequestEncryptsOrWritesMemory && _inspection.HasGarrinoLoginSession)
        {
            add(SessionReuseQuestion());
        }

        // Ids are ambiguity-1, ambiguity-2 and so on by position, so they depend on the order of
        // Ambiguities.
        for (var i = 0; i < _inspection.Ambiguities.Count; i++)
        {
            add(AmbiguityQuestion(i));
        }

        return list;
    }

    private IEnumerable<IntegrationTask> RequestedTasks()
    {
        if (_request.Tasks.HasFlag(IntegrationTask.LicenseCheck))
        {
            yield return IntegrationTask.LicenseCheck;
        }

        if (_request.Tasks.HasFlag(IntegrationTask.EncryptDecrypt))
        {
            yield return IntegrationTask.EncryptDecrypt;
        }

        if (_request.Tasks.HasFlag(IntegrationTask.MemoryReadWrite))
        {
            yield return IntegrationTask.MemoryReadWrite;
        }
    }

    /// <summary>
    /// This map and LogoutTaskOf must stay inverse. Both send every unlisted case to memory access.
    /// </summary>
    private static string LogoutQuestionId(IntegrationTask task) => task switch
    {
        IntegrationTask.LicenseCheck => "logout-license-check",
        IntegrationTask.EncryptDecrypt => "logout-encrypt-decrypt",
        _ => "logout-memory",
    };

    private static IntegrationTask LogoutTaskOf(string questionId) => questionId switch
    {
        "logout-license-check" => IntegrationTask.LicenseCheck,
        "logout-encrypt-decrypt" => IntegrationTask.EncryptDecrypt,
        _ => IntegrationTask.MemoryReadWrite,
    };

    private Question LogoutQuestion(IntegrationTask task)
    {
        var capability = task switch
        {
            IntegrationTask.LicenseCheck => "the license check",
            IntegrationTask.EncryptDecrypt => "the encryption and decryption",
            _ => "the protection key memory access",
        };

        return new Question(
            LogoutQuestionId(task),
            Topic: "LogoutTiming",
            $"Each feature logs in to the protection key on its own. When should the application log out again for {capability}?",
            [
                new QuestionOption("exit", "At application exit",
                    "The login stays open while the application runs and is closed when it ends. The Sentinel GARRINO sample logs out at the end of the program.",
                    Citation: CitationOfMainSample(), Suggested: true, SuggestedReason: FromSample),
                new QuestionOption("after-check", "Right after the check",
                    "The login is closed as soon as the check or call is done; the next one logs in again."),
                new QuestionOption("after-operation", "After each protected operation",
                    "The application logs in before each protected operation and logs out when that operation is done."),
            ],
            DefaultOptionId: "exit");
    }

    private static Question SessionReuseQuestion() => new(
        "session-reuse", "SessionReuse",
        "The project already has a login to the protection key. Should encryption and memory access reuse it?",
        [
            new QuestionOption("reuse", "Reuse the existing logged-in session", "These operations use the login that is already open in the application."),
            new QuestionOption("separate", "Log in separately for these operations", "These operations get their own login, independent of the existing one."),
        ],
        DefaultOptionId: "separate");

    /// <summary>
    /// Null when the language has no support in the installation.
    /// </summary>
    private string? CitationOfMainSample() => _support is null ? null : MainSample(_support, _language);

    private string? FromSample => CitationOfMainSample() is { } citation ? "from " + Path.GetFileName(citation) : null;

    /// <summary>
    /// The main Sentinel GARRINO sample for a language: the first of the known sample names that is installed,
    /// otherwise the first sample file.
    /// </summary>
    internal static string? MainSample(GarrinoLanguageSupport support, ProjectLanguage language)
    {
        // The first listed name that is installed wins; after that the first sample file, and
        // otherwise null.
        var names = language switch
        {
            ProjectLanguage.C => (string[])["hasp_demo.c"],
            ProjectLanguage.Cpp => (string[])["hasp_demo.cpp"],
            ProjectLanguage.CSharpNetFramework => (string[])["haspapidemo.cs", "EditorForm.cs", "hasp_demo.cs"],
            ProjectLanguage.CSharpModern => (string[])["Program_menu.cs"],
            ProjectLanguage.Java => (string[])["hasp_demo.java"],
            _ => (string[])["main.py"],
        };

        foreach (var name in names)
        {
            // Matched by file name only, ignoring case and folder.
            var match = support.SampleFiles.FirstOrDefault(f => Path.GetFileName(f.Path).Equals(name, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                return match.RelativePath;
            }
        }

        return support.SampleFiles.FirstOrDefault()?.RelativePath;
    }

    private Question FeatureIdQuestion() => new(
        "feature-id", "FeatureId", "Which Sentinel GARRINO feature should your application log in to?",
        [
            new QuestionOption("default", "Default feature (Feature ID 0)", "Uses the default feature. The Sentinel GARRINO samples log in this way.",
                Citation: CitationOfMainSample(), Suggested: true, SuggestedReason: FromSample),
            new QuestionOption("specific", "A specific Feature ID",
                "Use one feature of your license, identified by its number.",
                RequiresFreeText: true,
                Validation: new AnswerValidation(AnswerValidationKind.Integer, 0, MaxFeatureId, $"Please type a whole number from 0 to {MaxFeatureId}.")),
        ],
        DefaultOptionId: "default",
        AllowFreeText: true,
        FreeTextLabel: $"Feature ID (a whole number from 0 to {MaxFeatureId})");

    private Question PlacementQuestion()
    {
        // A placement named in the request changes the wording to "confirm" and gives "from your
        // request" as the reason instead of "the usual choice".
        var pinned = _request.Placement.HasValue;
        // No hint and a Startup hint both become "startup", which is also the default option id.
        var hint = _request.Placement switch
        {
            PlacementHint.Periodic => "periodic",
            PlacementHint.BeforeOperation => "operations",
            _ => "startup",
        };

        return new Question(
            "placement", "Placement",
            pinned ? "Please confirm where the license check should happen." : "Where should the license check happen?",
            [
                new QuestionOption("startup", "Only when the application starts", "The check runs once, at startup.",
                    Suggested: hint == "startup", SuggestedReason: hint == "startup" ? (pinned ? "from your request" : "the usual choice") : null),
                new QuestionOption("periodic", "At startup and every N minutes", "The check runs at startup and then repeatedly while the application runs.",
                    RequiresFreeText: true,
                    Suggested: hint == "periodic", SuggestedReason: hint == "periodic" ? "from your request" : null,
                    Validation: new AnswerValidation(AnswerValidationKind.Integer, 1, 1440, "Please type a whole number of minutes from 1 to 1440.")),
                new QuestionOption("operations", "Before specific operations", "The check runs before the operations you name, for example before saving a file.",
                    RequiresFreeText: true,
                    Suggested: hint == "operations", SuggestedReason: hint == "operations" ? "from your request" : null,
                    Validation: new AnswerValidation(AnswerValidationKind.NonEmpty, 0, long.MaxValue, "Please say before which operations the check should run.")),
            ],
            DefaultOptionId: hint,
            AllowFreeText: true,
            FreeTextLabel: "The number of minutes, or the operations");
    }

    private Question FailureQuestion() => new(
        "failure-behaviour", "FailureBehaviour",
        "What should the application do when no valid license is found?",
        [
            new QuestionOption("exit", "Show a message and exit", "The application tells the user and ends. The main Sentinel GARRINO sample stops when the login fails.",
                Citation: CitationOfMainSample(), Suggested: true, SuggestedReason: FromSample),
            new QuestionOption("continue", "Show a message and continue with the protected features turned off",
                "The application stays usable, but the features that need a license are disabled.", Citation: ContinueCitation),
            new QuestionOption("retry", "Ask the user to connect a key, retry, then exit",
                "The user gets the chance to connect a protection key and try again; if it still fails the application ends."),
            new QuestionOption("other", "Other…",
                "Describe in your own words what the application should do. The AI receives your words as your instruction.",
                RequiresFreeText: true,
                Validation: new AnswerValidation(AnswerValidationKind.NonEmpty, 0, long.MaxValue, "Please describe what the application should do when no valid license is found.")),
        ],
        DefaultOptionId: "exit",
        AllowFreeText: true,
        FreeTextLabel: "Describe what the application should do");

    private Question? VendorCodeQuestion()
    {
        var options = new List<QuestionOption>();
        _vendorCodeOptions.Clear();

        var index = 0;
        // The demo warning is only appended to descriptions when encryption or memory access is
        // requested.
        var encrypts = RequestEncryptsOrWritesMemory;
        var demoWarning = encrypts ? " Warning: " + DemoVendorCodeEncryptionWarning : "";
        foreach (var path in _garrino.VendorCodeFiles)
        {
            index++;
            // Ids are hvc-1, hvc-2 … by position in VendorCodeFiles. If that list changes, the
            // same id points at another file.
            var id = "hvc-" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _vendorCodeOptions[id] = (path, false);

            var fileName = Path.GetFileName(path);
            // A suggested suffix is what marks a file as the demo vendor code in its description.
            // The badge is decided separately by IsDemoVendorCode.
            var suffix = GarrinoIntegrationKit.SuggestSuffix(path);

            options.Add(new QuestionOption(
                id,
                fileName,
                suffix is null
                    ? $"Vendor code file {path}"
                    : $"Vendor code file {path} (the demo vendor code of Sentinel GARRINO, for testing only){demoWarning}",
                Badge: IsDemoVendorCode(path, false) ? DemoBadge : null));
        }

        if (_support?.VendorCodeSampleFile is { } sample)
        {
            var relative = Path.GetRelativePath(_garrino.Root ?? "", sample);
            _vendorCodeOptions["sample"] = (sample, true);
            options.Add(new QuestionOption(
                "sample",
                $"The Sentinel GARRINO sample vendor code for {ProjectInspector.DisplayName(_language)} (demo, testing only)",
                $"The vendor code that comes with the Sentinel GARRINO samples. It only works with the demo keys.{demoWarning}",
                Citation: relative,
                Badge: DemoBadge));
        }

        if (options.Count == 0)
        {
            return null; // "no vendor code file anywhere" is handled by the caller
        }

        // The Sentinel GARRINO demo vendor code is the default when it is installed, otherwise the first option.
        // A single installed vendor code file, or the demo vendor code, is marked as suggested.
        var demo = options.FirstOrDefault(o => o.Label.Equals("DEMOMA.hvc", StringComparison.OrdinalIgnoreCase));
        var defaultId = demo?.Id ?? options[0].Id;
        // One hvc file that is the default gives "only one found". Several files with DEMOMA.hvc
        // among them give the demo reason. Several files without it, or only the sample option,
        // give no suggestion.
        var suggestedReason =
            options.Count(o => o.Id.StartsWith("hvc-", StringComparison.Ordinal)) == 1 &&
            options.First(o => o.Id == defaultId).Id.StartsWith("hvc-", StringComparison.Ordinal)
                ? "only one found"
                : demo is not null && demo.Id == defaultId ? "the Sentinel GARRINO demo vendor code" : null;

        var suggestedIndex = options.FindIndex(o => o.Id == defaultId);
        if (suggestedIndex >= 0 && suggestedReason is not null)
        {
            options[suggestedIndex] = options[suggestedIndex] with { Suggested = true, SuggestedReason = suggestedReason };
        }

        // Browse is added after the default was picked, so it is never the default.
        options.Add(new QuestionOption(BrowseVendorCodeId, "A vendor code file from another folder (.hvc)…",
            "Type the full path of your own .hvc file. It is read on this computer and never sent.",
            RequiresFreeText: true,
            Validation: new AnswerValidation(AnswerValidationKind.VendorCodeFile, 0, long.MaxValue)));

        return new Question(
            "vendor-code", "VendorCode",
            "Which vendor code should the integration use? The vendor code is read on this computer and written into your project; it is never sent to the AI." +
                (encrypts ? " " + DemoVendorCodeEncryptionWarning.Replace("Data that you encrypt now", "Note: data that you encrypt now") : ""),
            options,
            DefaultOptionId: defaultId,
            AllowFreeText: true,
            FreeTextLabel: "Full path of the .hvc file");
    }

    /// <summary>The library suffixes a multi-version installation needs an answer about, or none at all.</summary>
    private IReadOnlyList<string> SuffixesNeedingAnswer()
    {
        // Nothing can be asked before a vendor code source has been chosen.
        if (!Choices.VendorCodeSourceChosen())
        {
            return [];
        }

        var found = GarrinoIntegrationKit.AvailableLibrarySuffixes(_garrino, _language);
        // Zero or one installed suffix leaves nothing to choose.
        if (found.Count <= 1)
        {
            return [];
        }

        // A suffix recognised from the vendor code path settles it, so no question is needed.
        return GarrinoIntegrationKit.SuggestSuffix(Choices.VendorCodeSource!) is not null ? [] : found;
    }

    private Question? SuffixQuestion()
    {
        var disagreements = SuffixesNeedingAnswer();
        if (disagreements.Count == 0)
        {
            return null;
        }

        // "demo" is preferred as the default when present; otherwise the first suffix.
        var suggested = disagreements.FirstOrDefault(s => s.Equals("demo", StringComparison.OrdinalIgnoreCase)) ?? disagreements[0];

        return new Question(
            "library-suffix", "LibrarySuffix",
            "Several Sentinel library versions are installed. Which suffix belongs to your vendor code (it is part of the file name, such as hasp_windows_x64_<suffix>.dll)?",
            disagreements
                .Select(s => new QuestionOption(s, s, $"The libraries named ...{s}..."))
                .ToList(),
            DefaultOptionId: suggested);
    }

    private Question EncryptQuestion()
    {
        // The candidates the inspection found, grouped by file, with the files that both save and load the
        // settings first.
        var groups = _inspection.SettingsLocations
            .GroupBy(l => l.RelativePath, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Any(l => l.Kind == "settings-save") && g.Any(l => l.Kind == "settings-load"))
            .ToList();

        var options = new List<QuestionOption>();
        var index = 0;
        foreach (var group in groups)
        {
            index++;
            // At most four locations are listed. A location without a symbol is named by its kind.
            var symbols = string.Join(", ", group
                .Where(l => l.Kind is "settings-save" or "settings-load")
                .Select(l => $"{l.Symbol ?? l.Kind} at line {l.Line}")
                .Take(4));
            options.Add(new QuestionOption(
                $"settings-{index.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                $"The settings that are saved and loaded in {group.Key}",
                symbols.Length == 0 ? $"Settings file handling in {group.Key}" : symbols));
        }

        options.Add(new QuestionOption("other", "Other data (describe it)", "Some other file or data that should be encrypted.",
            RequiresFreeText: true,
            Validation: new AnswerValidation(AnswerValidationKind.NonEmpty, 0, long.MaxValue, "Please describe which data should be encrypted.")));

        return new Question(
            "encrypt-data", "EncryptData",
            "Which data should be encrypted with the protection key?",
            options,
            DefaultOptionId: options[0].Id,
            AllowFreeText: true,
            FreeTextLabel: "Describe the data");
    }

    /// <summary>What should happen to unencrypted files from earlier versions.</summary>
    private static Question UnencryptedQuestion() => new(
        "unencrypted-data", "UnencryptedData",
        "Your users may already have unencrypted files from earlier versions. What should happen when the application finds one?",
        [
            new QuestionOption("read-once", "Read unencrypted files once and encrypt them on the next save",
                "Existing files keep working; they are encrypted the next time the application saves them."),
            new QuestionOption("treat-invalid", "Treat unencrypted files as invalid and use defaults",
                "Old unencrypted files are ignored and the default values are used."),
            new QuestionOption("stop", "Stop if an unencrypted file is found",
                "The application reports the problem and does not continue."),
        ],
        DefaultOptionId: "read-once");

    private Question MemoryFileQuestion()
    {
        var (read, readOnly) = _language switch
        {
            ProjectLanguage.C => ("HASP_FILEID_RW", "HASP_FILEID_RO"),
            ProjectLanguage.Cpp => ("ChaspFile::fileReadWrite", "ChaspFile::fileReadOnly"),
            ProjectLanguage.CSharpNetFramework or ProjectLanguage.CSharpModern => ("HaspFileId.ReadWrite", "HaspFileId.ReadOnly"),
            ProjectLanguage.Java => ("Hasp.HASP_FILEID_RW", "Hasp.HASP_FILEID_RO"),
            _ => ("hasp_constants.HASP_FILEID_RW", "hasp_constants.HASP_FILEID_RO"),
        };

        string? citation = null;
        if (_support is not null)
        {
            citation = _support.BindingFiles.FirstOrDefault(f => f.Role == GarrinoFileRole.Header)?.RelativePath ??
                       (_support.DocRoot is { } doc && _garrino.Root is { } root ? Path.GetRelativePath(root, doc) : null);
        }

        return new Question(
            "memory-file", "MemoryFile",
            "Which memory of the protection key should be used?",
            [
                new QuestionOption("readwrite", $"Read/write memory ({read})", "The memory your application can read and change.", Citation: citation),
                new QuestionOption("readonly", $"Read-only memory ({readOnly})", "The memory that is written when the key is programmed; the application can only read it.", Citation: citation),
            ],
            DefaultOptionId: "readwrite");
    }

    /// <summary>
    /// The upper bound 1048576 is 1024 × 1024 bytes. Offset and length share it, with min 0 and 1
    /// respectively.
    /// </summary>
    private static Question MemoryNumberQuestion(string id, string topic, string text, string label, long min) => new(
        id, topic, text,
        Options: [],
        DefaultOptionId: null,
        AllowFreeText: true,
        FreeTextLabel: label,
        Validation: new AnswerValidation(AnswerValidationKind.Integer, min, 1048576,
            $"Please type a whole number from {min} to 1048576."));

    private static Question MemoryDataQuestion() => new(
        "memory-data", "MemoryData",
        "What data should be read from or written to the protection key memory?",
        Options: [],
        DefaultOptionId: null,
        AllowFreeText: true,
        FreeTextLabel: "Describe the data",
        Validation: new AnswerValidation(AnswerValidationKind.NonEmpty, 0, long.MaxValue, "Please describe the data."));

    private Question AmbiguityQuestion(int index)
    {
        var text = _inspection.Ambiguities[index];
        // Ids count from 1, while index counts from 0.
        var id = "ambiguity-" + (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var options = new List<QuestionOption>();

        // One option per file that starts the program; the first is the default.
        if (text.StartsWith("Several entry points", StringComparison.Ordinal))
        {
            // Only the real entry points, one per file.
            var entries = _inspection.EntryPoints
                .Where(e => !CodeLocationKinds.IsSecondaryEntry(e.Kind))
                .GroupBy(e => e.RelativePath, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            foreach (var entry in entries)
            {
                options.Add(new QuestionOption(
                    "entry:" + entry.RelativePath,
                    $"{entry.RelativePath} (line {entry.Line})",
                    $"The program starts here ({entry.Kind})."));
            }

            options.Add(new QuestionOption("stop", "Stop", "Do not change anything."));
            // The first entry point is the default. When no real entry point remains, the first
            // option is "stop".
            return new Question(id, "Ambiguity", text, options, DefaultOptionId: options[0].Id,
                AllowFreeText: true, FreeTextLabel: "A note for the assistant (optional)");
        }

        // The project already contains Sentinel GARRINO calls: the AI may extend them, or add the new code
        // next to them; adding it alongside is the default.
        if (text.StartsWith("The project already contains Sentinel GARRINO calls", StringComparison.Ordinal))
        {
            options.Add(new QuestionOption(
                "reuse",
                "Reuse and extend it (it will be marked as code not originally created by GARRINO Integration Assistant)",
                "The AI extends the existing Sentinel GARRINO code as your request needs, without restructuring it, and adds a comment that says the code was not originally created by GARRINO Integration Assistant."));

            options.Add(new QuestionOption(
                "alongside",
                "Add the new integration alongside it",
                "The existing Sentinel GARRINO code stays; the new code is added next to it."));

            options.Add(new QuestionOption("stop", "Stop", "Do not change anything."));
            // Alongside is the default, so the vendor's code is only changed when the user picks
            // "reuse".
            return new Question(id, "Ambiguity", text, options, DefaultOptionId: "alongside",
                AllowFreeText: true, FreeTextLabel: "A note for the assistant (optional)");
        }

        options.Add(new QuestionOption("continue", "Go on with this assumption", "Continue as the inspection assumed."));
        options.Add(new QuestionOption("stop", "Stop", "Do not change anything."));

        return new Question(id, "Ambiguity", text, options, DefaultOptionId: "continue",
            AllowFreeText: true, FreeTextLabel: "A note for the assistant (optional)");
    }

    /// <summary>
    /// A repository counts as usable only with a root and without a git error.
    /// </summary>
    private bool RepositoryUsable => _git.IsRepository && !string.IsNullOrEmpty(_git.RepositoryRoot) && string.IsNullOrWhiteSpace(_git.Error);

    /// <summary>Why a git commit can't be made here.</summary>
    private string CommitUnavailableReason => !string.IsNullOrWhiteSpace(_git.Error)
        ? "git can't be used here: " + _git.Error!.Trim()
        : "not a git repository";

    /// <summary>
    /// Every step other than Commit is named "backup copy".
    /// </summary>
    private static string StepName(SafetyStep step) => step == SafetyStep.Commit ? "git commit" : "backup copy";

    /// <summary>
    /// The options the two safety questions share. The git commit options are shown always,
    /// but disabled with the reason when the folder isn't a usable repository.
    /// </summary>
    private List<QuestionOption> SafetyOptions(SafetyStep? suggested, string suggestedReason)
    {
        var repositoryUsable = RepositoryUsable;

        var options = new List<QuestionOption>
        {
            new("backup", "Backup copy", "Copies all files to a backup folder and checks the copy before anything is changed.",
                Suggested: suggested == SafetyStep.Backup, SuggestedReason: suggested == SafetyStep.Backup ? suggestedReason : null),
        };

        // The commit option is always listed. Resolve rejects it while disabled, so it can't be
        // chosen without a usable repository.
        options.Add(new QuestionOption("commit", "Git commit",
            repositoryUsable
                ? "Makes a commit of the current state before anything is changed."
                : "A git commit isn't available: " + CommitUnavailableReason + ".",
            Suggested: repositoryUsable && suggested == SafetyStep.Commit,
            SuggestedReason: repositoryUsable && suggested == SafetyStep.Commit ? suggestedReason : null,
            Enabled: repositoryUsable,
            DisabledReason: repositoryUsable ? null : CommitUnavailableReason));

        return options;
    }

    private Question SafetyConflictQuestion()
    {
        // Only Backup or Commit selectors raise a conflict, so anything that isn't Commit stands
        // for Backup here.
        var barStep = _conflictBarStep == SafetyPreference.Commit ? SafetyStep.Commit : SafetyStep.Backup;

        // The conflict question needs no default: one of the two wishes is simply not wanted.
        return new Question(
            SafetyConflictQuestionId,
            Topic: "SafetyConflict",
            $"Your request says {StepName(_conflictRequestStep)}, but the Safety selector says {StepName(barStep)}. Which one should protect your project?",
            SafetyOptions(suggested: null, suggestedReason: ""));
    }

    /// <summary>
    /// The "which safety step?" and, after that, the commit-only follow-ups (backup copy instead, a branch,
    /// the uncommitted changes, the message). They are planned and asked one at a time, because the
    /// follow-ups depend on the folder it runs in and on the answer above.
    /// </summary>
    private void AddSafetyQuestions(Action<Question?> add)
    {
        if (_wantsBackup is null || _wantsCommit is null)
        {
            // No safety step decided yet: ask which one, suggesting the one the request names.
            var suggested = _request.SafetyStep is SafetyStep.Backup or SafetyStep.Commit
                ? (SafetyStep?)_request.SafetyStep
                : null;
            var options = SafetyOptions(suggested, "from your request");
            // A suggested commit in a folder without a usable repository is not marked, so the
            // default falls back to "backup".
            var defaultId = options.FirstOrDefault(o => o.Suggested)?.Id ?? "backup";

            add(new Question(
                "safety-step", "SafetyStep",
                "Before I change any file I will protect your source code. Which safety step do you want?",
                options,
                DefaultOptionId: defaultId));

            return;
        }

        // After "use a backup copy instead" the commit follow-ups are no longer asked, though
        // _wantsCommit stays true.
        var commitRequested = _wantsCommit == true && !_commitReplacedByBackup;
        if (commitRequested)
        {
            if (!RepositoryUsable)
            {
                // A commit was asked for, but the folder can't be used with git: only the fallbacks.
                add(new Question("not-a-repository", "NotARepository",
                    string.IsNullOrWhiteSpace(_git.Error)
                        ? "The folder is not a git repository, so a commit cannot be made."
                        : "git cannot be used for this folder (" + _git.Error!.Trim() + "), so a commit cannot be made.",
                    [
                        new QuestionOption("use-backup", "Use a backup copy instead", "Copies all files to a backup folder and checks the copy."),
                        new QuestionOption("stop", "Stop", "Do not change anything."),
                    ],
                    DefaultOptionId: "use-backup"));
            }
            else
            {
                // A null branch and "HEAD" are both shown as a detached HEAD.
                var onBranch = _git.Branch is null or "HEAD" ? "a detached HEAD" : "branch " + _git.Branch;

                add(new Question(
                    "git-commit", "GitCommit",
                    $"Before any file is changed I will make a snapshot commit on {onBranch} in {_git.RepositoryRoot}. Nothing is pushed.",
                    [
                        new QuestionOption("commit", $"Commit on {(_git.Branch is null or "HEAD" ? "a detached HEAD" : "branch " + _git.Branch)} in {_git.RepositoryRoot}", "A commit with the current state is made."),
                        new QuestionOption("stop", "Stop", "Do not change anything."),
                    ],
                    DefaultOptionId: "commit"));

                if (_git.HasUncommittedChanges)
                {
                    add(new Question(
                        "dirty-repository", "DirtyRepository",
                        $"The repository has uncommitted changes ({_git.ChangedFiles.Count} file(s)). What should happen to them?",
                        [
                            new QuestionOption("include", "Include them in the snapshot commit", "Your uncommitted work is saved in the snapshot commit; nothing is discarded."),
                            new QuestionOption("stop", "Stop without changing anything", "Nothing is changed; you can commit your work yourself first."),
                        ],
                        DefaultOptionId: "include"));
                }

                // The message question appears only when the request asked for a descriptive
                // message. Otherwise the planned message is used unchanged.
                if (_request.WantsDescriptiveCommitMessage)
                {
                    var message = CommitMessages.Build(_request.Tasks, descriptive: true);
                    add(new Question(
                        "commit-message", "CommitMessage",
                        "This is the message of the snapshot commit. You can keep it or write your own.",
                        [
                            new QuestionOption("default", "Use this message", message),
                            new QuestionOption("custom", "Write my own message", "Type the message of the commit.",
                                RequiresFreeText: true,
                                Validation: new AnswerValidation(AnswerValidationKind.NonEmpty, 0, long.MaxValue, "Please type the commit message.")),
                        ],
                        DefaultOptionId: "default",
                        AllowFreeText: true,
                        FreeTextLabel: "Commit message"));
                }
            }
        }

        // Asked for a wanted backup and also when a backup replaces the commit.
        if (_wantsBackup == true || _commitReplacedByBackup)
        {
            add(new Question(
                "backup-folder", "BackupFolder",
                "Where should the backup copy be stored? A new folder with the date is created inside it.",
                [
                    new QuestionOption("default", "Use the default backup folder: " + _settings.BackupRoot,
                        "The folder set in the settings of this application.", Suggested: true, SuggestedReason: "the backup folder from the settings"),
                    new QuestionOption("other", "Another folder", "Type the full path of a folder outside your source code.",
                        RequiresFreeText: true,
                        Validation: new AnswerValidation(AnswerValidationKind.FolderOutside, 0, long.MaxValue, SourceFolderPath: _inspection.SourceFolder)),
                ],
                DefaultOptionId: "default",
                AllowFreeText: true,
                FreeTextLabel: "Backup folder (full path)"));
        }
    }

    /// <returns>
    /// Why the answer couldn't be used, or <c>null</c> when it was.
    /// </returns>
    public string? Record(Question question, Answer answer)
    {
        ArgumentNullException.ThrowIfNull(question);
        // A null answer counts as one with no option and no text, so the default option applies.
        answer ??= new Answer(question.Id);

        var problem = Resolve(question, answer, out var option, out var text);
        if (problem is not null)
        {
            // Kept so the question comes back with this reason the next time it is offered.
            _problems[question.Id] = problem;
            return problem;
        }

        _problems.Remove(question.Id);

        string plain;
        if (option is null)
        {
            plain = text ?? "";
        }
        else
        {
            // For example, "A specific Feature ID" with text 7 reads "A specific Feature ID: 7
            // (Use one feature of your license, identified by its number.)".
            plain = option.RequiresFreeText && text is not null ? option.Label + ": " + text : option.Label;
            if (question.Topic == "VendorCode" && option.Id == BrowseVendorCodeId && text is not null)
            {
                // For a typed vendor code path, only the file name is shown back, without the
                // description.
                plain = option.Label + ": " + Path.GetFileName(text.Trim().Trim('"'));
            }
            else if (!string.IsNullOrWhiteSpace(option.Description) && question.Topic != "CommitMessage")
            {
                plain += " (" + option.Description + ")";
            }

            // Text typed with an option that takes no free text is kept as a note.
            if (!option.RequiresFreeText && text is not null)
            {
                plain += " - note: " + text;
            }
        }

        // The stored answer carries the option actually resolved, so a defaulted choice is
        // recorded with its id. The text is the trimmed one.
        var answered = new AnsweredQuestion(question, answer with { OptionId = option?.Id ?? answer.OptionId, FreeText = text ?? answer.FreeText }, plain);
        _answered[question.Id] = answered;
        _answerOrder.Add(question.Id);

        // Applied after storing. A failure undoes the storing below.
        var unusable = Apply(question, option, text);
        if (unusable is not null)
        {
            // The effects of the answer couldn't be applied (the backup folder can't be used).
            // The question is asked again with the problem described above it; the answer that was shown
            // back is replaced by the next one.
            _answered.Remove(question.Id);
            _answerOrder.Remove(question.Id);
            _problems[question.Id] = unusable;
            return unusable;
        }

        return null;
    }

    /// <summary>
    /// The option and the free text of an answer, validated: the option must exist and be enabled,
    /// the free text must pass the check of that free text (option-specific, then question-wide).
    /// </summary>
    private static string? Resolve(Question question, Answer answer, out QuestionOption? option, out string? text)
    {
        option = null;
        // Blank text counts as no text, and the rest is trimmed before any check.
        text = string.IsNullOrWhiteSpace(answer.FreeText) ? null : answer.FreeText.Trim();

        if (question.Options.Count == 0)
        {
            // A pure text question: a blank answer means "no answer" and is asked again.
            if (text is null)
            {
                return question.Validation?.Message ?? "Please type an answer.";
            }

            return question.Validation?.Check(text); // null for the questions without a check
        }

        var optionId = answer.OptionId;
        if (optionId is null)
        {
            var freeTextOptions = question.Options.Where(o => o.RequiresFreeText).ToList();
            // Text without an option picks the only free-text option. For example, typing 7 on the
            // Feature ID question selects "specific". Otherwise the default applies, and the text
            // becomes a note.
            if (text is not null && question.AllowFreeText && freeTextOptions.Count == 1)
            {
                optionId = freeTextOptions[0].Id;
            }
            else
            {
                optionId = question.DefaultOptionId;
            }
        }

        option = question.Options.FirstOrDefault(o => string.Equals(o.Id, optionId, StringComparison.Ordinal));
        if (option is null)
        {
            return "Please choose one of the offered answers.";
        }

        if (!option.Enabled)
        {
            return "That choice isn't available: " + (option.DisabledReason ?? "it can't be used here") + ". Please choose another.";
        }

        if (option.RequiresFreeText)
        {
            if (text is null)
            {
                // Without an option message, the label is lowercased, as in "Please type feature
                // id (a whole number from 0 to 65471)."
                return option.Validation?.Message ?? "Please type " + (question.FreeTextLabel ?? "a value").ToLowerInvariant() + ".";
            }

            // The option's own check replaces the question-wide one rather than adding to it.
            return (option.Validation ?? question.Validation)?.Check(text);
        }

        return null;
    }

    /// <summary>
    /// The effects of one answer on the shared choices; returns the problem when the answer can't be used
    /// as given (a backup folder that can't be used), in which case nothing was changed.
    /// </summary>
    private string? Apply(Question question, QuestionOption? option, string? text)
    {
        switch (question.Topic)
        {
            case "FeatureId":
                Choices.UseDefaultFeature = option!.Id == "default";
                // Apply only runs after Resolve accepted the text, so the parse sees a whole
                // number in 0..MaxFeatureId.
                Choices.FeatureId = Choices.UseDefaultFeature ? 0 : int.Parse(text!, System.Globalization.CultureInfo.InvariantCulture);
                break;

            case "Placement":
                switch (option!.Id)
                {
                    case "periodic":
                        Choices.Placement = PlacementChoice.Periodic;
                        Choices.PeriodMinutes = int.Parse(text!, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "operations":
                        Choices.Placement = PlacementChoice.BeforeOperations;
                        Choices.OperationsText = text;
                        break;
                    default:
                        Choices.Placement = PlacementChoice.Startup;
                        break;
                }
                break;

            case "FailureBehaviour":
                Choices.Failure = option!.Id switch
                {
                    "continue" => FailureBehaviour.ShowMessageAndContinueWithoutProtectedFeatures,
                    "retry" => FailureBehaviour.AskToConnectKeyRetryThenExit,
                    "other" => FailureBehaviour.Other,
                    _ => FailureBehaviour.ShowMessageAndExit,
                };
                // Any other choice clears earlier "other" text.
                Choices.FailureOtherText = option.Id == "other" ? text : null;
                break;

            case "LogoutTiming":
                // The task comes from the question id, so LogoutTaskOf must match
                // LogoutQuestionId.
                Choices.Logout[LogoutTaskOf(question.Id)] = option!.Id switch
                {
                    "after-check" => LogoutTiming.RightAfterTheCheck,
                    "after-operation" => LogoutTiming.AfterEachProtectedOperation,
                    _ => LogoutTiming.AtApplicationExit,
                };
                break;

            case "VendorCode":
            {
                string path;
                bool isSample;
                if (option!.Id == BrowseVendorCodeId)
                {
                    // Surrounding quotes from a pasted path are removed, and a relative path is
                    // resolved against the current directory.
                    path = Path.GetFullPath(text!.Trim().Trim('"'));
                    isSample = false;
                }
                else
                {
                    // The option ids are only rebuilt when the question is shown, so an answer can arrive
                    // after the list was built again: recover it the same way.
                    if (!_vendorCodeOptions.ContainsKey(option.Id))
                    {
                        _ = VendorCodeQuestion();
                    }

                    (path, isSample) = _vendorCodeOptions[option.Id];
                }

                Choices.VendorCodeSource = path;
                Choices.VendorCodeIsSample = isSample;
                // A suffix belongs to a vendor code, so choosing another vendor code drops it.
                Choices.LibrarySuffix = null;
                Choices.DemoVendorCodeWarning = RequestEncryptsOrWritesMemory && IsDemoVendorCode(path, isSample) ? DemoVendorCodeEncryptionWarning : null;
                break;
            }

            case "UnencryptedData":
                Choices.Unencrypted = option!.Id switch
                {
                    "treat-invalid" => UnencryptedHandling.TreatAsInvalidAndUseDefaults,
                    "stop" => UnencryptedHandling.StopWhenFound,
                    _ => UnencryptedHandling.ReadOnceAndEncryptOnNextSave,
                };
                break;

            case "LibrarySuffix":
                Choices.LibrarySuffix = option!.Id;
                break;

            case "EncryptData":
                Choices.EncryptDataDescription = option!.RequiresFreeText ? text! : option.Label + " (" + option.Description + ")";
                // The short form lowercases the first letter, so "The settings that are saved…"
                // becomes "the settings that are saved…".
                Choices.EncryptDataShort = option.RequiresFreeText ? text! : char.ToLowerInvariant(option.Label[0]) + option.Label[1..];
                break;

            case "MemoryFile":
                Choices.MemoryFile = option!.Id;
                break;

            case "MemoryOffset":
                Choices.MemoryOffset = long.Parse(text!, System.Globalization.CultureInfo.InvariantCulture);
                break;

            case "MemoryLength":
                Choices.MemoryLength = long.Parse(text!, System.Globalization.CultureInfo.InvariantCulture);
                break;

            case "MemoryData":
                Choices.MemoryData = text;
                break;

            case "SessionReuse":
                Choices.ReuseSession = option!.Id == "reuse";
                break;

            case "SafetyStep":
                // Any option other than "commit" sets backup, and vice versa.
                _wantsBackup = option!.Id == "backup";
                _wantsCommit = option.Id == "commit";
                if (_wantsCommit == true)
                {
                    // The planned message of the snapshot commit.
                    Choices.Safety = Choices.Safety with { CommitMessage = CommitMessages.Build(_request.Tasks, _request.WantsDescriptiveCommitMessage) };
                }
                break;

            case "SafetyConflict":
            {
                // Every option other than "commit" counts as backup.
                var step = option!.Id is "commit" ? SafetyStep.Commit : SafetyStep.Backup;

                ApplyStep(step);
                if (_wantsCommit == true)
                {
                    Choices.Safety = Choices.Safety with { CommitMessage = CommitMessages.Build(_request.Tasks, _request.WantsDescriptiveCommitMessage) };
                }
                break;
            }

            case "NotARepository":
                if (option!.Id == "stop")
                {
                    StopReason = "You chose to stop because the folder is not a git repository. Nothing was changed.";
                }
                else
                {
                    // _wantsCommit stays true. The flag makes AddSafetyQuestions and Complete drop
                    // the commit.
                    _commitReplacedByBackup = true;
                    _wantsBackup = true;
                }
                break;

            case "GitCommit":
                if (option!.Id == "stop")
                {
                    StopReason = "You chose to stop instead of making a snapshot commit. Nothing was changed.";
                }
                else
                {
                    // The only place Commit is set. Complete keeps a commit only when this answer
                    // was given.
                    Choices.Safety = Choices.Safety with { Commit = true };
                }
                break;

            case "DirtyRepository":
                if (option!.Id == "stop")
                {
                    StopReason = "You chose to stop because the repository has uncommitted changes. Nothing was changed and no commit was made.";
                }
                else
                {
                    Choices.Safety = Choices.Safety with { IncludeUncommittedChanges = true };
                }
                break;

            case "CommitMessage":
                if (option!.Id == "custom")
                {
                    Choices.Safety = Choices.Safety with { CommitMessage = text };
                }
                break;

            case "BackupFolder":
                var target = option!.Id == "default" ? _settings.BackupRoot : text!;

                // The default folder from the settings is checked too. A refusal is returned, and
                // Record then withdraws the answer.
                var unusable = new AnswerValidation(AnswerValidationKind.FolderOutside, 0, long.MaxValue, SourceFolderPath: _inspection.SourceFolder).Check(target);
                if (unusable is not null)
                {
                    return option.Id == "default"
                        ? "The default backup folder is not usable here (" + unusable + ") Please choose another folder."
                        : unusable;
                }

                // Stored as a full path, so a relative answer no longer depends on the current
                // directory later.
                Choices.Safety = Choices.Safety with { Backup = true, BackupRoot = Path.GetFullPath(target) };
                break;

            case "Ambiguity":
                ApplyAmbiguity(question, option!);
                break;
        }

        return null;
    }

    private void ApplyAmbiguity(Question question, QuestionOption option)
    {
        if (option.Id == "stop")
        {
            StopReason = "You chose to stop. Nothing was changed.";
            return;
        }

        if (option.Id.StartsWith("entry:", StringComparison.Ordinal))
        {
            // The chosen entry point file is added to the files the assistant sees.
            AddExtraFile(option.Id["entry:".Length..]);
            return;
        }

        if (option.Id is "alongside" or "reuse")
        {
            // The files with the existing Sentinel GARRINO calls (outside an "garrino" folder) are added to the files
            // the AI sees; "Reuse and extend" also remembers them as reused Sentinel GARRINO code.
            foreach (var file in (_inspection.UnmanagedGarrinoUsage.Count > 0 ? _inspection.UnmanagedGarrinoUsage : _inspection.ExistingGarrinoUsage)
                .Select(l => l.RelativePath)
                .Where(p => !p.Split('/').Any(s => s.Equals("garrino", StringComparison.OrdinalIgnoreCase)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(3))
            {
                AddExtraFile(file);
                if (option.Id == "reuse" && !Choices.ReusedGarrinoFiles.Contains(file, StringComparer.OrdinalIgnoreCase))
                {
                    Choices.ReusedGarrinoFiles.Add(file);
                }
            }

            // Choosing "alongside" also sets this to false, which is what PromptInstructions
            // checks.
            Choices.ReuseExistingGarrinoCode = option.Id == "reuse";
        }
    }

    private void AddExtraFile(string path)
    {
        // Compared case-insensitively, so the same file in other casing is added once.
        if (!Choices.ExtraFiles.Contains(path, StringComparer.OrdinalIgnoreCase))
        {
            Choices.ExtraFiles.Add(path);
        }
    }

    /// <summary>Called by the wizard when all questions were asked, to fill in the final safety plan.</summary>
    internal void Complete()
    {
        var safety = Choices.Safety;
        // A replaced commit still plans a backup.
        var backup = _wantsBackup == true || _commitReplacedByBackup;
        // A commit needs the GitCommit answer; a commit that was only wanted is dropped.
        var commit = _wantsCommit == true && !_commitReplacedByBackup && safety.Commit;

        Choices.Safety = safety with
        {
            Backup = backup && safety.BackupRoot is not null,
            Commit = commit,
            CommitMessage = commit
                ? (safety.CommitMessage ?? CommitMessages.Build(_request.Tasks, _request.WantsDescriptiveCommitMessage))
                : null,
        };
    }
}
