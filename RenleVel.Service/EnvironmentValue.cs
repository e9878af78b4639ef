// EnvironmentValue.cs - reads a value that may be left unfilled in a template file.
namespace RenleVel.Service;

using System;

/// <summary>Chat apps start a server by reading a JSON template, and ${...} is not expanded:
/// a value that is not filled in stays as the literal text. A blank value, or one that still
/// holds "${", is treated as not filled in here.</summary>
public static class EnvironmentValue
{
    public static string? Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        var trimmed = value.Trim();
        // "${" anywhere means unfilled: "a${X}b" gives null, while "  abc " gives "abc".
        return !trimmed.Contains("${", StringComparison.Ordinal) ? trimmed : null;
    }

    public static string? Read(string name) => Clean(Environment.GetEnvironmentVariable(name));
}
