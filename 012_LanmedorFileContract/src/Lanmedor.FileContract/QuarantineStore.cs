using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Lanmedor.Core;
using Lanmedor.Core.Naming;

namespace Lanmedor.FileContract;

public sealed record QuarantineEntry(
    string LeasingCompanyId,
    Guid DocumentId,
    string TransmissionId,
    string SenderParticipantId,
    string ReceiverParticipantId,
    string ReasonCode,
    string ContentSha256,
    DateTimeOffset QuarantinedAtUtc);

/// <summary>
/// Quarantine for documents that are valid but must not enter the normal-flow inbox.
///
/// Quarantined files are kept in one folder per leasing company directly under the
/// quarantine directory. The folder key is the first thirty-two lowercase hexadecimal
/// characters of the SHA-256 of the company identification.
///
/// A quarantine copy must equal, byte for byte, the data it was admitted with, and it
/// receives its final name only after it has been verified, because a copy that does
/// not match must not exist in quarantine at all.
/// </summary>
/// <remarks>
/// Admission copies the data rather than moving the arrived file.
/// </remarks>
public sealed class QuarantineStore
{
    /// <summary>
    /// 20 * 1024 * 1024 = 20,971,520 bytes, the read limit for every data file in this class.
    /// </summary>
    private const long MaxDataFileBytes = 20 * 1024 * 1024;

    private readonly FileContractLayout _layout;
    private readonly IRpFileSystem _fs;

    public QuarantineStore(FileContractLayout layout, IRpFileSystem fs)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(fs);
        _layout = layout;
        // All file access in this class goes through this wrapper rather than the instance passed
        // in.
        _fs = ReparseGuardedFileSystem.Over(fs, layout.Root, layout.DataRoot);
    }

    /// <summary>
    /// The first thirty-two characters of the lowercase hexadecimal SHA-256 of the
    /// identification.
    /// </summary>
    public static string FolderKey(string companyId)
    {
        ArgumentException.ThrowIfNullOrEmpty(companyId);
        var hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(companyId)));
        // Sixteen of the thirty-two hash bytes, each written as two hex characters, give the
        // thirty-two-character key. Every id maps to a fixed-length, lowercase folder name.
        return hash[..32];
    }

    public string DirectoryOf(string leasingCompanyId) =>
        FileNaming.JoinUnderRoot(_layout.QuarantineDirectory, FolderKey(leasingCompanyId));

    public string XmlPath(string leasingCompanyId, Guid documentId) =>
        FileNaming.JoinUnderRoot(DirectoryOf(leasingCompanyId), Name(documentId, ".xml"));

    /// <summary>Stores the bytes when they verify, which is the normal path.</summary>
    public async Task<string> AdmitAsync(
        QuarantineEntry entry,
        ReadOnlyMemory<byte> xml,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The hash is checked before any directory or file is created, so a mismatching buffer
        // leaves nothing behind.
        RequireHash(xml.Span, entry.ContentSha256);
        return await StoreVerifiedAsync(entry, xml, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Quarantines an already written data file by copying it into quarantine,
    /// verifying the copy before it exists, and only then removing the original, so
    /// that a quarantined file does not surface in the normal-flow inbox.
    /// </summary>
    public async Task<string> AdmitFileAsync(
        QuarantineEntry entry,
        string sourcePath,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentException.ThrowIfNullOrEmpty(sourcePath);

        var xml = await _fs.ReadAllBytesAsync(sourcePath, MaxDataFileBytes, cancellationToken).ConfigureAwait(false);
        RequireHash(xml, entry.ContentSha256);

        var destination = await StoreVerifiedAsync(entry, xml, cancellationToken).ConfigureAwait(false);
        // The source is deleted only after the verified copy holds its final name. Any exception
        // before this point leaves the source in place.
        _fs.DeleteFile(sourcePath);
        return destination;
    }

    /// <summary>
    /// Reads a quarantined copy back and verifies it against the recorded hash before
    /// it is offered anywhere, because quarantine is not signed and an administrator
    /// may alter it.
    /// </summary>
    public async Task<byte[]> ReadVerifiedAsync(
        string leasingCompanyId,
        Guid documentId,
        string expectedSha256,
        CancellationToken cancellationToken)
    {
        var path = XmlPath(leasingCompanyId, documentId);
        var xml = await _fs.ReadAllBytesAsync(path, MaxDataFileBytes, cancellationToken).ConfigureAwait(false);
        RequireHash(xml, expectedSha256);
        return xml;
    }

    private async Task<string> StoreVerifiedAsync(
        QuarantineEntry entry,
        ReadOnlyMemory<byte> xml,
        CancellationToken cancellationToken)
    {
        var directory = DirectoryOf(entry.LeasingCompanyId);
        var xmlPath = FileNaming.JoinUnderRoot(directory, Name(entry.DocumentId, ".xml"));
        var metaPath = FileNaming.JoinUnderRoot(directory, Name(entry.DocumentId, ".meta.json"));
        _fs.CreateDirectory(directory);

        // The temporary sits in the same folder as the final file, so the move stays within one
        // directory.
        var temp = xmlPath + ".tmp";
        try
        {
            // The temporary is written, read back and verified BEFORE it receives the
            // final name. A file that never appears under its final name is never
            // offered anywhere.
            await _fs.WriteDurableAsync(temp, xml, cancellationToken).ConfigureAwait(false);
            // The check reads the bytes back from disk rather than reusing the buffer, so it
            // covers what was actually written.
            RequireHash(await _fs.ReadAllBytesAsync(temp, MaxDataFileBytes, cancellationToken).ConfigureAwait(false), entry.ContentSha256);
            // Admitting the same document again replaces the earlier quarantine copy.
            _fs.Move(temp, xmlPath, overwrite: true);
        }
        catch
        {
            AtomicFile.TryDelete(_fs, temp);
            throw;
        }

        // The metadata is written only after the data file has its final name. If this write
        // throws, the data file stays in quarantine.
        await AtomicFile.WriteAsync(_fs, metaPath, Meta(entry), true, cancellationToken).ConfigureAwait(false);
        return xmlPath;
    }

    private static void RequireHash(ReadOnlySpan<byte> bytes, string expectedSha256)
    {
        var actual = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
        // The comparison is ordinal and the computed hash is lowercase. The expected value must
        // therefore be lowercase hex, because an uppercase digest of the same bytes is rejected.
        if (!string.Equals(actual, expectedSha256, StringComparison.Ordinal))
        {
            // A copy that does not equal the original data never enters quarantine,
            // because a quarantined file is not signed and could otherwise be offered
            // in its stead. The source is kept.
            throw new InvalidDataException("The quarantine copy does not match its SHA-256; the source is kept.");
        }
    }

    private static string Name(Guid documentId, string extension) =>
        documentId.ToString("D", CultureInfo.InvariantCulture) + extension;

    private static byte[] Meta(QuarantineEntry entry)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("schemaVersion", "1.0");
            writer.WriteString("leasingCompanyId", entry.LeasingCompanyId);
            writer.WriteString("documentId", entry.DocumentId.ToString("D", CultureInfo.InvariantCulture));
            writer.WriteString("transmissionId", entry.TransmissionId);
            writer.WriteString("senderParticipantId", entry.SenderParticipantId);
            writer.WriteString("receiverParticipantId", entry.ReceiverParticipantId);
            writer.WriteString("reasonCode", entry.ReasonCode);
            writer.WriteString("contentSha256", entry.ContentSha256);
            writer.WriteString("quarantinedAtUtc", RpTime.FormatUtc(entry.QuarantinedAtUtc));
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }
}
