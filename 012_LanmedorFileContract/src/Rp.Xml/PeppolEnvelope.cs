using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Rp.Xml;

/// <summary>The outcome of <see cref="PeppolEnvelope.Unwrap"/>.</summary>
public enum EnvelopeOutcome
{
    /// <summary>The business document was found.</summary>
    Valid,

    /// <summary>Not well-formed, or an envelope without exactly one payload.</summary>
    CarrierMalformed,

    /// <summary>Over the 20 MiB cap; not parsed.</summary>
    TooLarge,
}

/// <summary>
/// Takes the business document out of a received Peppol message. A message whose root is an SBDH
/// <c>StandardBusinessDocument</c> gives its one payload element after the header, as a document of
/// its own that keeps the namespace declarations in scope; any other well-formed message is the
/// business document itself.
/// </summary>
public static class PeppolEnvelope
{
    private static readonly XNamespace Sbdh = "http://www.unece.org/cefact/namespaces/StandardBusinessDocumentHeader";

    public static EnvelopeOutcome Unwrap(ReadOnlyMemory<byte> xml, out ReadOnlyMemory<byte> document)
    {
        document = ReadOnlyMemory<byte>.Empty;
        if (xml.Length > SafeXml.MaxBytes)
            return EnvelopeOutcome.TooLarge;
        if (xml.IsEmpty)
            return EnvelopeOutcome.CarrierMalformed;

        XDocument parsed;
        try
        {
            using var reader = SafeXml.Open(xml);
            parsed = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }
        catch (Exception exception) when (SafeXml.IsParseFailure(exception))
        {
            return EnvelopeOutcome.CarrierMalformed;
        }

        var root = parsed.Root!;
        if (root.Name != Sbdh + "StandardBusinessDocument")
        {
            document = xml;
            return EnvelopeOutcome.Valid;
        }

        var parts = root.Elements().ToList();
        if (parts.Count != 2 || parts[0].Name != Sbdh + "StandardBusinessDocumentHeader")
            return EnvelopeOutcome.CarrierMalformed;

        var payload = new XElement(parts[1]);
        foreach (var declaration in parts[1].Ancestors().SelectMany(a => a.Attributes())
                     .Where(a => a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.Xmlns))
        {
            if (payload.Attribute(declaration.Name) is null)
                payload.Add(new XAttribute(declaration.Name, declaration.Value));
        }

        using var buffer = new MemoryStream();
        using (var writer = XmlWriter.Create(buffer, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            new XDocument(new XDeclaration("1.0", "UTF-8", null), payload).Save(writer);

        document = buffer.ToArray();
        return EnvelopeOutcome.Valid;
    }
}
