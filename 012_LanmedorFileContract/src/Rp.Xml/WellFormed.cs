namespace Rp.Xml;

/// <summary>The well-formedness rule of an outbound XML (code <c>xml_not_well_formed</c>).</summary>
public static class WellFormed
{
    /// <summary>True when the bytes are one complete, well-formed document; a DTD, empty input or
    /// input over the cap is not.</summary>
    public static bool Check(byte[] xml)
    {
        ArgumentNullException.ThrowIfNull(xml);
        if (xml.Length == 0 || xml.Length > SafeXml.MaxBytes)
            return false;

        try
        {
            using var reader = SafeXml.Open(xml);
            while (reader.Read())
            {
            }

            return true;
        }
        catch (Exception exception) when (SafeXml.IsParseFailure(exception))
        {
            return false;
        }
    }
}
