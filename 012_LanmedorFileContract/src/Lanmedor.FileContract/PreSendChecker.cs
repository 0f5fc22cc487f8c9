using System.Security.Cryptography;
using Lanmedor.Contracts;
using Lanmedor.Core;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Identity;
using Rp.Xml;
namespace Lanmedor.FileContract;
/// <summary>Runs the ordered pre-send contract checks, then the optional outbound owner check.</summary>
public sealed class PreSendChecker {
    private readonly FileContractLayout _layout;
    private readonly IRpFileSystem _fs;
    private readonly IOutboundOwnerCheck? _owners;
    private const int MaxErpDocumentId = 128, MaxInvoiceNumber = 200;

    public PreSendChecker(FileContractLayout layout, IRpFileSystem fs, IOutboundOwnerCheck? ownerCheck = null) {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(fs);
        _layout = layout;
        _fs = fs;
        _owners = ownerCheck;
    }

    /// <summary>
    /// Checks one claimed item. When it passes and an owner check is configured, the owner verdict for the item's
    /// present source files decides whether it passes, passes with a warning, is refused or is held.
    /// </summary>
    public async Task<PreSendOutcome> CheckAsync(ClaimedItem item, CancellationToken cancellationToken) {
        var outcome = await CheckContractAsync(item, cancellationToken).ConfigureAwait(false);
        // The owner check runs only when the contract checks passed, an owner check is configured
        // and a company was resolved; otherwise the contract outcome is returned unchanged.
        if (!outcome.Passed || _owners is null || outcome.Company is not { } company) return outcome;
        // Null paths are dropped, so an item without a manifest sends only its xml path.
        IReadOnlyList<string> sources = [.. new[] { item.XmlPath, item.ManifestPath }.OfType<string>()];
        // A denial clears FailedCheck but sets ReasonCode, so Passed is false with no check index;
        // any unlisted verdict holds the item. Both drop the xml bytes, while observe-only keeps
        // them and only sets the warning.
        return await _owners.CheckAsync(company.CompanyId, sources, cancellationToken).ConfigureAwait(false) switch {
            OutboundOwnerVerdict.Allowed => outcome,
            OutboundOwnerVerdict.DeniedForeignOwnerSid => outcome with { FailedCheck = null, ReasonCode = "outbound_owner_mismatch", Xml = ReadOnlyMemory<byte>.Empty },
            OutboundOwnerVerdict.AllowedObserveOnlyForeignOwnerSid => outcome with { OwnerMismatchWarning = true },
            _ => outcome with { OwnerCheckHeld = true, Xml = ReadOnlyMemory<byte>.Empty }
        };
    }

    /// <summary>
    /// Runs the contract checks in order. The idempotency key is computed from the xml present at entry; a change of that
    /// file while it is being checked surfaces as an IO exception.
    /// </summary>
    private async Task<PreSendOutcome> CheckContractAsync(ClaimedItem item, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(item);
        var layout = _layout;
        var company = layout.CompanyFor(item.Branch.Module, item.Branch.Dic);
        // An xml path that does not exist is treated as no xml: no key is computed, and the item
        // is later refused at check 5.
        string? present = item.XmlPath is { } source && _fs.FileExists(source) ? source : null;
        string? xmlPath = present, key = null;
        long xmlLength = 0;
        var outcome = new PreSendOutcome { Item = item, Company = company };
        if (xmlPath is not null && company is not null) {
            xmlLength = _fs.GetFileLength(xmlPath);
            var xmlStream = _fs.OpenRead(xmlPath);
            await using (xmlStream.ConfigureAwait(false)) {
                key = await IdempotencyKey.ComputeAsync(company.CompanyId, xmlStream, cancellationToken).ConfigureAwait(false);
            }
        }
        outcome = outcome with { IdempotencyKey = key };
        if (item.ManifestPath is not { } manifestPath) return await CheckWithoutManifestAsync(outcome, company, xmlPath, xmlLength, key, cancellationToken).ConfigureAwait(false);
        ManifestReadResult read;
        byte[] manifestBytes;
        try {
            manifestBytes = await _fs.ReadAllBytesAsync(manifestPath, OutboundManifestReader.MaxManifestBytes, cancellationToken).ConfigureAwait(false);
            read = OutboundManifestReader.Read(manifestBytes);
        } catch (FileTooLargeException) { read = new(ManifestReadOutcome.Invalid, null, "maxBytes", null); }
        if (read.Outcome is ManifestReadOutcome.SchemaUnsupported) return Refuse(outcome, 2);
        // Failures while reading the manifest itself are check 1; any other invalid manifest is check 3.
        if (read.Outcome is ManifestReadOutcome.Invalid) return Refuse(outcome, read.FailedKeyword is "maxBytes" or "utf8" or "json" or "type" ? 1 : 3);
        var manifest = read.Manifest ?? throw new InvalidOperationException("An accepted manifest read carries its manifest.");
        outcome = outcome with { Manifest = manifest, ErpDocumentId = manifest.ErpDocumentId, InvoiceNumber = manifest.InvoiceNumber };
        if (company is null || !string.Equals(manifest.CompanyId, company.CompanyId, StringComparison.Ordinal) ||
            !string.Equals(manifest.Dic, item.Branch.Dic, StringComparison.Ordinal) || ToCore(manifest.ModuleId) != item.Branch.Module) return Refuse(outcome, 4);
        if (xmlPath is null || !string.Equals(item.XmlFileName, manifest.XmlFileName, StringComparison.Ordinal)) return Refuse(outcome, 5);
        // The key is non-null here because it is computed whenever both xmlPath and company are
        // set, and both were checked above.
        var (xml, rule) = await ReadXmlAsync(xmlPath, xmlLength, company.CompanyId, key!, cancellationToken).ConfigureAwait(false);
        if (rule is { } failed) return Refuse(outcome, failed);
        // Check 10 compares against a lower-case hex digest with ordinal equality, so an
        // upper-case manifest hash refuses. It is skipped when the manifest carries no hash.
        if (manifest.XmlSha256 is { } expectedXmlHash && !string.Equals(expectedXmlHash, Convert.ToHexStringLower(SHA256.HashData(xml)), StringComparison.Ordinal)) return Refuse(outcome, 10);
        return outcome with { Xml = xml };
    }
    /// <summary>
    /// Without a manifest, identifiers come from the xml file name and then from the xml itself, which must carry a usable
    /// invoice id.
    /// </summary>
    private async Task<PreSendOutcome> CheckWithoutManifestAsync(PreSendOutcome outcome, Company? company, string? xmlPath, long xmlLength, string? key, CancellationToken cancellationToken) {
        string? fileName = outcome.Item.XmlFileName, xmlBase = fileName is null ? null : PairNaming.XmlBase(fileName);
        // Identifiers are set before any refusal so that refused items still carry them. They use
        // two limits, 128 and 200 characters.
        outcome = outcome with { ErpDocumentId = Clip(xmlBase, MaxErpDocumentId), InvoiceNumber = Clip(xmlBase, MaxInvoiceNumber) };
        if (company is null) return Refuse(outcome, 4);
        if (xmlPath is null) return Refuse(outcome, 5);
        var (xml, rule) = await ReadXmlAsync(xmlPath, xmlLength, company.CompanyId, key!, cancellationToken).ConfigureAwait(false);
        // An identifier read from the xml replaces the one taken from the file name.
        string? xmlId = xml.Length != 0 ? UsableInvoiceId(xml) : null;
        if (xmlId is not null) outcome = outcome with { ErpDocumentId = xmlId, InvoiceNumber = xmlId };
        if (rule is { } failed) return Refuse(outcome, failed);
        return xmlId is not null ? outcome with { Xml = xml } : Refuse(outcome, 11);
    }

    private static string? UsableInvoiceId(byte[] xml) {
        string? id = InvoiceFields.ReadInvoiceId(xml);
        // Ids longer than 128 characters, blank ids and ids with control characters are all
        // unusable and lead to check 11.
        return id is null || id.Length > MaxErpDocumentId || string.IsNullOrWhiteSpace(id) || id.Any(char.IsControl) ? null : id;
    }

    /// <summary>Reads the item xml once under the size cap, confirms it still matches the key, then applies the UTF-8 rule and WellFormed, in order.</summary>
    private async Task<(byte[] Xml, int? FailedRule)> ReadXmlAsync(string xmlPath, long xmlLength, string companyId, string key, CancellationToken cancellationToken) {
        // This length was taken at entry. 20 * 1024 * 1024 is 20,971,520 bytes.
        if (xmlLength == 0) return (Array.Empty<byte>(), 6);
        if (xmlLength > 20 * 1024 * 1024) return (Array.Empty<byte>(), 7);
        byte[] xml;
        try { xml = await _fs.ReadAllBytesAsync(xmlPath, SafeXml.MaxBytes, cancellationToken).ConfigureAwait(false); }
        catch (FileTooLargeException) { return (Array.Empty<byte>(), 7); }
        // A file emptied since entry is refused as check 6.
        if (xml.Length == 0) return (Array.Empty<byte>(), 6);
        // The key is recomputed from the bytes actually read. A mismatch throws instead of
        // refusing, so no outcome is produced for content the key does not cover.
        if (!string.Equals(IdempotencyKey.Compute(companyId, xml), key, StringComparison.Ordinal)) throw new IOException("The claimed XML changed while it was being checked.");
        if (Utf8Rule.Check(xml) != Utf8RuleResult.Valid) return (xml, 8);
        return WellFormed.Check(xml) ? (xml, null) : (xml, 9);
    }

    /// <summary>
    /// Cuts one character short when the last kept one is a high surrogate, so a pair is never
    /// split. For example, max 128 with a high surrogate at index 127 keeps 127 characters. Null or
    /// empty input gives null.
    /// </summary>
    private static string? Clip(string? value, int max) => string.IsNullOrEmpty(value) ? null : value.Length <= max ? value : value[..(char.IsHighSurrogate(value[max - 1]) ? max - 1 : max)];

    internal static Lanmedor.Core.Domain.ModuleId ToCore(Lanmedor.Contracts.ModuleId module) => WireMap.Module(module);
    /// <summary>
    /// Check numbers are 1-based indexes into PreSendOrder, so check 1 reads element 0.
    /// </summary>
    private static PreSendOutcome Refuse(PreSendOutcome outcome, int check)
       => outcome with { FailedCheck = check, ReasonCode = FileContractCodes.PreSendOrder[check - 1], Xml = ReadOnlyMemory<byte>.Empty };
}
