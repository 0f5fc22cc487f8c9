using System.Globalization;
using System.Xml;

namespace Rp.Xml;

/// <summary>
/// Reads single fields of a UBL invoice's root: <c>cbc:ID</c> (the invoice number) and
/// <c>cbc:IssueDate</c>. Any bytes may be passed: a document that cannot be read, or lacks the
/// field, gives <see langword="null"/>; nothing is thrown.
/// </summary>
public static class InvoiceFields
{
    private const string Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    /// <summary>The root's <c>cbc:IssueDate</c> (<c>yyyy-MM-dd</c>, an optional zone after it).</summary>
    public static DateOnly? ReadIssueDate(ReadOnlyMemory<byte> xml)
    {
        var text = ReadRootField(xml, "IssueDate")?.Trim();
        if (text is null || text.Length < 10 || (text.Length > 10 && text[10] is not ('Z' or '+' or '-')))
            return null;

        return DateOnly.TryParseExact(text[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None,
            out var date)
            ? date
            : null;
    }

    /// <summary>The root's <c>cbc:ID</c>, trimmed.</summary>
    public static string? ReadInvoiceId(ReadOnlyMemory<byte> xml) => ReadRootField(xml, "ID")?.Trim();

    private static string? ReadRootField(ReadOnlyMemory<byte> xml, string localName)
    {
        if (xml.IsEmpty || xml.Length > SafeXml.MaxBytes)
            return null;

        try
        {
            using var reader = SafeXml.Open(xml);
            if (reader.MoveToContent() != XmlNodeType.Element || reader.IsEmptyElement)
                return null;

            reader.Read();
            while (reader.NodeType != XmlNodeType.EndElement && !reader.EOF)
            {
                if (reader.NodeType != XmlNodeType.Element)
                {
                    reader.Read();
                    continue;
                }

                if (reader.LocalName == localName && reader.NamespaceURI == Cbc)
                    return reader.ReadElementContentAsString();

                reader.Skip();
            }

            return null;
        }
        catch (Exception exception) when (SafeXml.IsParseFailure(exception))
        {
            return null;
        }
    }
}
