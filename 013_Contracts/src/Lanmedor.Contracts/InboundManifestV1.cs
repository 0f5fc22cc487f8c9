using System.Diagnostics.CodeAnalysis;

namespace Lanmedor.Contracts;

/// <summary>
/// Inbound manifest kontraktu V1. Schéma: <c>schema/inbound-manifest-v1.json</c>.
///
/// <see cref="IssueDate"/> je vědomě nullable — capability ho vyplní jen
/// tam, kde datum vystavení umí z dokumentu zjistit.
/// </summary>
public sealed record InboundManifestV1
{
    /// <summary>Výchozí hodnota "1.0".</summary>
    public string SchemaVersion { get; init; } = "1.0";

    /// <summary>Klientská firma.</summary>
    public required string CompanyId { get; init; }

    /// <summary>
    /// Every property from here on is required, so an initialiser that omits one does not compile.
    /// Only SchemaVersion may be left out, and it then stays "1.0".
    /// </summary>
    public required string Dic { get; init; }

    public required ModuleId ModuleId { get; init; }

    /// <summary>Id dokumentu v originálním ERP systému.</summary>
    public required Guid DocumentId { get; init; }

    /// <summary>
    /// Kept as a plain string, while DocumentId is a Guid. This type puts no format on it.
    /// </summary>
    public required string TransmissionId { get; init; }

    /// <summary>IČO odesílající firmy.</summary>
    public required string SenderParticipantId { get; init; }

    /// <summary>IČO přijímající firmy.</summary>
    public required string ReceiverParticipantId { get; init; }

    /// <summary>SHA-256 hex obsahu XML souboru.</summary>
    public required string ContentSha256 { get; init; }

    /// <summary>Datum vystavení dokumentu (nullable pokud capability neuměla parsovat).</summary>
    public required DateOnly? IssueDate { get; init; }

    /// <summary>Zdroj roku dokumentu.</summary>
    public required YearSource YearSource { get; init; }

    /// <summary>Číslo dokumentu (invoice number).</summary>
    public required string InvoiceNumber { get; init; }

    /// <summary>Název XML souboru.</summary>
    public required string XmlFileName { get; init; }

    /// <summary>Čas převzetí dokumentu.</summary>
    public required DateTimeOffset ReceivedAtUtc { get; init; }
}
