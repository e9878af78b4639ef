using System.Net.Http.Headers;
using System.Text.Json;

namespace RenleVel.Mcp.Setup;

/// <summary>
/// The plugin manager's own check, run here, in C#: ask the catalog address for
/// the catalog, with the login, and read the body.
/// </summary>
/// <remarks>
/// It must be this, and not just the helper's credentials check: a catalog
/// served at a web address behind a login is a plain 404 to a client that
/// sends no login, and <c>claude plugin install github:owner/repo</c> fails
/// with it, while the helper check passes.
/// </remarks>
internal static class CatalogProbe
{
    /// <summary>
    /// Blocking form for callers that cannot await. It passes no cancellation, so only the client's
    /// own timeout ends a request that hangs.
    /// </summary>
    public static ProbeResult Run(SetupEnvironment env, string url, string token) =>
        RunAsync(env, url, token, CancellationToken.None).GetAwaiter().GetResult();

    public static async Task<ProbeResult> RunAsync(
        SetupEnvironment env, string url, string token, CancellationToken ct)
    {
        // The handler comes from the environment so tests can swap it. The default handler does
        // not follow redirects, which is the only way a 3xx reaches the redirect branch below. The
        // client owns the handler and disposes of it.
        using var client = new HttpClient(env.HttpHandlerFactory(), disposeHandler: true)
        {
            Timeout = env.HttpTimeout,
        };

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        try
        {
            // ResponseContentRead buffers the whole body before returning, so the client timeout
            // covers the body as well as the headers.
            using var response = await client
                .SendAsync(request, HttpCompletionOption.ResponseContentRead, ct)
                .ConfigureAwait(false);

            var status = (int)response.StatusCode;
            // Only exactly 200 is Ok: a 204 or any other 2xx falls through to HttpError.
            if (status == 200)
            {
                (var catalogName, var pluginVersion) = ReadCatalog(
                    await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                return new ProbeResult(ProbeKind.Ok, status,
                    $"The server answered with the catalog (HTTP {status}).",
                    catalogName, pluginVersion);
            }

            if (status is 401 or 403)
            {
                return new ProbeResult(ProbeKind.Refused, status,
                    $"The server refused the token (HTTP {status}): "
                    + "it is wrong, or it was changed. Ask the plugin owner for the current token.");
            }

            // Reachable only because the handler does not follow redirects itself.
            if (status is >= 300 and < 400)
            {
                // Claude Code drops the login across origins, so a catalog
                // behind a redirect fails in the plugin manager.
                return new ProbeResult(ProbeKind.Redirect, status,
                    $"The server answered with a redirect (HTTP {status}). Claude Code drops its headers across origins, so the catalog address must not redirect.");
            }

            return new ProbeResult(ProbeKind.HttpError, status,
                $"The server answered HTTP {status}.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The client's timeout surfaces as a cancellation while the caller's token is still
            // live. A cancellation the caller asked for does not match the filter and propagates.
            return new ProbeResult(ProbeKind.Network, null,
                $"The server did not answer within {env.HttpTimeout.TotalSeconds:0} seconds.");
        }
        catch (HttpRequestException ex)
        {
            return Classify(ex);
        }
    }

    /// <summary>
    /// Order matters: a TLS failure can also look like a connection error, so it is tested first.
    /// Every outcome here has a null status, because no response arrived.
    /// </summary>
    private static ProbeResult Classify(HttpRequestException ex)
    {
        // A secure-connection failure carries SecureConnectionError; an inner
        // AuthenticationException is the other shape the same failure takes.
        if (ex.HttpRequestError == HttpRequestError.SecureConnectionError
            || ex.InnerException is System.Security.Authentication.AuthenticationException)
        {
            return new ProbeResult(ProbeKind.Tls, null,
                "The secure connection to the server failed (TLS or certificate problem; "
                + "a company proxy that inspects TLS can cause this).");
        }

        if (ex.HttpRequestError == HttpRequestError.NameResolutionError)
        {
            return new ProbeResult(ProbeKind.Network, null,
                "The server name could not be resolved (DNS).");
        }

        if (ex.HttpRequestError == HttpRequestError.ConnectionError)
        {
            return new ProbeResult(ProbeKind.Network, null,
                "The connection to the server failed (the server is down or a proxy or firewall blocks it).");
        }

        return new ProbeResult(ProbeKind.Network, null,
            "The request to the server failed.");
    }

    /// <summary>
    /// Takes the catalog's name and the version of the entry named "garrino". Malformed JSON or any
    /// other shape gives nulls instead of an exception.
    /// </summary>
    private static (string? CatalogName, string? PluginVersion) ReadCatalog(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return (null, null);
            }

            string? catalogName = StringProperty(root, "name");
            string? pluginVersion = null;

            if (root.TryGetProperty("plugins", out var plugins)
                && plugins.ValueKind == JsonValueKind.Array)
            {
                // The first entry named garrino wins, and any later duplicate is ignored.
                foreach (var entry in plugins.EnumerateArray())
                {
                    if (entry.ValueKind == JsonValueKind.Object
                        && StringProperty(entry, "name") == "garrino")
                    {
                        pluginVersion = StringProperty(entry, "version");
                        break;
                    }
                }
            }

            return (catalogName, pluginVersion);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// A non-string value, such as a number or a JSON null, counts as absent.
    /// </summary>
    private static string? StringProperty(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
