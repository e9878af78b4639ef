using System.Linq;
using RenleVel.App.Infrastructure;
using RenleVel.App.Services;
using RenleVel.Core.Garrino;
using RenleVel.Core.Settings;
using RenleVel.Core.Workflow;

namespace RenleVel.App.ViewModels;

/// <summary>
/// Settings: one tab for the Synapse backend, one for the OpenCode Go backend, one for the GARRINO
/// install. Nothing is saved until Save; closing without saving re-reads the settings.
/// </summary>
public sealed class SettingsVm : DialogVm
{
    private readonly AppServices _services;

    public SettingsVm(AppServices services)
    {
        _services = services;
        Title = "Settings";
        DialogWidth = 800;

        // The flag here differs between the two tabs and is passed through unchanged.
        Synapse = new BackendTabVm(services, "synapse", "Synapse", true,
            "Token");
        OpenCode = new BackendTabVm(services, "opencode-go", "OpenCode Go", false, "API key");
        Garrino = new GarrinoTabVm(services);

        Buttons.Add(new DialogButtonVm("Cancel", new RelayCommand(Cancel), ActionKind.Normal, isCancel: true));
        Buttons.Add(new DialogButtonVm("Save", new RelayCommand(Save), ActionKind.Primary));

        // Load the models each server offers and look for the build tools without waiting for
        // them, so this window opens at once.
        _ = Synapse.LoadModelsFromServiceAsync();
        _ = OpenCode.LoadModelsFromServiceAsync();
        _ = Garrino.LoadToolsAsync();
    }

    public BackendTabVm Synapse { get; }
    public BackendTabVm OpenCode { get; }
    public GarrinoTabVm Garrino { get; }

    private int _tab;
    public int SelectedTab { get => _tab; set => Set(ref _tab, value); }

    public string Lead =>
        "Connection details and defaults for new requests. Choose the backend and model for the " +
        "next request in the prompt bar.";

    /// <summary>
    /// Escape ends with false, which WindowClosing treats as unsaved, so it reloads.
    /// </summary>
    public override object? EscapeResult => false;

    public override void WindowClosing()
    {
        // Closing without saving re-reads the settings, so no unsaved change survives.
        if (Result is not bool saved || !saved)
        {
            // A null or non-bool result also counts as unsaved.
            _services.Settings.Reload();
        }
    }

    private void Cancel() => Finish(false);

    private void Save()
    {
        // Apply each tab's fields, checking its key, before the selection below is checked.
        foreach (var tab in new[] { Synapse, OpenCode })
        {
            tab.Error = "";
            tab.ApplyFields(storeSecret: true);
        }
        // Fields are applied to the in-memory settings before any model check. If Save returns
        // early, they stay applied until a later Save or the reload on close.
        Garrino.ApplyTo(_services.Settings);

        // The model chosen in each tab becomes that backend's default for the next request.
        foreach (var tab in new[] { Synapse, OpenCode })
        {
            // A blank model leaves that backend's default as it is.
            if (tab.Model.Trim().Length == 0)
            {
                continue;
            }

            _services.Selection.TrySelectModel(tab.Id, tab.Model.Trim(), out var problem);
            if (problem is not null)
            {
                tab.Error = "The default model was not saved: " + problem;
                // Tab indexes follow the order of the tabs: 0 is Synapse and 1 is OpenCode.
                SelectedTab = ReferenceEquals(tab, Synapse) ? 0 : 1;
                return;
            }
        }

        var active = _services.Selection.ActiveBackendId();
        // If both tabs ask to be the default and neither is active, Synapse wins because it comes
        // first.
        var wanted = new[] { Synapse, OpenCode }.FirstOrDefault(t =>
            t.MakeDefault && !string.Equals(t.Id, active, System.StringComparison.OrdinalIgnoreCase));
        if (wanted is not null)
        {
            _services.Selection.SetActive(_services.Settings, wanted.Id);
        }

        // Only IO and access errors are caught. Any other exception propagates out of Save.
        try
        {
            _services.Settings.Save();
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // A refused write keeps the window open and says why.
            Synapse.Error = "The settings could not be saved: " + ex.Message;
            // The write error is shown on the Synapse tab whichever tab was open.
            SelectedTab = 0;
            return;
        }

        // This is reached only after a successful write, so closing will not reload the settings.
        Finish(true);
    }
}

/// <summary>A row of label and value on a review card.</summary>
public sealed record KeyValueVm(string Label, string Value, bool Mono = false);
