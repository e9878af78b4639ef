using System.Collections.ObjectModel;
using RenleVel.Core.Ai;
using RenleVel.Core.Settings;
using RenleVel.App.Infrastructure;
using RenleVel.App.Services;

namespace RenleVel.App.ViewModels;

/// <summary>
/// One backend's page in the settings window: its location, its credential, and the models it offers.
/// The page asks the service what it offers and shows which of those models the policy allows and which it blocks.
/// </summary>
public sealed class BackendTabVm : ObservableObject
{
    private readonly AppServices _services;

    private string _baseUrl;
    private string _noProxy;
    private string _token = "";
    private bool _removeToken;
    private string _testResult = "";
    private string _error = "";
    private string _model;
    private bool _makeDefault;
    private bool _testOk;
    private bool _testing;
    private bool _tokenStored;
    private string _modelsNote = "Asking the service for its models…";
    private BackendInfo _unfiltered;
    private string _modelFiltersText = "";
    private bool _latestOnly = true;
    private string _filterProblem = "";

    /// <summary>The models this application offers, after the filters.</summary>
    public ObservableCollection<ModelRowVm> Models { get; } = new();

    /// <summary>The IDs the application allows, for the Model dropdown.</summary>
    public ObservableCollection<string> AllowedModelIds { get; } = new();

    public BackendTabVm(AppServices services, string id, string displayName, bool hasNoProxy, string secretLabel)
    {
        _services = services;
        Id = id;
        DisplayName = displayName;
        HasNoProxy = hasNoProxy;
        SecretLabel = secretLabel;

        var settings = services.Settings;
        // Only "synapse" is told apart; every other id reads and writes the OpenCodeGo fields.
        _baseUrl = id == "synapse" ? settings.SynapseBaseUrl : settings.OpenCodeGoBaseUrl;
        _noProxy = id == "synapse" ? settings.SynapseNoProxyHosts : "";
        // Empty when the workflow does not list this backend.
        _model = services.Workflow.DescribeBackends(false).FirstOrDefault(b => b.Id == id)?.SelectedModel ?? "";
        // Only synapse loads stored filters; other backends keep an empty box and LatestOnly true.
        if (HasModelFilters)
        {
            _modelFiltersText = string.Join(Environment.NewLine, settings.SynapseModelFilters);
            _latestOnly = settings.SynapseLatestModelsOnly;
        }
        // The default check ignores the case of the id.
        _makeDefault = string.Equals(services.Selection.ActiveBackendId(), id, StringComparison.OrdinalIgnoreCase);
        try
        {
            // A store that cannot be read counts as nothing stored, so the page still opens.
            _tokenStored = !string.IsNullOrEmpty(services.Credentials.GetSecret(id));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _tokenStored = false;
        }

        TestCommand = new AsyncRelayCommand(TestAsync);
        // Shows the current list at once; LoadModelsFromServiceAsync may replace it later. A
        // backend missing from the list passes null, which leaves the lists empty.
        ShowModels(services.Workflow.DescribeBackends(false).FirstOrDefault(b => b.Id == id));
    }

    /// <summary>Whether this backend lets the user filter which of the service's models are offered.</summary>
    public bool HasModelFilters => Id == "synapse";

    /// <summary>The patterns box, one pattern per line. Changing it shows the new list.</summary>
    public string ModelFiltersText
    {
        get => _modelFiltersText;
        set
        {
            // Every edit of the box renders the lists again.
            if (Set(ref _modelFiltersText, value))
            {
                RenderModels();
            }
        }
    }

    /// <summary>The Only most recent version box. Changing it shows the new list.</summary>
    public bool LatestOnly
    {
        get => _latestOnly;
        set
        {
            if (Set(ref _latestOnly, value))
            {
                RenderModels();
            }
        }
    }

    /// <summary>Patterns the filter could not use, or empty when it used them all.</summary>
    public string FilterProblem
    {
        get => _filterProblem;
        private set { if (Set(ref _filterProblem, value)) { Raise(nameof(HasFilterProblem)); } }
    }

    public bool HasFilterProblem => _filterProblem.Length > 0;

    /// <summary>What the filter box accepts, shown under it.</summary>
    public string FilterHelp =>
        "One line per filter. A filter is a wildcard (* any characters, ? one character) or re: followed by a " +
        "regular expression, such as re:^gpt-\\d(?:\\.\\d)?-.+$. Separate several patterns on one line with commas, for " +
        "example claude*, gemini-4*. Lines starting with re: are not split, so a regular expression can contain commas. " +
        "Start a line with ! to hide models instead, for example !fable, pro, mini: a hidden model has that word in its " +
        "ID (words are separated by dashes, so mini hides gpt-5-mini but not gemini-4-neon; use mini* or re: for other " +
        "matches). Filters ignore case. Without a ! line a model is listed when its whole ID matches a filter " +
        "(no filter lists every model); hiding wins. The filters only narrow the lists; a model ID typed above is still used.";

    public string Id { get; }
    public string DisplayName { get; }
    public bool HasNoProxy { get; }
    public string SecretLabel { get; }

    public string BaseUrl { get => _baseUrl; set => Set(ref _baseUrl, value); }
    public string NoProxy { get => _noProxy; set => Set(ref _noProxy, value); }

    /// <summary>
    /// TokenStatus reads Token, so it is raised with it.
    /// </summary>
    public string Token { get => _token; set { if (Set(ref _token, value)) { Raise(nameof(TokenStatus)); } } }
    public bool RemoveToken { get => _removeToken; set => Set(ref _removeToken, value); }

    /// <summary>
    /// Has no setter; ApplyFields raises it by hand after changing the stored state.
    /// </summary>
    public bool TokenStored => _tokenStored;

    /// <summary>What the token box says about whether a value is already stored.</summary>
    public string TokenStatus => Token.Length > 0
        ? "The new value is encrypted for your Windows account when you save or test. It is never written to logs."
        : (_tokenStored
            ? "A value is stored, encrypted for your Windows account. Leave the box empty to keep it. It is never written to logs."
            : "Nothing is stored yet. The value is encrypted for your Windows account and never written to logs.");

    /// <summary>The model to send.</summary>
    public string Model { get => _model; set => Set(ref _model, value); }

    public bool MakeDefault { get => _makeDefault; set => Set(ref _makeDefault, value); }

    /// <summary>Where the model list came from: the service, or the policy file.</summary>
    public string ModelsNote { get => _modelsNote; private set => Set(ref _modelsNote, value); }

    public string TestResult { get => _testResult; private set { if (Set(ref _testResult, value)) { Raise(nameof(HasTestResult)); } } }
    public bool HasTestResult => _testResult.Length > 0;
    public bool TestOk { get => _testOk; private set => Set(ref _testOk, value); }
    /// <summary>
    /// Not raised by the TestOk setter, so TestAsync raises it after setting TestOk.
    /// </summary>
    public string TestSymbol => _testOk ? "✓ " : "✕ ";

    public string Error { get => _error; set { if (Set(ref _error, value)) { Raise(nameof(HasError)); } } }
    public bool HasError => _error.Length > 0;

    public string TestButtonText => "Test the " + DisplayName + " connection";
    public System.Windows.Input.ICommand TestCommand { get; }

    public bool IsTesting { get => _testing; private set => Set(ref _testing, value); }

    /// <summary>Writes this tab to the settings object; the secret too when asked.</summary>
    public void ApplyFields(bool storeSecret)
    {
        var settings = _services.Settings;
        if (Id == "synapse")
        {
            // Synapse also stores its proxy exceptions and model filters; the other backend has
            // only its address.
            settings.SynapseBaseUrl = BaseUrl.Trim();
            settings.SynapseNoProxyHosts = NoProxy.Trim();
            settings.SynapseModelFilters = ModelListFilter.SplitLines(ModelFiltersText);
            settings.SynapseLatestModelsOnly = LatestOnly;
        }
        else
        {
            settings.OpenCodeGoBaseUrl = BaseUrl.Trim();
        }

        if (storeSecret)
        {
            // Removing wins: with a typed token and RemoveToken both set, the stored value is
            // removed and the typed one dropped.
            if (RemoveToken)
            {
                _services.Credentials.SetSecret(Id, null);
                _tokenStored = false;
            }
            else if (Token.Length > 0)
            {
                _services.Credentials.SetSecret(Id, Token);
                _tokenStored = true;
            }
            // Cleared after every store, so a typed secret does not stay in the box or the view
            // model.
            Token = "";
            RemoveToken = false;
            Raise(nameof(TokenStored));
            Raise(nameof(TokenStatus));
        }
    }

    private async Task TestAsync()
    {
        IsTesting = true;
        TestResult = "Testing…";
        TestOk = true;
        try
        {
            // Test what is on the screen: the box is what the reader meant, whether or not it has
            // been saved yet. The secret is stored first only when one is being given, so that
            // background work can read it later.
            ApplyFields(Token.Length > 0 || RemoveToken);
            var result = await _services.Workflow.TestConnectionAsync(Id);
            TestOk = result.Success;
            TestResult = result.Message;
            Raise(nameof(TestSymbol));

            // The service has just been asked, so now the page can show the models it really offers.
            var info = await _services.Workflow.DescribeBackendAsync(Id);
            // Asked even when the test failed; an error here is shown as the test result instead.
            ShowModels(info);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            TestOk = false;
            TestResult = ex.Message;
            Raise(nameof(TestSymbol));
        }
        finally { IsTesting = false; }
    }

    /// <summary>On opening the page, ask the service which models are offered. Errors leave the policy list shown.</summary>
    public async Task LoadModelsFromServiceAsync()
    {
        try
        {
            var info = await _services.Workflow.DescribeBackendAsync(Id);
            ShowModels(info);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ModelsNote = "The models of the service could not be read; the list below comes from the model policy file.";
        }
    }

    private void ShowModels(BackendInfo info)
    {
        _unfiltered = info;
        RenderModels();
    }

    /// <summary>The models the application offers out of the ones it was given, after the filters.</summary>
    private void RenderModels()
    {
        // Both lists are cleared and filled again on every call, and FilterProblem is reset before
        // the filter sets it.
        var info = _unfiltered;
        Models.Clear();
        AllowedModelIds.Clear();
        FilterProblem = "";
        if (info is null)
        {
            return;
        }

        IReadOnlyList<BackendModelInfo> allowed = info.AllowedModels;
        IReadOnlyList<BackendModelInfo> blocked = info.BlockedModels;
        // Example: 10 allowed and 4 blocked, with 7 and 2 left after filtering, gives 5 hidden.
        int filteredOut = 0;
        if (HasModelFilters)
        {
            // Only synapse is filtered; other backends show both lists as given.
            var filter = ModelListFilter.Create(ModelListFilter.SplitLines(_modelFiltersText), _latestOnly);
            FilterProblem = filter.Problems.Count == 0 ? "" : "Not used: " + string.Join(" ", filter.Problems);
            allowed = filter.Apply(info.AllowedModels, m => m.Id);
            // The same filter runs on blocked models, so they can be hidden too.
            blocked = filter.Apply(info.BlockedModels, m => m.Id);
            filteredOut = info.AllowedModels.Count + info.BlockedModels.Count - allowed.Count - blocked.Count;
        }

        foreach (var m in allowed)
        {
            Models.Add(new ModelRowVm(m.Id, true, ""));
            // Only allowed models go into the dropdown; blocked ones appear only as rows with a
            // reason.
            AllowedModelIds.Add(m.Id);
        }
        foreach (var m in blocked)
        {
            // A blocked model without a reason gets a general text.
            Models.Add(new ModelRowVm(m.Id, false, m.Reason ?? "This model can't be used."));
        }

        // Models.Count is taken after filtering, so the "allows every model" text also shows when
        // the filters hide every model.
        ModelsNote = (info.ModelsFromService
                         ? "The list comes from the service, checked against the model policy."
                         : info.AllowsAllModels && Models.Count == 0
                             ? "The model policy allows every model of " + DisplayName + ", so the policy file lists none. Save a token and test the connection to see the models the service offers, or type a model ID above."
                             : "The list comes from the model policy file (model-policy.json next to the application). Test the connection to see the models of the service.")
                     + (filteredOut > 0 ? $" {filteredOut} {(filteredOut == 1 ? "model is" : "models are")} hidden by the filters." : "")
                     + (info.PolicyProblem is null ? "" : " Problem: " + info.PolicyProblem);

        // Keep a sensible default: if no model is stored, pick the first offered one.
        if (_model.Length == 0 && AllowedModelIds.Count > 0)
        {
            // A model already set is never replaced here, even when the filters now hide it.
            Model = AllowedModelIds[0];
        }
    }
}

/// <summary>One model row as the page shows it.</summary>
public sealed record ModelRowVm(string Id, bool Allowed, string Reason)
{
    /// <summary>
    /// Texts for the row's state and, for a blocked model only, its reason.
    /// </summary>
    public string StateText => Allowed ? "✓ Allowed" : "✕ Blocked";
    public string ReasonText => Allowed ? "" : "Blocked: " + Reason;
}

/// <summary>One language binding and its state, as the page shows it.</summary>
public sealed record GarrinoBindingVm(string Language, string State, bool Ok);

/// <summary>One pinned program as it appears on the settings window.</summary>
public sealed record ToolRowVm(string Name, string Where, bool Found);
