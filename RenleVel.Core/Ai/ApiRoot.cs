/*
 * Checks a typed HTTPS API address and normalises it to a root URI ending in a slash, and matches
 * a host against a comma-separated no-proxy list.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace RenleVel.Core.Ai;

internal static class ApiRoot
{
	private static readonly Regex SafePath = new("^(/[A-Za-z0-9._~-]+)*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
	public static bool TryCreate(string raw, bool requireV1, out Uri? root)
	{
		root = null;
		var value = raw?.Trim() ?? string.Empty;
		if (value.Length == 0 || value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))
			|| value.IndexOfAny(['?', '#', '\\', '@']) >= 0)
		{
			return false;
		}
		if (!Uri.TryCreate(value, UriKind.Absolute, out var parsed) || parsed.Scheme != Uri.UriSchemeHttps
			|| string.IsNullOrEmpty(parsed.Host) || parsed.UserInfo.Length > 0
			|| parsed.Query.Length > 0 || parsed.Fragment.Length > 0 || parsed.Port < 1)
		{
			return false;
		}
		// The path comes from the raw text after the authority, with trailing slashes dropped
		// before segments are checked.
		var pathStart = value.IndexOf('/', value.IndexOf("://", StringComparison.Ordinal) + 3);
		var path = (pathStart < 0 ? string.Empty : value[pathStart..]).TrimEnd('/');
		if (!SafePath.IsMatch(path) || path.Split('/').Any(s => s == "." || s == ".."))
			return false;
		if (requireV1)
		{
			var segments = path.Split('/');
			if (segments[^1] != "v1") path += "/v1";
		}
		// The trailing slash keeps the last segment when a relative path is resolved against this
		// root.
		return Uri.TryCreate("https://" + parsed.Authority + path + "/", UriKind.Absolute, out root);
	}

}

internal static class NoProxyList
{
	public static bool Matches(string? host, string? list)
	{
		if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(list))
		{
			return false;
		}

		var normalizedHost = host.Trim().ToLowerInvariant().TrimEnd('.');
		foreach (var item in list.Split(','))
		{
			var entry = item.Trim().ToLowerInvariant().TrimEnd('.');
			if (entry.Length == 0)
			{
				continue;
			}

			// A dotted entry matches only as a suffix: ".corp" matches "a.corp" but not "corp";
			// other entries must equal the host, ignoring case and a trailing dot.
			if (entry.StartsWith('.'))
			{
				if (normalizedHost.EndsWith(entry, StringComparison.Ordinal))
				{
					return true;
				}
			}
			else if (normalizedHost == entry)
			{
				return true;
			}
		}
		return false;
	}
}
