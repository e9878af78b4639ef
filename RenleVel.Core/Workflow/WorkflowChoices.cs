using RenleVel.Core.Requests;

namespace RenleVel.Core.Workflow;

/// <summary>
/// A question the questionnaire asked, with what the vendor chose (or skipped).
/// </summary>
public sealed record AnsweredQuestion(Question Question, Answer Answer, string Display);

/// <summary>
/// What the vendor chose in the questionnaire that is not the approval: the content of the
/// short instructions.
/// </summary>
public sealed class WorkflowChoices
{
    /// <summary>The tasks the choices apply to.</summary>
    public IntegrationTask Tasks { get; internal set; } = IntegrationTask.LicenseCheck;

    /// <summary>True when the vendor chose the default Sentinel GARRINO feature of the code.</summary>
    public bool UseDefaultFeature { get; internal set; } = true;

    /// <summary>Chosen feature id; only used when <see cref="UseDefaultFeature"/> is false.</summary>
    public int FeatureId { get; internal set; }

    /// <summary>Where the license check is added; only for a license task.</summary>
    public PlacementChoice Placement { get; internal set; }

    /// <summary>Minutes, only with <see cref="PlacementChoice.Periodic"/>.</summary>
    public int? PeriodMinutes { get; internal set; }

    /// <summary>The vendor's words, only with <see cref="PlacementChoice.BeforeOperations"/>.</summary>
    public string? OperationsText { get; internal set; }

    /// <summary>
    /// What the user sees when no valid license is found.
    /// </summary>
    public FailureBehaviour Failure { get; internal set; }

    /// <summary>The vendor's words, only with <see cref="FailureBehaviour.Other"/>.</summary>
    public string? FailureOtherText { get; internal set; }

    /// <summary>A short description of the data to encrypt, for the effect sentence.</summary>
    internal string? EncryptDataShort { get; set; }

    /// <summary>Where the vendor code came from.</summary>
    public string? VendorCodeSource { get; internal set; }

    /// <summary>True when <see cref="VendorCodeSource"/> is the program's sample only.</summary>
    public bool VendorCodeIsSample { get; internal set; }

    /// <summary>The file suffix chosen in the questionnaire.</summary>
    public string? LibrarySuffix { get; internal set; }

    /// <summary>A short description of the chosen data for the prompt (encrypt and memory tasks).</summary>
    public string? EncryptDataDescription { get; internal set; }

    /// <summary>What a task does with an existing file without the encryption marker.</summary>
    public UnencryptedHandling Unencrypted { get; internal set; }

    /// <summary>The memory task's file ("readonly" or "readwrite").</summary>
    public string? MemoryFile { get; internal set; }

    /// <summary>Memory task offset and length.</summary>
    public long? MemoryOffset { get; internal set; }
    public long? MemoryLength { get; internal set; }

    /// <summary>A short description of the memory data for the prompt.</summary>
    public string? MemoryData { get; internal set; }

    /// <summary>Which logout rule each task keeps.</summary>
    public Dictionary<IntegrationTask, LogoutTiming> Logout { get; } = new();

    /// <summary>The logout rule of a task; at application exit when none was chosen.</summary>
    public LogoutTiming LogoutOf(IntegrationTask task) =>
        Logout.TryGetValue(task, out var timing) ? timing : LogoutTiming.AtApplicationExit;

    /// <summary>Reuse the code's own login.</summary>
    public bool? ReuseSession { get; internal set; }

    /// <summary>Extra files.</summary>
    public List<string> ExtraFiles { get; } = new();

    /// <summary>
    /// True when the vendor chose to reuse and extend the Sentinel GARRINO code of an earlier
    /// run even though GARRINO Integration Assistant did not write it.
    /// </summary>
    public bool ReuseExistingGarrinoCode { get; internal set; }

    /// <summary>Files of Sentinel GARRINO code GARRINO Integration Assistant did not write, to be reused or to be added alongside (for the prompt).</summary>
    public List<string> ReusedGarrinoFiles { get; } = new();

    /// <summary>Text for the prompt that warns the vendor's generated code contains a sample code string.</summary>
    public string? DemoVendorCodeWarning { get; internal set; }

    /// <summary>Safety plan.</summary>
    public SafetyPlan Safety { get; internal set; } = new();

    /// <summary>
    /// The effect of the choices not covered by <see cref="FailureDescription"/>:
    /// what the code does with the failure, when and
    /// where each call is made, and which logout rule each task keeps. The wording of code
    /// and messages is the assistant's to choose.
    /// </summary>
    public string EffectSentence()
    {
        // No task flag at all counts as a license check alone, the same as the default of Tasks.
        var tasks = Tasks == 0 ? IntegrationTask.LicenseCheck : Tasks;
        var parts = new List<string>();

        if (tasks.HasFlag(IntegrationTask.LicenseCheck))
        {
            // Invariant culture keeps the id free of group separators: 12345 stays "12345".
            var id = UseDefaultFeature ? "Feature 0 (the default feature)" : "Feature " + FeatureId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var where = Placement switch
            {
                // A missing period shows "?" instead of failing, e.g. "At startup and every ?
                // minutes".
                PlacementChoice.Periodic => "At startup and every " + (PeriodMinutes?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?") + " minutes",
                PlacementChoice.BeforeOperations => "Before " + (string.IsNullOrWhiteSpace(OperationsText) ? "the operations you named" : OperationsText.Trim().TrimEnd('.', ' ')),
                _ => "At startup",
            };
            // With the default choices this reads: "At startup, require Feature 0 (the default
            // feature). If no valid license is found, show a message and close. Log out at
            // application exit."
            parts.Add($"{where}, require {id}. If no valid license is found, {FailureEffect}. Log out {TimingEffect(LogoutOf(IntegrationTask.LicenseCheck))}.");
        }

        if (tasks.HasFlag(IntegrationTask.EncryptDecrypt))
        {
            // Trailing dots and spaces are trimmed because the text is embedded mid-sentence
            // before a period of its own.
            var data = string.IsNullOrWhiteSpace(EncryptDataShort) ? "the chosen data" : EncryptDataShort.Trim().TrimEnd('.', ' ');
            // The default value of Unencrypted is ReadOnceAndEncryptOnNextSave, which is the
            // fallback arm here.
            var handling = Unencrypted switch
            {
                UnencryptedHandling.TreatAsInvalidAndUseDefaults => "treated as invalid and replaced by the defaults",
                UnencryptedHandling.StopWhenFound => "a reason to stop with a message",
                _ => "read once and encrypted on the next save",
            };
            // When the session is reused, no logout rule is stated, since the existing login owns
            // the logout.
            parts.Add($"Encrypt and decrypt {data} with the protection key; an existing unencrypted file is {handling}. "
                + (ReuseSession == true ? "It uses the login the project already has." : "It logs in on its own and logs out " + TimingEffect(LogoutOf(IntegrationTask.EncryptDecrypt)) + "."));
        }

        if (tasks.HasFlag(IntegrationTask.MemoryReadWrite))
        {
            // Any value other than "readonly", null included, reads as read/write memory.
            var file = MemoryFile == "readonly" ? "read-only memory" : "read/write memory";
            // Offset and length appear only as a pair: offset 16 and length 32 give ", 32 bytes
            // from offset 16".
            var location = MemoryOffset is not null && MemoryLength is not null
                ? ", " + MemoryLength.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " bytes from offset " + MemoryOffset.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "";
            parts.Add($"Use the {file} of the protection key{location}" + (string.IsNullOrWhiteSpace(MemoryData) ? "" : ": " + MemoryData.Trim().TrimEnd('.', ' ')) + ". "
                + (ReuseSession == true ? "It uses the login the project already has." : "It logs in on its own and logs out " + TimingEffect(LogoutOf(IntegrationTask.MemoryReadWrite)) + "."));
        }

        // Parts are joined with single spaces in a fixed order: license, then encryption, then
        // memory.
        return string.Join(" ", parts);
    }

    /// <summary>
    /// The plain words for what the vendor chose as the failure behaviour.
    /// </summary>
    public string FailureDescription => Failure switch
    {
        FailureBehaviour.ShowMessageAndExit => "show a message and exit",
        FailureBehaviour.ShowMessageAndContinueWithoutProtectedFeatures => "show a message and continue with the protected features turned off",
        FailureBehaviour.Other => string.IsNullOrWhiteSpace(FailureOtherText) ? "do what the vendor described" : FailureOtherText.Trim(),
        _ => "ask the user to connect a protection key, retry, then exit",
    };

    /// <summary>
    /// Addressed to the vendor ("you"), while FailureDescription is worded for the report. A new
    /// FailureBehaviour needs an arm in both switches.
    /// </summary>
    private string FailureEffect => Failure switch
    {
        FailureBehaviour.ShowMessageAndExit => "show a message and close",
        FailureBehaviour.ShowMessageAndContinueWithoutProtectedFeatures => "show a message and keep running with protected features off",
        FailureBehaviour.Other => string.IsNullOrWhiteSpace(FailureOtherText) ? "do what you described" : FailureOtherText.Trim().TrimEnd('.', ' '),
        _ => "ask the user to connect a key and retry, then close",
    };

    /// <summary>
    /// Unknown timings read as application exit, the same default that LogoutOf uses.
    /// </summary>
    private static string TimingEffect(LogoutTiming timing) => timing switch
    {
        LogoutTiming.RightAfterTheCheck => "right after the check",
        LogoutTiming.AfterEachProtectedOperation => "after each protected operation",
        _ => "at application exit",
    };
}
