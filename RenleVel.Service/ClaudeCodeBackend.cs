// ClaudeCodeBackend.cs - Claude Code as an AI backend.
namespace RenleVel.Service;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenleVel.Core.Ai;

/// <summary>Lets the Claude Code conversation that started a run take the role the engine
/// would otherwise give to an AI backend: a plan could be written there, and fix proposals
/// asked for.</summary>
internal static class ClaudeCodeBackend
{
    public const string Id = "claude-code";
    public const string DisplayName = "Claude Code";
    public const string Model = "claude-code-session";
    public const string DataPolicy =
        "The plan is written by Claude, the AI model of this Claude Code session. " +
        "What the workflow would send to an AI model is given to Claude in this conversation, " +
        "so it is handled under the terms of the vendor's own Claude Code setup. " +
        "The vendor code is never included.";

    /// <summary>
    /// Allows every model of the claude-code backend; no other backend appears in this policy.
    /// </summary>
    public const string PolicyJson =
        "{\"formatVersion\":1,\"backends\":{\"claude-code\":{\"allowAllModels\":true}}}";

    /// <summary>A model policy that allows every model of this backend.</summary>
    public static ModelPolicy CreatePolicy() => ModelPolicy.Parse(PolicyJson);
}

/// <summary>A small provider that hands each request to the callback it was given. It never
/// decides about a file: a reply it carries is still checked by the same plan check
/// and the same plan cross-check as any AI reply.</summary>
internal sealed class ClaudeCodeProvider : IAiProvider
{
    readonly Func<AiRequest, CancellationToken, Task<AiReply>> _send;

    public ClaudeCodeProvider(Func<AiRequest, CancellationToken, Task<AiReply>> send) => _send = send;
    public string BackendId => ClaudeCodeBackend.Id;
    public string DisplayName => ClaudeCodeBackend.DisplayName;

    /// <summary>
    /// Always one fixed model, matching the Model constant.
    /// </summary>
    public Task<IReadOnlyList<AiModelInfo>> ListModelsAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<AiModelInfo>>(
            new[] { new AiModelInfo(ClaudeCodeBackend.Model, "Claude in Claude Code", true) });
    /// <summary>
    /// Passes the request and the cancellation token straight to the callback, with no checks of
    /// its own.
    /// </summary>
    public Task<AiReply> SendAsync(AiRequest request, CancellationToken ct) => _send(request, ct);
}

internal sealed class ClaudeCodeRegistry : IAiProviderRegistry
{
    readonly IAiProvider _provider;
    readonly AiBackendDescriptor[] _descriptors;

    public ClaudeCodeRegistry(IAiProvider provider)
    {
        _provider = provider;
        // Only one backend is ever listed, and its data policy text travels with it.
        _descriptors = new[]
        {
            new AiBackendDescriptor(
                ClaudeCodeBackend.Id, ClaudeCodeBackend.DisplayName, ClaudeCodeBackend.DataPolicy),
        };
    }

    public IReadOnlyList<AiBackendDescriptor> Backends => _descriptors;

    /// <summary>
    /// The id is trimmed and compared ignoring case, so " Claude-Code " matches. Every match
    /// returns the same provider instance; any other id, null included, throws.
    /// </summary>
    public IAiProvider Create(string backendId)
        => string.Equals(backendId?.Trim(), ClaudeCodeBackend.Id, StringComparison.OrdinalIgnoreCase)
            ? _provider
            : throw new AiProviderException(
                backendId ?? "", AiErrorKind.None,
                "The AI backend '" + backendId + "' is not available here.");
}

/// <summary>Credentials mean keys the service keeps for a backend. Claude Code needs none.</summary>
internal sealed class NoCredentials : Core.Settings.ICredentialStore
{
    public string? GetSecret(string backendId) => null;
    /// <summary>
    /// The secret is dropped, so a later GetSecret still returns null.
    /// </summary>
    public void SetSecret(string backendId, string secret) { }
}
