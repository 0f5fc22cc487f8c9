using System.Xml;

namespace Rp.Xml;

/// <summary>The one way this library opens XML: no DTD, no external resolution, a size cap.</summary>
internal static class SafeXml
{
    /// <summary>The largest document any reader here accepts (20 MiB, the contract's XML cap).</summary>
    public const int MaxBytes = 20 * 1024 * 1024;

    public static XmlReader Open(ReadOnlyMemory<byte> xml) =>
        XmlReader.Create(new MemoryStream(xml.ToArray(), writable: false), new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaxBytes,
            CloseInput = true,
        });

    /// <summary>Whether <paramref name="exception"/> is what a parse of untrusted bytes may raise.</summary>
    public static bool IsParseFailure(Exception exception) =>
        exception is XmlException or ArgumentException or InvalidOperationException or NotSupportedException;
}
