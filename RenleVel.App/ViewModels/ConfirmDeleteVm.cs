using RenleVel.App.Infrastructure;

namespace RenleVel.App.ViewModels;

/// <summary>Asked while the integration is rolled back: whether the files it created go as well. Keeping
/// them is what Escape and closing answer.</summary>
public sealed class ConfirmDeleteVm : DialogVm
{
    public ConfirmDeleteVm(IReadOnlyList<string> files)
    {
        Title = "Delete the files the integration created?";
        Files = files;
        // Keep is the cancel button and Escape also returns false; only the Danger button deletes.
        Buttons.Add(Button("Keep them", false, isCancel: true));
        // The count is in the label, for example "Delete the 3 created files".
        Buttons.Add(Button(files.Count == 1 ? "Delete the created file" : "Delete the " + files.Count + " created files",
                           true, ActionKind.Danger));
    }

    public IReadOnlyList<string> Files { get; }

    public string Lead => "The changed files are restored. These files did not exist before the integration; they stay unless you delete them.";

    public override object EscapeResult => false;
}
