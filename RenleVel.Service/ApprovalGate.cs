// ApprovalGate.cs - lets HTTP routes from another thread reach the live run.
namespace RenleVel.Service;

using System;
using System.Collections.Concurrent;
using RenleVel.Core.Workflow;

/// <summary>Runs are in-process; a route may arrive on another thread, and a decision must
/// wake the worker that holds the session.</summary>
internal static class ApprovalGate
{
    /// <summary>
    /// Keys ignore case, so run ids that differ only in letter case reach the same session.
    /// </summary>
    static readonly ConcurrentDictionary<string, RunSession> Live = new ConcurrentDictionary<string, RunSession>(StringComparer.OrdinalIgnoreCase);
    internal static void Register(RunSession session) => Live[session.RunId] = session;
    /// <summary>
    /// Removes the entry only while it still maps to this session, so a newer session registered
    /// under the same run id stays live.
    /// </summary>
    internal static void Unregister(RunSession session) => Live.TryRemove(new System.Collections.Generic.KeyValuePair<string, RunSession>(session.RunId, session));

    internal static DecisionResult Decide(string runId, string planId, PlanDecision decision)
    {
        ArgumentNullException.ThrowIfNull(decision);
        if (string.IsNullOrWhiteSpace(runId) || !Live.TryGetValue(runId, out var session))
        {
            return DecisionResult.UnknownRun;
        }
        return session.TryDecide(planId, decision);
    }

    internal static PlanView? PendingPlan(string runId)
    {
        // The dictionary throws on a null key, so a null id is looked up as an empty key and
        // yields null.
        if (!Live.TryGetValue(runId ?? "", out var session))
        {
            return null;
        }
        return session.PendingPlanView(out _);
    }
}
