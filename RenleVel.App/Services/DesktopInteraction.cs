using System.Windows.Threading;
using RenleVel.App.ViewModels;
using RenleVel.Core.Building;
using RenleVel.Core.Workflow;

namespace RenleVel.App.Services;

/// <summary>
/// The engine's side of the window. The engine calls from its worker threads; every call is handed to the
/// window's thread. Notices do not wait; a question or decision waits for the page's answer, and Stop
/// (the run's token) gives up waiting.
/// </summary>
public sealed class DesktopInteraction(MainViewModel vm, Dispatcher dispatcher) : IVendorInteraction, IRollbackStateObserver
{
    /// <summary>
    /// Fire and forget: notices are queued in order on the window's thread and the engine thread
    /// does not wait.
    /// </summary>
    public void Say(string message) => dispatcher.InvokeAsync(() => vm.OnEngineSay(message));

    public void Progress(WorkflowState state, string message) => dispatcher.InvokeAsync(() => vm.OnEngineProgress(state, message));

    public void ReportProgress(ProgressDetail detail) => dispatcher.InvokeAsync(() => vm.OnProgressDetail(detail));

    public void Receipt(TransferReceipt receipt) => dispatcher.InvokeAsync(() => vm.OnReceipt(receipt));

    public void OnRollbackStateChanged(RollbackState state) => dispatcher.InvokeAsync(() => vm.OnRollbackState(state));

    public Task<IReadOnlyList<Answer>> AskAsync(IReadOnlyList<Question> questions, CancellationToken ct) =>
        WaitFor<IReadOnlyList<Answer>>(answered => vm.ShowQuestions(questions, answered), ct);

    public Task<bool> ConfirmDisclosureAsync(Disclosure disclosure, CancellationToken ct) =>
        WaitFor<bool>(decided => vm.ShowDisclosure(disclosure, decided), ct);

    public Task<PlanDecision> ReviewPlanAsync(PlanView plan, CancellationToken ct) =>
        WaitFor<PlanDecision>(decided => vm.ShowPlan(plan, decided), ct);

    public Task<BuildFailureChoice> OnBuildFailedAsync(BuildResult build, CancellationToken ct) =>
        WaitFor<BuildFailureChoice>(decided => vm.ShowBuildFailed(build, decided), ct);

    /// <summary>
    /// These three are answered by a dialog's return value through OnWindow, not by a page
    /// callback.
    /// </summary>
    public Task<BackendErrorChoice> OnBackendErrorAsync(BackendErrorInfo error, CancellationToken ct) =>
        OnWindow(() => vm.ShowBackendError(error));

    public Task<bool> ConfirmBuildOutputAsync(BuildOutputDisclosure disclosure, CancellationToken ct) =>
        OnWindow(() => vm.ConfirmBuildOutput(disclosure));

    public Task<bool> ConfirmDeleteCreatedFilesAsync(IReadOnlyList<string> createdFiles, CancellationToken ct) =>
        OnWindow(() => vm.ConfirmDeleteCreatedFiles(createdFiles));

    /// <summary>Asks in a dialog on the window's thread. The engine goes on on its own threads, never on the window's.</summary>
    private Task<T> OnWindow<T>(Func<T> ask)
    {
        // Continuations run asynchronously, so the engine never resumes inline on the window's
        // thread when the dialog returns.
        var answer = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        dispatcher.InvokeAsync(() =>
        {
            try
            {
                answer.TrySetResult(ask());
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A dialog that throws faults the engine's task instead of reaching the
                // dispatcher's handler.
                answer.TrySetException(ex);
            }
        });
        return answer.Task;
    }

    /// <summary>Shows a page on the window's thread and waits until it calls back, or until the run is stopped.</summary>
    private Task<T> WaitFor<T>(Action<Action<T>> show, CancellationToken ct)
    {
        var answer = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Stop cancels the wait even if the page never calls back; a later answer then finds the
        // task finished and is ignored.
        var registration = ct.Register(() => answer.TrySetCanceled(ct));
        // The registration is released once the task ends either way, so the token keeps no hold
        // on a finished wait.
        _ = answer.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        dispatcher.InvokeAsync(() =>
        {
            // A stop that came before the dispatcher got here shows no page at all; the task is
            // already cancelled.
            if (!ct.IsCancellationRequested)
            {
                // TrySetResult keeps only the first answer; a second callback from the page
                // changes nothing.
                show(result => answer.TrySetResult(result));
            }
        });
        return answer.Task;
    }
}
