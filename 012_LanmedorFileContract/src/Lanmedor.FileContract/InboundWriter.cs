using System.Globalization;
using System.Text;
using Lanmedor.Contracts;
using Lanmedor.Core;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Naming;
using Rp.Xml;

namespace Lanmedor.FileContract;

/// <summary>
/// Places a received business document into its branch's <c>INBOUND/&lt;YYYY&gt;/&lt;MODULE&gt;/&lt;DIC&gt;</c>
/// as <c>&lt;sender&gt;_&lt;invoice number&gt;.xml</c>, with an <see cref="InboundManifestV1"/> beside it
/// when <see cref="WriteManifest"/> is set. The year is the invoice's issue-date year, else the
/// reception year in the Slovak zone.
/// </summary>
/// <remarks>
/// A name is never reused: one already in the folder, in ACK, or held by another document gives
/// way to a suffix derived from the document id. Before the XML is written the chosen name is kept
/// as the document's intent in the data root, so a delivery repeated after a crash finds its own
/// file (<see cref="InboundWriteOutcome.AlreadyPresent"/>) rather than writing a second copy; the
/// caller clears the intent once the document is recorded (<see cref="ClearIntent"/>).
/// </remarks>
public sealed class InboundWriter
{
    /// <summary>Fires after the XML is in place and before its manifest.</summary>
    public const string CrashAfterXmlWritten = "inbound.after-xml";

    /// <summary>The data-root folder of the intents.</summary>
    private const string IntentFolderName = "inbound-intent";

    private readonly FileContractLayout _layout;
    private readonly IRpFileSystem _fs;
    private readonly ICrashPoints _crash;

    public InboundWriter(FileContractLayout layout, IRpFileSystem fs, ICrashPoints crashPoints)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(fs);
        ArgumentNullException.ThrowIfNull(crashPoints);
        _layout = layout;
        _fs = ReparseGuardedFileSystem.Over(fs, layout.Root, layout.DataRoot);
        _crash = crashPoints;
    }

    /// <summary>Whether an <see cref="InboundManifestV1"/> is written beside each XML.</summary>
    public bool WriteManifest { get; init; }

    /// <summary>Writes one delivery.</summary>
    /// <param name="delivery">The document and its routing.</param>
    /// <param name="xmlNameInUse">Whether another document already holds an XML name in the branch.</param>
    /// <param name="cancellationToken">Cancels the write.</param>
    /// <exception cref="InboundEnvelopeException">The delivery carries no business document and its
    /// envelope does not give one.</exception>
    /// <exception cref="InvalidOperationException">The manifest fails its schema.</exception>
    public async Task<InboundWriteResult> WriteAsync(
        InboundDelivery delivery, Func<string, CancellationToken, Task<bool>> xmlNameInUse,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(delivery);
        ArgumentNullException.ThrowIfNull(xmlNameInUse);

        var document = delivery.Document ?? Unwrap(delivery.Xml);

        var issueDate = InvoiceFields.ReadIssueDate(document);
        var branch = new ErpBranch(issueDate?.Year ?? _layout.YearOf(delivery.ReceivedAtUtc), delivery.Module, delivery.Dic);
        var directory = BranchFolders.Ensure(_fs, _layout, MasterFolder.Inbound, branch);
        var acknowledged = _layout.BranchDirectory(MasterFolder.Ack, branch);
        var key = delivery.DocumentId.ToString("N", CultureInfo.InvariantCulture);

        // A write a crash interrupted kept its name: the same document takes it again.
        var xmlName = await ReadIntentAsync(delivery.DocumentId, cancellationToken).ConfigureAwait(false);
        var present = false;
        if (xmlName is not null)
        {
            var held = Held(directory, acknowledged, xmlName);
            present = held is not null && await SameContentAsync(held, document, cancellationToken).ConfigureAwait(false);
            if (held is not null && !present)
                xmlName = null;
        }

        if (xmlName is null)
        {
            var stem = FileNaming.SanitizeComponent(delivery.SenderDic) + "_" + FileNaming.SanitizeComponent(delivery.InvoiceNumber);
            foreach (var suffix in AtomicFile.CandidateSuffixes(key))
            {
                var candidate = AtomicFile.FitStem(directory, stem + suffix, PairNaming.ManifestExtension, key);
                if (Taken(directory, acknowledged, candidate + PairNaming.XmlExtension)
                    || (WriteManifest && Taken(directory, acknowledged, candidate + PairNaming.ManifestExtension))
                    || await xmlNameInUse(candidate + PairNaming.XmlExtension, cancellationToken).ConfigureAwait(false))
                    continue;

                xmlName = candidate + PairNaming.XmlExtension;
                break;
            }

            if (xmlName is null)
                throw new IOException("No free inbound file name in the branch.");
            _fs.CreateDirectory(IntentDirectory);
            await AtomicFile.WriteAsync(_fs, IntentPath(delivery.DocumentId), Encoding.UTF8.GetBytes(xmlName),
                overwrite: true, cancellationToken).ConfigureAwait(false);
        }

        var baseName = PairNaming.XmlBase(xmlName);
        var manifestName = baseName + PairNaming.ManifestExtension;
        var manifest = new InboundManifestV1
        {
            CompanyId = delivery.Company.CompanyId,
            Dic = delivery.Dic,
            ModuleId = WireMap.Module(delivery.Module),
            DocumentId = delivery.DocumentId,
            TransmissionId = delivery.TransmissionId,
            SenderParticipantId = delivery.SenderParticipantId,
            ReceiverParticipantId = delivery.ReceiverParticipantId,
            ContentSha256 = delivery.ContentSha256,
            IssueDate = issueDate,
            YearSource = issueDate is null ? YearSource.ReceptionDate : YearSource.IssueDate,
            InvoiceNumber = delivery.InvoiceNumber,
            XmlFileName = xmlName,
            ReceivedAtUtc = delivery.ReceivedAtUtc,
        };

        if (!present)
        {
            await AtomicFile.WriteAsync(_fs, FileNaming.JoinUnderRoot(directory, xmlName), document,
                overwrite: false, cancellationToken).ConfigureAwait(false);
            _crash.Hit(CrashAfterXmlWritten);
        }

        if (WriteManifest && Held(directory, acknowledged, manifestName) is null)
        {
            var content = ContractJson.Serialize(manifest);
            var report = ContractValidator.Validate(ContractSchema.InboundManifestV1, content);
            if (!report.IsValid)
                throw new InvalidOperationException("An inbound manifest fails inbound-manifest-v1 (" + report.FailedKeyword
                    + " at '" + report.FailedLocation + "'); it was not written.");
            await AtomicFile.WriteAsync(_fs, FileNaming.JoinUnderRoot(directory, manifestName), content,
                overwrite: false, cancellationToken).ConfigureAwait(false);
        }

        return new InboundWriteResult(present ? InboundWriteOutcome.AlreadyPresent : InboundWriteOutcome.Written,
            branch, xmlName, manifestName, baseName, manifest);
    }

    /// <summary>Forgets the document's intent once the document is recorded.</summary>
    public void ClearIntent(Guid documentId) => AtomicFile.TryDelete(_fs, IntentPath(documentId));

    private string IntentDirectory => FileNaming.JoinUnderRoot(_layout.DataRoot, IntentFolderName);

    private string IntentPath(Guid documentId) =>
        FileNaming.JoinUnderRoot(IntentDirectory, documentId.ToString("D", CultureInfo.InvariantCulture) + ".intent");

    private static ReadOnlyMemory<byte> Unwrap(ReadOnlyMemory<byte> xml)
    {
        var outcome = PeppolEnvelope.Unwrap(xml, out var document);
        return outcome == EnvelopeOutcome.Valid ? document : throw new InboundEnvelopeException(outcome);
    }

    private async Task<string?> ReadIntentAsync(Guid documentId, CancellationToken cancellationToken)
    {
        var path = IntentPath(documentId);
        if (!_fs.FileExists(path))
            return null;
        var name = Encoding.UTF8.GetString(await _fs.ReadAllBytesAsync(path, 1024, cancellationToken).ConfigureAwait(false));
        return PairNaming.IsBareXmlName(name) ? name : null;
    }

    /// <summary>The path holding <paramref name="name"/> in the branch folder or in ACK, if any.</summary>
    private string? Held(string directory, string acknowledged, string name)
    {
        var path = FileNaming.JoinUnderRoot(directory, name);
        if (_fs.FileExists(path))
            return path;
        var acked = FileNaming.JoinUnderRoot(acknowledged, name);
        return _fs.FileExists(acked) ? acked : null;
    }

    private bool Taken(string directory, string acknowledged, string name) =>
        Held(directory, acknowledged, name) is not null
        || _fs.FileExists(FileNaming.JoinUnderRoot(directory, name + AtomicFile.TmpExtension));

    private async Task<bool> SameContentAsync(string path, ReadOnlyMemory<byte> document, CancellationToken cancellationToken)
    {
        try
        {
            var existing = await _fs.ReadAllBytesAsync(path, SafeXml.MaxBytes, cancellationToken).ConfigureAwait(false);
            return existing.AsSpan().SequenceEqual(document.Span);
        }
        catch (FileTooLargeException)
        {
            return false;
        }
    }
}
