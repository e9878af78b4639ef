using System.Net.Http.Headers;
using System.Text.Json;

namespace RenleVel.Core.Ai;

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

	/// <summary>サーバが返した待機時間。呼出側で上限を掛けて使う。</summary>
	public TimeSpan? RetryAfter { get; }

	/// <summary>利用上限系か。</summary>
	public bool IsLimit => Kind is AiErrorKind.QuotaExceeded or AiErrorKind.RateLimit;

	public bool IsRetryable => Kind is AiErrorKind.Network or AiErrorKind.Timeout
		or AiErrorKind.RateLimit or AiErrorKind.Server or AiErrorKind.InvalidResponse;
}

/// <summary>
/// Transport の差し替え口。実運用は HttpClient、テストは handler 差し替え +
/// <see cref="Delay"/> 0 固定の fake Delay で決定的に回す。
/// </summary>
public sealed class AiTransportOptions
{
	/// <summary>呼出全体の期限。リトライ上限を掛けてもこれを超えない。</summary>
	public TimeSpan OverallTimeout { get; init; } = TimeSpan.FromSeconds(900);

	/// <summary>1 試行の期限。</summary>
	public TimeSpan AttemptTimeout { get; init; } = TimeSpan.FromSeconds(300);

	/// <summary>瞬断系リトライの最大回数（最初の試行を除く）。</summary>
	public int MaxRetries { get; init; } = 3;

	/// <summary>応答本文の上限。</summary>
	public long MaxResponseBytes { get; init; } = 8L * 1024 * 1024;

	/// <summary>注入時は handler の寿命を呼出側が持つ。未指定は既定 handler。</summary>
	public Func<HttpMessageHandler>? HandlerFactory { get; init; }

	public TimeProvider Clock { get; init; } = TimeProvider.System;

	// ローカル日付
	internal DateOnly Today => DateOnly.FromDateTime(Clock.GetLocalNow().DateTime);

	/// <summary>待機。注入可能で、テストは TimeSpan.Zero 固定の fake を渡す。</summary>
	public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } =
		(d, ct) => Task.Delay(d, ct);
}

internal sealed record AiHttpResponse(JsonElement Json, string? RequestId);
