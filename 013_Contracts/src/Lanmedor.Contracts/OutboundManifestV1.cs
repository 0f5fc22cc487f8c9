using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Lanmedor.Contracts;

/// <summary>
/// Outbound manifest kontraktu V1. Schéma: <c>schema/outbound-manifest-v1.json</c>.
/// </summary>
public sealed record OutboundManifestV1
{
    /// <summary>
    /// Wire version of the manifest; <c>1.0</c> by default.
    /// <see cref="OutboundManifestReader"/> drops unknown fields of a higher
    /// <c>1.x</c> minor, then consumes the document as a <c>1.0</c> record.
    /// </summary>
    public string SchemaVersion { get; init; } = "1.0";

    /// <summary>
    /// With required members, deserialisation in the reader fails when one is absent. Only
    /// SchemaVersion and XmlSha256 may be missing.
    /// </summary>
    public required string CompanyId { get; init; }

    public required string Dic { get; init; }

    public required ModuleId ModuleId { get; init; }

    /// <summary>
    /// A string here, while the inbound DocumentId is a Guid.
    /// </summary>
    public required string ErpDocumentId { get; init; }

    /// <summary>
    /// Invoice/document number.
    /// </summary>
    public required string InvoiceNumber { get; init; }

    /// <summary>
    /// Typ dokumentu.
    /// </summary>
    public required string DocumentType { get; init; }

    public required string XmlFileName { get; init; }

    /// <summary>
    /// The type carries an offset, and nothing here forces it to be zero.
    /// </summary>
    public required DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>
    /// Nullable SHA-256 hex XML souboru.
    ///
    /// <para>
    /// <c>[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]</c>
    /// — pokud hodnota chybí, property se při serializaci vynechá úplně
    /// místo zápisu hodnoty null.
    /// </para>
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? XmlSha256 { get; init; }
}
