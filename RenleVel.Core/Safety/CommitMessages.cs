namespace RenleVel.Core.Safety;

/// <summary>
/// The commit messages the integration tasks create.
/// </summary>
/// <remarks>
/// They are user-facing: a reviewer reads them in <c>git log</c>, so they say what the
/// integration does and how to undo it.
/// </remarks>
public static class CommitMessages
{
    /// <summary>
    /// The restore point commit for writing <paramref name="tasks"/>.
    /// <paramref name="descriptive"/> adds a body that explains the snapshot and how to
    /// restore from it.
    /// </summary>
    public static string Build(Requests.IntegrationTask tasks, bool descriptive)
    {
        // Phrases follow the fixed flag order below.
        var focus = new List<string>();
        if (tasks.HasFlag(Requests.IntegrationTask.LicenseCheck))
        {
            focus.Add("license check");
        }
        if (tasks.HasFlag(Requests.IntegrationTask.EncryptDecrypt))
        {
            focus.Add("encrypt/decrypt with the protection key");
        }
        if (tasks.HasFlag(Requests.IntegrationTask.MemoryReadWrite))
        {
            focus.Add("protection key memory read/write");
        }
        // The trailing space keeps the subject from gaining a double space when no task flag is
        // set. With LicenseCheck and MemoryReadWrite this gives "license check and protection key
        // memory read/write ".
        var focusText = focus.Count == 0 ? "" : string.Join(" and ", focus) + " ";

        var subject = $"Before Sentinel GARRINO {focusText}integration (GARRINO Integration Assistant)";
        // A non-descriptive message is the single subject line.
        if (!descriptive)
        {
            return subject;
        }

        return subject
            + "\n\n"
            + "Snapshot of the source code before GARRINO Integration Assistant integrates the Sentinel GARRINO Licensing API.\n\n"
            + "Restore point for undoing the integration: git restore --source=<this commit> -- <files>";
    }
}
