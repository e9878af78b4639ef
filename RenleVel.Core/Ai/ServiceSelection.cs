namespace RenleVel.Core.Ai;

/// <summary>One model a backend can be asked with, as the settings page shows it.</summary>
/// <param name="Id">What the backend is sent to select the model.</param>
/// <param name="DisplayName">What is shown for the model.</param>
/// <param name="Allowed">Whether it can be chosen. A blocked model appears too, but greyed.</param>
/// <param name="Reason">Why a blocked model cannot be chosen, in plain words - and never how to test the connection, which would read as "test again" for something a retry cannot fix.</param>
public sealed record BackendModelInfo(string Id, string DisplayName, bool Allowed, string Reason = "");

/// <summary>
/// Everything a backend's choice of model needs, in one shape - what Settings draws and what a send reads.
/// </summary>
/// <param name="Id">The <see cref="BackendCatalog"/> id this is about.</param>
/// <param name="DisplayName">The backend's name, as the assistant shows it.</param>
/// <param name="Address">Where the backend is pointed now, or <see langword="null"/> when there is nowhere to send.</param>
/// <param name="AddressProblem">Plain words set in place of the model list when there is no address to list from.</param>
/// <param name="DataPolicy">The data policy <see cref="BackendCatalog"/> records for the backend.</param>
/// <param name="SelectedModel">The chosen model - which the backend will actually be asked with, already resolved.</param>
/// <param name="AllowsAllModels">Whether <see cref="AllowedModels"/> is the backend's own list rather than a subset of its models.</param>
/// <param name="ModelsFromService">Whether the backend reported any models at all.</param>
/// <param name="AllowedModels">The models a send can name.</param>
/// <param name="BlockedModels">What the backend reported that is not allowed, kept in the backend's own order.</param>
/// <param name="PolicyProblem">Plain words set in place of the model list when there is a problem with the allowed models. Empty otherwise.</param>
public sealed record BackendInfo(
    string Id,
    string DisplayName,
    string? Address,
    string? AddressProblem,
    string DataPolicy,
    string SelectedModel,
    bool AllowsAllModels,
    bool ModelsFromService,
    IReadOnlyList<BackendModelInfo> AllowedModels,
    IReadOnlyList<BackendModelInfo> BlockedModels,
    string PolicyProblem)
{
    /// <summary>How many of the backend's models are off the list, so a filter that happens to name nothing the service reports says so instead of going quiet.</summary>
    public int HiddenModelCount { get; init; }

    /// <summary>Entries in the filter that are not allowed at all, and so can never be chosen no matter what the service reports. Empty unless set.</summary>
    public IReadOnlyList<string> FilterProblems { get; init; } = [];
}

/// <summary>The outcome of checking one AI backend address, shown in Settings.</summary>
/// <param name="Models">What the backend reported.</param>
/// <param name="ErrorKind">Which failure it was, so that one plain sentence can be attached instead of guessing from <paramref name="Message"/>. <see langword="null"/> when it succeeded.</param>
public sealed record ConnectionTestResult(
    bool Success,
    string BackendId,
    string DisplayName,
    string Message,
    IReadOnlyList<AiModelInfo> Models,
    AiErrorKind? ErrorKind = null);
