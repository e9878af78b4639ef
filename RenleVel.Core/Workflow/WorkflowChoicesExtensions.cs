using RenleVel.Core.Inspection;
using RenleVel.Core.Safety;

namespace RenleVel.Core.Workflow;

/// <summary>
/// Only checks that a source was recorded; the file is not opened.
/// </summary>
internal static class WorkflowChoicesExtensions
{
    /// <summary>Did the person choose where the vendor code comes from?</summary>
    public static bool VendorCodeSourceChosen(this WorkflowChoices choices)
        => !string.IsNullOrEmpty(choices.VendorCodeSource);
}
