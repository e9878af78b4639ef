using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace RenleVel.Core.Garrino.Kit;

/// <summary>
/// An element of an XML text as written: where its tags stand, so that the kit's editors can plan
/// <see cref="TextPatcher"/> changes at the right places without re-serializing the user's file.
/// </summary>
internal sealed class XmlTag
{
    // Comments, CDATA, processing instructions and the doctype are stepped over; tags are matched by name.
    private static readonly Regex Token = new(
        @"<!--[\s\S]*?-->|<!\[CDATA\[[\s\S]*?\]\]>|<\?[\s\S]*?\?>|<!DOCTYPE[^>]*>|</(?<close>[\w.:-]+)\s*>|<(?<open>[\w.:-]+)(?:""[^""]*""|'[^']*'|[^>""'])*?(?<self>/)?>",
        RegexOptions.CultureInvariant);

    private XmlTag(string name, int openStart, int openEnd, bool selfClosing)
    {
        Name = name;
        OpenStart = openStart;
        OpenEnd = openEnd;
        CloseStart = openEnd;
        SelfClosing = selfClosing;
    }

    /// <summary>The local name (without a prefix).</summary>
    public string Name { get; }

    /// <summary>Where the start tag begins.</summary>
    public int OpenStart { get; }

    /// <summary>Just after the start tag.</summary>
    public int OpenEnd { get; }

    /// <summary>Where the end tag begins (<see cref="OpenEnd"/> for a self-closing element).</summary>
    public int CloseStart { get; private set; }

    public bool SelfClosing { get; }

    public List<XmlTag> Children { get; } = [];

    /// <summary>The root element of a well-formed XML text when it is named <paramref name="name"/>; else null,
    /// with the reason in <paramref name="error"/>.</summary>
    public static XmlTag? ParseRoot(string text, string name, out string? error)
    {
        try
        {
            XDocument.Parse(text);
        }
        catch (XmlException e)
        {
            error = $"The file is not valid XML ({e.Message}).";
            return null;
        }

        var root = Parse(text);
        error = root?.Name == name ? null : $"The file has no {name} element.";
        return error is null ? root : null;
    }

    /// <summary>The root element, or null when the tags do not nest properly.</summary>
    public static XmlTag? Parse(string text)
    {
        XmlTag? root = null;
        var open = new Stack<XmlTag>();
        foreach (Match match in Token.Matches(text))
        {
            if (match.Groups["open"].Success)
            {
                var tag = new XmlTag(LocalName(match.Groups["open"].Value), match.Index, match.Index + match.Length, match.Groups["self"].Success);
                if (open.TryPeek(out var parent))
                {
                    parent.Children.Add(tag);
                }
                else if (root is null)
                {
                    root = tag;
                }
                else
                {
                    return null;
                }

                if (!tag.SelfClosing)
                {
                    open.Push(tag);
                }
            }
            else if (match.Groups["close"].Success)
            {
                if (!open.TryPop(out var tag) || tag.Name != LocalName(match.Groups["close"].Value))
                {
                    return null;
                }

                tag.CloseStart = match.Index;
            }
        }

        return open.Count == 0 ? root : null;
    }

    /// <summary>The first child of that name, or null.</summary>
    public XmlTag? Child(string name) => Children.FirstOrDefault(c => c.Name == name);

    /// <summary>The text between the tags, trimmed (empty for a self-closing element).</summary>
    public string Value(string text) => text[OpenEnd..CloseStart].Trim();

    /// <summary>The value of an attribute of the start tag, or null.</summary>
    public string? Attribute(string text, string name)
    {
        var match = Regex.Match(text[OpenStart..OpenEnd], "\\s" + Regex.Escape(name) + "\\s*=\\s*(?:\"(?<v>[^\"]*)\"|'(?<v>[^']*)')", RegexOptions.CultureInvariant);
        return match.Success ? System.Net.WebUtility.HtmlDecode(match.Groups["v"].Value) : null;
    }

    /// <summary>
    /// Plans <paramref name="lines"/> as the last children of this element, each on its own line, indented one
    /// step deeper than the element; a self-closing element becomes a start and an end tag.
    /// </summary>
    public void AddChildren(TextPatcher patcher, IReadOnlyList<string> lines, string nl, string unit)
    {
        var indent = patcher.IsFirstOnLine(OpenStart) ? patcher.IndentOfLine(OpenStart) : "";
        var body = string.Concat(lines.Select(l => indent + unit + l + nl));
        if (SelfClosing)
        {
            var start = patcher.Text[OpenStart..OpenEnd];
            var name = Regex.Match(start, "^<(?<n>[\\w.:-]+)").Groups["n"].Value;
            patcher.Replace(OpenStart, OpenEnd, start[..^2].TrimEnd() + ">" + nl + body + indent + "</" + name + ">");
        }
        else
        {
            patcher.InsertLinesBefore(CloseStart, OpenEnd, body, indent);
        }
    }

    private static string LocalName(string name) => name[(name.IndexOf(':') + 1)..];
}
