namespace RenleVel.Core.Ai;

/// <summary>Why a call to an AI backend failed.</summary>
public enum AiErrorKind
{
	None,
	Configuration,
	Network,
	Timeout,
	RateLimit,
	/// <summary>
	/// QuotaExceeded and RateLimit together make IsLimit, but only RateLimit is retried.
	/// </summary>
	QuotaExceeded,
	Server,
	InvalidResponse,
	ModelUnavailable,
	Cancelled,
	/// <summary>The backend did not accept the key or token (HTTP 401).</summary>
	Unauthorized,
	/// <summary>The account may not use this service or model (HTTP 403).</summary>
	Forbidden,
}
