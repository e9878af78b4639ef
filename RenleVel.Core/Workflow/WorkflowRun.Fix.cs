using RenleVel.Core.Ai;
using RenleVel.Core.Building;
using RenleVel.Core.Planning;

namespace RenleVel.Core.Workflow;

internal sealed partial class WorkflowRun
{
    /// <summary>One repair round after a failed build: asks before the output is sent, asks the AI for a fix,
    /// lets the user review it and applies it. True when a fix was applied; sets <see cref="_fixSendDeclined"/> on refusal.</summary>
    private async Task<bool> FixRoundAsync(BuildResult build)
    {
        // Each round starts from LoadSharedFiles again. With no readable file left, that call ends
        // the run.
        Progress(WorkflowState.Planning, "Asking the AI for a fix of the build.");

        // The shared files as the integration left them, and the files the AI plan created, which the fix may have to change.
        // Files that hold the vendor code are never sent.
        LoadSharedFiles();
        // The files the AI plan created are added so the repair can change them.
        foreach (var created in _applied?.Applied ?? Array.Empty<AppliedFile>())
        {
            string key = ChangeSet.NormalizeRelativePath(created.RelativePath);
            // Skipped: files not created by the run, files holding the vendor code, files the kit
            // wrote or not recorded at all, and files already shared.
            if (!created.Created || _secretFiles.Contains(key)
                || !_fileInfo.TryGetValue(key, out var info) || info.Origin != EditOrigin.Ai
                || _sharedFiles.Any(f => string.Equals(ChangeSet.NormalizeRelativePath(f.RelativePath), key, StringComparison.OrdinalIgnoreCase)))
                continue;
            // Normalized keys may hold backslashes; they are turned into the platform separator
            // before the file is read.
            string full = Path.Combine(SourceFolder, key.Replace('\\', Path.DirectorySeparatorChar));
            // A file that cannot be decoded as text is left out without a message.
            if (File.Exists(full) && DecodedText.TryDecode(File.ReadAllBytes(full))?.Text is { } text)
                _sharedFiles.Add(new PromptFile(created.RelativePath, text));
        }

        // Already redacted, and cut to the last BuildOutputCharsForAi characters.
        string output = FailedOutput(build);
        var prompt = _prompts.BuildFix(MakeInput(_sharedFiles), output, _firstPlan?.Summary ?? "");
        if (!prompt.Ok)
        {
            Say(prompt.Problem + " No fix was asked for.");
            return false;
        }

        var files = _sharedFiles.Select(f => f.RelativePath).ToList();
        var backend = _active!;
        // The user sees the exact output, the backend and the file list before anything is sent.
        // _fixRoundsDone names the round in the dialog.
        bool send = await _ui.ConfirmBuildOutputAsync(new BuildOutputDisclosure(output, backend.Id, backend.DisplayName,
            backend.Model, AddressOf(backend.Id), files, _fixRoundsDone), _ct).ConfigureAwait(false);
        Log("disclosure", new { purpose = "fix", backend = backend.Id, model = backend.Model, files, characters = output.Length, confirmed = send });
        if (!send)
        {
            _fixSendDeclined = true;
            Say($"Understood. The build output was not sent to {backend.DisplayName}. The files stay as they are; you can still roll back.");
            return false;
        }

        var context = MakeContext(files, prompt.Citations);
        var conversation = new List<AiMessage> { new(AiRole.User, prompt.UserMessage) };
        var sentItems = files.Concat(prompt.Citations).ToList();
        var bundle = await RequestPlanAsync(prompt.SystemPrompt, conversation, context, Array.Empty<FileEdit>(), Array.Empty<string>(),
            new CallInfo("fix", files, sentItems, TransferPurpose.FixRequest), false).ConfigureAwait(false);
        if (bundle is null)
            return false;

        // Change requests extend the same conversation, so the AI sees the earlier proposal
        // together with the remark.
        bundle = await ReviewLoopAsync(bundle, PlanKind.BuildFix, async text =>
        {
            var more = _prompts.BuildChangeRequestMessage(text);
            if (!more.Ok)
            {
                Say(more.Problem);
                // Returning null ends the review as not approved. It ends only this round, not the
                // run.
                return null;
            }
            conversation.Add(new AiMessage(AiRole.User, more.UserMessage));
            return await RequestPlanAsync(prompt.SystemPrompt, conversation, context, Array.Empty<FileEdit>(), Array.Empty<string>(),
                new CallInfo("fix-changes", files, sentItems, TransferPurpose.ChangeRequest), false).ConfigureAwait(false);
        }).ConfigureAwait(false);
        if (bundle is null)
        {
            Say("The fix was not approved, so nothing more was changed. You can still roll back.");
            return false;
        }

        ApplyResult result = await ApplyBundleAsync(bundle).ConfigureAwait(false);
        // ApplyBundleAsync returns null both when nothing was written and when a partial write was
        // undone. Only the second case ends the run.
        if (result is null && _rolledBack)
            throw End(WorkflowState.Failed); // a fix written only in part undid the whole integration: nothing is left to build or fix
        if (result is null)
            return false;
        Say("I changed " + Plural(result.Applied.Count, "file", "files") + " to fix the build.");
        return true;
    }
}
