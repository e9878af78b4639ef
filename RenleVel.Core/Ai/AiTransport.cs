using System.Net.Http.Headers;
using System.Text.Json;

namespace RenleVel.Core.Ai;

/// <summary>
/// Every failure of a provider call is thrown as this exception. Kind decides whether the call is
/// retried.
/// </summary>
public sealed class AiProviderException : Exception
{
	public AiProviderException(
		string backendId,
		AiErrorKind kind,
		string message,
		int? httpStatus = null,
		string? requestId = null,
		TimeSpan? retryAfter = null,
		Exception? innerException = null)
		: base(message, innerException)
	{
		BackendId = backendId;
		Kind = kind;
		HttpStatus = httpStatus;
		RequestId = requestId;
		RetryAfter = retryAfter;
	}

	public string BackendId { get; }

	public AiErrorKind Kind { get; }

	public int? HttpStatus { get; }

	public string? RequestId { get; }

	/// <summary>The wait the server asked for. The caller caps it before using it.</summary>
	public TimeSpan? RetryAfter { get; }

	/// <summary>Whether it is a usage-limit error.</summary>
	public bool IsLimit => Kind is AiErrorKind.QuotaExceeded or AiErrorKind.RateLimit;

	/// <summary>
	/// Unauthorized, Forbidden, Configuration, QuotaExceeded, ModelUnavailable and Cancelled are
	/// never retried; they fail on the first attempt.
	/// </summary>
	public bool IsRetryable => Kind is AiErrorKind.Network or AiErrorKind.Timeout
		or AiErrorKind.RateLimit or AiErrorKind.Server or AiErrorKind.InvalidResponse;
}

/// <summary>
/// Where the transport can be replaced. In real use it is HttpClient; tests replace the handler and
/// pass a fake <see cref="Delay"/> that always waits 0, so they run deterministically.
/// </summary>
public sealed class AiTransportOptions
{
	/// <summary>The time limit of the whole call. Retries never take it past this.</summary>
	public TimeSpan OverallTimeout { get; init; } = TimeSpan.FromSeconds(900);

	/// <summary>The time limit of one attempt.</summary>
	public TimeSpan AttemptTimeout { get; init; } = TimeSpan.FromSeconds(300);

	/// <summary>The most retries after a transient failure (not counting the first attempt).</summary>
	public int MaxRetries { get; init; } = 3;

	/// <summary>The largest response body.</summary>
	public long MaxResponseBytes { get; init; } = 8L * 1024 * 1024;

	/// <summary>When given, the caller owns the handler's lifetime. Unset: the default handler.</summary>
	public Func<HttpMessageHandler>? HandlerFactory { get; init; }

	/// <summary>
	/// Drives both the timeout timers and Today, so one fake clock controls the deadlines and the
	/// policy date together.
	/// </summary>
	public TimeProvider Clock { get; init; } = TimeProvider.System;

	// The local date
	internal DateOnly Today => DateOnly.FromDateTime(Clock.GetLocalNow().DateTime);

	/// <summary>The wait. It can be replaced; tests pass a fake that always waits TimeSpan.Zero.</summary>
	public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } =
		(d, ct) => Task.Delay(d, ct);
}

/// <summary>
/// Json is a clone of the parsed root, so it stays valid after the document it came from is
/// disposed.
/// </summary>
internal sealed record AiHttpResponse(JsonElement Json, string? RequestId);
