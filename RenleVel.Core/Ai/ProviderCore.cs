using System.Net;
using System.Text;
using System.Text.Json;
using RenleVel.Core.Settings;

namespace RenleVel.Core.Ai;

/// <summary>What the HTTP providers share: model-id rules and the transport.</summary>
public static class ProviderCore
{
	/// <summary>The longest wait a server's Retry-After can ask of a retry.</summary>
	private static readonly TimeSpan MaxServerWait = TimeSpan.FromSeconds(60);

	/// <summary>Shared clients of the default handler, through the system proxy and without it.</summary>
	private static readonly Lazy<HttpClient> ProxiedClient = new(() => NewClient(useProxy: true));

	/// <summary>
	/// UseProxy is fixed per handler, hence two clients. Each is built on first use and kept for
	/// the life of the process.
	/// </summary>
	private static readonly Lazy<HttpClient> DirectClient = new(() => NewClient(useProxy: false));

	/// <summary>Only letters, digits, dots, dashes and underscores.</summary>
	public static bool IsValidModelId(string id) =>
		!string.IsNullOrEmpty(id) && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_');

	/// <summary>
	/// Where and with what a backend is reached now, read from the settings and the credential store at each call.
	/// <see cref="AiErrorKind.Configuration"/> when the address or the secret is missing.
	/// </summary>
	/// <param name="apiKeyHeader">Whether the Messages format carries the secret as <c>x-api-key</c> instead of a Bearer token.</param>
	/// <param name="noProxyHosts">Hosts reached without the proxy (<see cref="NoProxyList"/>).</param>
	internal static AiConnection Connect(string backendId, string displayName, AppSettings settings, ICredentialStore credentials,
		AiTransportOptions options, bool apiKeyHeader, string? noProxyHosts = null)
	{
		// The address is checked before the secret, so a missing address is reported even when no
		// secret is saved.
		var address = BackendCatalog.AddressOf(backendId, settings)
			?? throw new AiProviderException(backendId, AiErrorKind.Configuration, BackendCatalog.AddressProblemText(displayName));
		var root = new Uri(address);
		var secret = credentials.GetSecret(backendId);
		// A secret of only whitespace counts as missing. Any other secret is sent trimmed.
		if (string.IsNullOrWhiteSpace(secret))
		{
			throw new AiProviderException(backendId, AiErrorKind.Configuration,
				$"No credential is saved for {displayName} in Settings.");
		}
		return new AiConnection(backendId, displayName, root, secret.Trim(), apiKeyHeader, NoProxyList.Matches(root.Host, noProxyHosts), options);
	}

	/// <summary>
	/// The model a request is sent with: the requested one, or the one saved in Settings when none is requested.
	/// It must be a valid id and allowed by the model policy today.
	/// </summary>
	internal static string ModelOf(AiConnection c, string? requested, string? saved, ModelPolicy policy)
	{
		// A whitespace-only request counts as none. Example: requested " " with saved " gpt-5 "
		// gives "gpt-5".
		var model = (string.IsNullOrWhiteSpace(requested) ? saved : requested)?.Trim() ?? string.Empty;
		if (model.Length == 0)
		{
			throw new AiProviderException(c.BackendId, AiErrorKind.Configuration,
				$"No model is selected for {c.DisplayName}. Choose a model in Settings.");
		}
		if (!IsValidModelId(model))
		{
			throw new AiProviderException(c.BackendId, AiErrorKind.Configuration,
				"Enter a model ID made of letters, digits, dots, dashes and underscores.");
		}
		// Evaluated against the options' clock, so date-bound policy rules follow a fake
		// TimeProvider too.
		var (allowed, reason) = policy.Evaluate(c.BackendId, model, c.Options.Today);
		if (!allowed)
			throw new AiProviderException(c.BackendId, AiErrorKind.ModelUnavailable, $"The model {model} can't be used: {reason}");
		return model;
	}

	/// <summary>Sends <paramref name="request"/> in the API <paramref name="format"/> and reads the answer.</summary>
	internal static Task<AiReply> SendAsync(AiConnection c, string format, AiRequest request, CancellationToken ct)
	{
		var body = AiWireFormats.BuildBody(format, request);
		// The format value is also the endpoint path, relative to Root.
		return CallAsync(c, format, format, body,
			r => AiWireFormats.ParseReply(c.BackendId, format, r.Json, request.Model, r.RequestId), ct);
	}

	/// <summary>
	/// The models the service lists at its <c>models</c> endpoint, in its own order, each marked with what the
	/// model policy (and <paramref name="formatOf"/>, the API format of a model) says about it. A service without
	/// a model list (HTTP 404) lists none. <paramref name="listFormat"/> is the API whose headers the list is asked with.
	/// </summary>
	internal static async Task<IReadOnlyList<AiModelInfo>> ListModelsAsync(AiConnection c, string listFormat, ModelPolicy policy,
		Func<string, string?> formatOf, CancellationToken ct)
	{
		var models = new List<AiModelInfo>();
		var today = c.Options.Today;
		string? after = null;
		// Anthropic-style lists come in pages (has_more, last_id); OpenAI-style lists in one.
		for (var page = 0; page < 100; page++)
		{
			var path = after == null ? "models" : "models?after_id=" + Uri.EscapeDataString(after);
			JsonElement json;
			try
			{
				json = await CallAsync(c, path, listFormat, null, r => r.Json, ct).ConfigureAwait(false);
			}
			catch (AiProviderException ex) when (ex.HttpStatus == 404 && page == 0)
			{
				// Only a 404 on the first page means the service has no list. A 404 on a later
				// page is thrown.
				return [];
			}
			foreach (var item in AiWireFormats.Items(json, "data"))
			{
				var id = AiWireFormats.Str(item, "id")?.Trim();
				// Invalid ids are dropped without notice. An id repeated across pages keeps its
				// first entry.
				if (id == null || !IsValidModelId(id) || models.Any(m => m.Id == id))
					continue;
				var name = AiWireFormats.Str(item, "display_name") ?? AiWireFormats.Str(item, "name") ?? id;
				var format = formatOf(id);
				var (allowed, reason) = policy.Evaluate(c.BackendId, id, today);
				// The policy is asked first, so its refusal reason wins over the unknown-format
				// reason.
				if (allowed && format == null)
					(allowed, reason) = (false, "API format unknown for this model.");
				models.Add(new AiModelInfo(id, name, allowed, allowed ? string.Empty : reason ?? "This model can't be used.", format ?? string.Empty));
			}
			// Paging continues only when has_more is exactly true and last_id is present. A
			// missing last_id ends the list.
			after = json.ValueKind == JsonValueKind.Object && json.TryGetProperty("has_more", out var more)
				&& more.ValueKind == JsonValueKind.True ? AiWireFormats.Str(json, "last_id") : null;
			if (after == null)
				break;
		}
		return models;
	}

	/// <summary>
	/// One call with the transport rules of <see cref="AiTransportOptions"/>: an overall and a per-attempt deadline,
	/// retries of the retryable failures (after the server's Retry-After, capped, or a growing pause), a response size
	/// limit. <paramref name="format"/> decides the headers; <paramref name="body"/> null is a GET. Every failure is an
	/// <see cref="AiProviderException"/>.
	/// </summary>
	private static async Task<T> CallAsync<T>(AiConnection c, string path, string format, string? body,
		Func<AiHttpResponse, T> read, CancellationToken ct)
	{
		var options = c.Options;
		// The overall timer runs on the options' clock. Linked with ct, either one stops the whole
		// call, retries included.
		using var overallTimer = new CancellationTokenSource(options.OverallTimeout, options.Clock);
		using var overall = CancellationTokenSource.CreateLinkedTokenSource(ct, overallTimer.Token);
		for (var attempt = 0; ; attempt++)
		{
			AiProviderException error;
			try
			{
				// ct is passed separately as well, so a caller's cancellation can be told apart
				// from a deadline.
				return await AttemptAsync(c, path, format, body, read, overall.Token, ct).ConfigureAwait(false);
			}
			catch (AiProviderException ex) when (ex.IsRetryable && attempt < options.MaxRetries && !overall.IsCancellationRequested)
			{
				error = ex;
			}
			// Retry-After is capped at 60 s. Without it the pause doubles: 1, 2 and 4 s after
			// attempts 0, 1 and 2.
			var wait = error.RetryAfter is { } after
				? (after < MaxServerWait ? after : MaxServerWait)
				: TimeSpan.FromSeconds(1 << attempt);
			try
			{
				// The pause watches the overall token. Cancellation or the deadline during the
				// pause becomes Stopped, carrying the last error.
				await options.Delay(wait, overall.Token).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				throw Stopped(c, ct, error);
			}
		}
	}

	private static async Task<T> AttemptAsync<T>(AiConnection c, string path, string format, string? body,
		Func<AiHttpResponse, T> read, CancellationToken overall, CancellationToken ct)
	{
		var options = c.Options;
		// The attempt timer is linked under the overall token, so an attempt ends at whichever
		// limit comes first.
		using var attemptTimer = new CancellationTokenSource(options.AttemptTimeout, options.Clock);
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(overall, attemptTimer.Token);
		using var message = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, new Uri(c.Root, path));
		if (format == AiWireFormats.Messages)
			message.Headers.Add("anthropic-version", AiWireFormats.AnthropicVersion);
		// x-api-key only for the Messages format with ApiKeyHeader. Every other case sends a
		// Bearer token, Messages without ApiKeyHeader included.
		if (format == AiWireFormats.Messages && c.ApiKeyHeader)
			message.Headers.Add("x-api-key", c.Secret);
		else
			message.Headers.Authorization = new("Bearer", c.Secret);
		message.Headers.Accept.Add(new("application/json"));
		if (body != null)
			message.Content = new StringContent(body, Encoding.UTF8, "application/json");

		// Both kinds of client have an infinite Timeout, so only the tokens end an attempt.
		var injected = options.HandlerFactory;
		// An injected handler belongs to the caller; only the client made around it is disposed here.
		var client = injected != null
			? new HttpClient(injected(), disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan }
			: (c.BypassProxy ? DirectClient : ProxiedClient).Value;
		try
		{
			// Headers-only completion lets ReadLimitedAsync enforce the size limit while reading
			// instead of buffering the whole body first.
			using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
			var requestId = HeaderOf(response, "request-id") ?? HeaderOf(response, "x-request-id");
			// Read before the status check, so error bodies are also size-limited and give
			// StatusError its detail.
			var bytes = await ReadLimitedAsync(c, response.Content, requestId, linked.Token).ConfigureAwait(false);
			var status = (int)response.StatusCode;
			if (status < 200 || status > 299)
				throw StatusError(c, status, bytes, requestId, RetryAfterOf(response, options.Clock));
			JsonElement json;
			try
			{
				using var document = JsonDocument.Parse(bytes);
				json = document.RootElement.Clone();
			}
			catch (JsonException)
			{
				throw new AiProviderException(c.BackendId, AiErrorKind.InvalidResponse,
					$"{c.DisplayName} returned a response that is not JSON.", status, requestId);
			}
			return read(new AiHttpResponse(json, requestId));
		}
		catch (OperationCanceledException ex) when (ct.IsCancellationRequested || overall.IsCancellationRequested)
		{
			// A caller or overall cancellation is matched first. Any other cancellation is the
			// attempt timer, which becomes a retryable Timeout.
			throw Stopped(c, ct, null, ex);
		}
		catch (OperationCanceledException ex)
		{
			throw new AiProviderException(c.BackendId, AiErrorKind.Timeout,
				$"{c.DisplayName} did not answer within {options.AttemptTimeout.TotalSeconds:0} seconds.", innerException: ex);
		}
		catch (Exception ex) when (ex is HttpRequestException or IOException)
		{
			// Network is retryable, so connection failures go through the same retry rules.
			throw new AiProviderException(c.BackendId, AiErrorKind.Network,
				$"{c.DisplayName} could not be reached at {c.Root.Host}: {ex.Message}", innerException: ex);
		}
		finally
		{
			// Only a client built around an injected handler is disposed. The shared clients stay
			// alive.
			if (injected != null)
				client.Dispose();
		}
	}

	/// <summary>The caller cancelled (<see cref="AiErrorKind.Cancelled"/>), or the overall deadline passed.</summary>
	private static AiProviderException Stopped(AiConnection c, CancellationToken ct, AiProviderException? last, Exception? inner = null) =>
		ct.IsCancellationRequested
			? new(c.BackendId, AiErrorKind.Cancelled, "The request was cancelled.", innerException: inner)
			: new(c.BackendId, AiErrorKind.Timeout,
				$"{c.DisplayName} did not finish within {c.Options.OverallTimeout.TotalSeconds:0} seconds."
				+ (last == null ? string.Empty : " Last problem: " + last.Message), last?.HttpStatus, last?.RequestId, innerException: inner ?? last);

	/// <summary>The body, at most <see cref="AiTransportOptions.MaxResponseBytes"/>.</summary>
	private static async Task<byte[]> ReadLimitedAsync(AiConnection c, HttpContent content, string? requestId, CancellationToken ct)
	{
		var max = c.Options.MaxResponseBytes;
		// Built once and thrown by either check below.
		var tooLarge = new AiProviderException(c.BackendId, AiErrorKind.InvalidResponse,
			$"{c.DisplayName} returned a response larger than {max} bytes.", requestId: requestId);
		// A declared length over the limit is refused before reading. Without Content-Length, the
		// running count below applies.
		if (content.Headers.ContentLength > max)
			throw tooLarge;
		await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
		using var buffer = new MemoryStream();
		var chunk = new byte[81920];
		int read;
		while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
		{
			// Checked before writing, so the buffer never exceeds max. A body of exactly max bytes
			// is accepted.
			if (buffer.Length + read > max)
				throw tooLarge;
			buffer.Write(chunk, 0, read);
		}
		return buffer.ToArray();
	}

	/// <summary>
	/// What an HTTP error status means: a refused credential or request is for Settings to fix, 404 is a model (or
	/// address) the service does not offer, 429 is a rate limit unless the service says the quota is used up, 5xx is
	/// the server's.
	/// </summary>
	private static AiProviderException StatusError(AiConnection c, int status, byte[] body, string? requestId, TimeSpan? retryAfter)
	{
		string? detail = null, code = null;
		try
		{
			using var document = JsonDocument.Parse(body);
			var root = document.RootElement;
			// The details sit under "error" when that property exists, else in the root. A string
			// error is itself the detail.
			var error = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var e) ? e : root;
			detail = error.ValueKind == JsonValueKind.String ? error.GetString() : AiWireFormats.Str(error, "message");
			// Type and code are joined so that "quota" in either one marks a 429 as a used-up
			// quota.
			code = AiWireFormats.Str(error, "type") + " " + AiWireFormats.Str(error, "code");
		}
		catch (JsonException)
		{
			// Not JSON: the status alone tells what happened.
		}
		// 402 is always a quota error. A 429 counts as a quota error only when its type or code
		// says so.
		var quota = status == 402 || (status == 429 && (code ?? string.Empty).Contains("quota", StringComparison.OrdinalIgnoreCase));
		// The quota arm comes first, so it takes precedence over the 429 arm.
		var (kind, text) = status switch
		{
			_ when quota => (AiErrorKind.QuotaExceeded, "reports that the usage quota is used up"),
			401 => (AiErrorKind.Unauthorized, "refused the credential. Check the key in Settings"),
			403 => (AiErrorKind.Forbidden, "refused the request: the account may not use this service or model"),
			404 => (AiErrorKind.ModelUnavailable, "does not offer the model or address asked for"),
			408 => (AiErrorKind.Timeout, "timed out"),
			429 => (AiErrorKind.RateLimit, "is limiting requests. Wait a moment and retry"),
			>= 500 => (AiErrorKind.Server, "had a server error"),
			_ => (AiErrorKind.Configuration, "refused the request"),
		};
		// The service's detail is cut to 300 characters plus an ellipsis.
		if (detail is { Length: > 300 })
			detail = detail[..300] + "…";
		var message = $"{c.DisplayName} {text} (HTTP {status})." + (string.IsNullOrWhiteSpace(detail) ? string.Empty : " " + detail.Trim());
		return new AiProviderException(c.BackendId, kind, message, status, requestId, retryAfter);
	}

	private static TimeSpan? RetryAfterOf(HttpResponseMessage response, TimeProvider clock)
	{
		var header = response.Headers.RetryAfter;
		// Delta wins. A date becomes the time left from now on the options' clock, and a past date
		// gives zero.
		var wait = header?.Delta ?? (header?.Date is { } date ? date - clock.GetUtcNow() : null);
		return wait is { } w && w < TimeSpan.Zero ? TimeSpan.Zero : wait;
	}

	private static string? HeaderOf(HttpResponseMessage response, string name) =>
		response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) : null;

	/// <summary>
	/// The pooled connection lifetime makes these long-lived clients reopen connections every 5
	/// minutes, so address changes are picked up.
	/// </summary>
	private static HttpClient NewClient(bool useProxy) => new(new SocketsHttpHandler
	{
		UseProxy = useProxy,
		// The secret is sent in headers; it must not follow a redirect to another host.
		AllowAutoRedirect = false,
		AutomaticDecompression = DecompressionMethods.All,
		PooledConnectionLifetime = TimeSpan.FromMinutes(5),
	})
	{ Timeout = Timeout.InfiniteTimeSpan };
}

/// <summary>Where and with what one call reaches a backend (<see cref="ProviderCore.Connect"/>).</summary>
internal sealed record AiConnection(string BackendId, string DisplayName, Uri Root, string Secret, bool ApiKeyHeader,
	bool BypassProxy, AiTransportOptions Options);
