namespace RenleVel.Core.Workflow;

/// <summary>Where a run stands. Stored as text by hosts, so names matter more than numbers.</summary>
public enum WorkflowState
{
    ResolvingProject,
    Received,
    Understood,
    Clarifying,
    Inspected,
    Disclosure,
    Planning,
    AwaitingApproval,
    SafetyStep,
    Applying,
    Verifying,
    /// <summary>
    /// Shown while a stop of the build is handled. The run continues afterwards, so this is not a
    /// final state.
    /// </summary>
    BuildStopped,
    RollingBack,
    Reporting,
    /// <summary>
    /// Completed through Failed are the states a run can end in; Finish reports one of them.
    /// </summary>
    Completed,
    Declined,
    Unsupported,
    Cancelled,
    Failed,
}

/// <summary>What a <see cref="ProgressDetail"/> reports on.</summary>
public enum ProgressPhase
{
    AiRequest,
    BackupPreflight,
    BackupCopying,
    BackupVerifying,
    BackupVerified,
    Applying,
    Applied,
    Building,
    Testing,
    BuildProgress,
    BuildStepStarted,
    AgentEnded,
}

/// <summary>What kind of content one disclosed item is.</summary>
public enum DisclosedFileKind
{
    VendorSource,
    Answers,
    ProjectSummary,
    KitSample,
    KitReference,
    GarrinoSampleExcerpt,
    GarrinoApiPage,
}

/// <summary>What a rollback does with one file.</summary>
public enum RollbackFileAction
{
    /// <summary>
    /// Restore returns the file to the safety copy. KeepChangedAfterwards leaves the user's edit.
    /// Created marks a file the user may choose to delete.
    /// </summary>
    Restore,
    KeepChangedAfterwards,
    Created,
}

/// <summary>When the integrated code logs out of the protection key.</summary>
public enum LogoutTiming
{
    /// <summary>
    /// The first member is what LogoutOf returns for a task with no choice.
    /// </summary>
    AtApplicationExit,
    RightAfterTheCheck,
    AfterEachProtectedOperation,
}

/// <summary>Why a request went to the AI.</summary>
public enum TransferPurpose
{
    Plan,
    ChangeRequest,
    FixRequest,
}

/// <summary>Where the licence check runs.</summary>
public enum PlacementChoice
{
    /// <summary>
    /// Startup is the zero value, so it is the default of WorkflowChoices.Placement.
    /// </summary>
    Startup,
    Periodic,
    BeforeOperations,
}

/// <summary>What the protected application does when the check fails.</summary>
public enum FailureBehaviour
{
    /// <summary>
    /// ShowMessageAndExit is the zero value and therefore the default of WorkflowChoices.Failure.
    /// AskToConnectKeyRetryThenExit is worded only by the fallback arms of the wording switches.
    /// </summary>
    ShowMessageAndExit,
    ShowMessageAndContinueWithoutProtectedFeatures,
    AskToConnectKeyRetryThenExit,
    Other,
}

/// <summary>What the protected application does with data it finds unencrypted.</summary>
public enum UnencryptedHandling
{
    /// <summary>
    /// The zero value, so it is the default of WorkflowChoices.Unencrypted.
    /// </summary>
    ReadOnceAndEncryptOnNextSave,
    TreatAsInvalidAndUseDefaults,
    StopWhenFound,
}

/// <summary>What a shown plan is for.</summary>
public enum PlanKind
{
    Integration,
    BuildFix,
}

/// <summary>The user's decision on a plan.</summary>
public enum PlanDecisionKind
{
    Approve,
    Reject,
    RequestChanges,
}

/// <summary>The user's choice after an AI backend error.</summary>
public enum BackendErrorChoiceKind
{
    Retry,
    Cancel,
    Switch,
    ChangeModel,
}

/// <summary>The user's choice after a failed build.</summary>
public enum BuildFailureChoice
{
    ProposeFix,
    BuildAgain,
    Rollback,
    KeepAsIs,
}

/// <summary>Which safety step a host prefers before files are written.</summary>
public enum SafetyPreference
{
    /// <summary>
    /// ChooseEachTime is the default in RunPreferences.
    /// </summary>
    ChooseEachTime,
    Backup,
    Commit,
}

/// <summary>How an answer is checked.</summary>
public enum AnswerValidationKind
{
    NonEmpty,
    Integer,
    AbsoluteFolder,
    FolderOutside,
    VendorCodeFile,
}
