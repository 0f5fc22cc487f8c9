using System.Text;
using System.Text.RegularExpressions;

namespace Rp.Xml;

/// <summary>The result of <see cref="Utf8Rule.Check"/>.</summary>
public enum Utf8RuleResult
{
    /// <summary>Strict UTF-8, and any declared encoding is UTF-8.</summary>
    Valid,

    /// <summary>The bytes are not well-formed UTF-8 (a UTF-16 byte order mark included).</summary>
    InvalidBytes,

    /// <summary>The XML declaration names an encoding other than UTF-8.</summary>
    DeclaredOtherEncoding,
}

/// <summary>The encoding rule of an outbound XML (code <c>encoding_not_utf8</c>): strict UTF-8, an
/// optional UTF-8 byte order mark, and no declared encoding but UTF-8.</summary>
public static partial class Utf8Rule
{
    public static Utf8RuleResult Check(byte[] xml)
    {
        ArgumentNullException.ThrowIfNull(xml);
        var span = xml.AsSpan();
        if (span.StartsWith(Encoding.UTF8.Preamble))
            span = span[Encoding.UTF8.Preamble.Length..];

        if (!System.Text.Unicode.Utf8.IsValid(span))
            return Utf8RuleResult.InvalidBytes;

        // The declaration, when there is one, opens the document and is short.
        var head = Encoding.UTF8.GetString(span[..Math.Min(span.Length, 512)]);
        if (!head.StartsWith("<?xml", StringComparison.Ordinal))
            return Utf8RuleResult.Valid;

        var end = head.IndexOf("?>", StringComparison.Ordinal);
        var declared = Declared().Match(end < 0 ? head : head[..end]);
        return !declared.Success || string.Equals(declared.Groups[1].Value, "UTF-8", StringComparison.OrdinalIgnoreCase)
            ? Utf8RuleResult.Valid
            : Utf8RuleResult.DeclaredOtherEncoding;
    }

    [GeneratedRegex("""\sencoding\s*=\s*["']([^"']*)["']""")]
    private static partial Regex Declared();
}
