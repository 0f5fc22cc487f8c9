using System.Security.Cryptography;
using System.Text;

namespace Lanmedor.Core.Identity;

/// <summary>
/// Derives the idempotency key for a dispatch and any deliverable the work queue
/// cannot give one (PRODUCT §6).
///
/// <c>SHA-256(UTF-8(company_id) ‖ 0x00 ‖ xml_bytes)</c>. The company is folded in
/// so that the same document stays two documents under two companies (INVARIANTS
/// I-16).
///
/// Bytes, not text: <see cref="ComputeAsync"/> streams its input, so a file too
/// large to hold in one piece may still be keyed.
/// </summary>
public static class IdempotencyKey
{
    // One zero byte between the company and the document, so the company id
    // cannot run into the document's first bytes.
    private static readonly byte[] Separator = [0x00];

    /// <summary>Keys a document already held whole in memory.</summary>
    public static string Compute(string companyId, ReadOnlySpan<byte> xmlBytes)
    {
        using var hash = Begin(companyId);
        hash.AppendData(xmlBytes);
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    public static async Task<string> ComputeAsync(
        string companyId, Stream xml, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(xml);
        using var hash = Begin(companyId);

        var buffer = new byte[81920];
        int read;
        while ((read = await xml.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            hash.AppendData(buffer, 0, read);

        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    private static IncrementalHash Begin(string companyId)
    {
        ArgumentException.ThrowIfNullOrEmpty(companyId);
        var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(Encoding.UTF8.GetBytes(companyId));
        hash.AppendData(Separator);
        return hash;
    }
}
