using System;
using Lanmedor.Contracts;
using Lanmedor.Core.Domain;

namespace Lanmedor.FileContract;

/// <summary>
/// What the pre-send chain decided about one candidate file.
/// </summary>
public sealed record PreSendOutcome
{
    /// <summary>The gated file.</summary>
    public required ClaimedItem Item { get; init; }

    /// <summary>The gating company.</summary>
    public required Company? Company { get; init; }

    /// <summary>Index of the check that halted the file, or null when no
    /// check halted it.</summary>
    public int? FailedCheck { get; init; }

    /// <summary>Non-halting owner mismatch warning flag.</summary>
    public bool OwnerMismatchWarning { get; init; }

    /// <summary>The owner check held the row.</summary>
    public bool OwnerCheckHeld { get; init; }

    /// <summary>Machine-readable code for the halt, or null when no check
    /// halted the file.</summary>
    public string? ReasonCode { get; init; }

    /// <summary>The outbound manifest, or null when none was built.</summary>
    public OutboundManifestV1? Manifest { get; init; }

    /// <summary>The stamped document id, or null when none was stamped.</summary>
    public string? ErpDocumentId { get; init; }

    /// <summary>The document's InvoiceNumber, or null when none was stamped.</summary>
    public string? InvoiceNumber { get; init; }

    /// <summary>IdempotencyKey, or null when there is no row.</summary>
    public string? IdempotencyKey { get; init; }

    /// <summary>The stamped outbound XML bytes.</summary>
    public ReadOnlyMemory<byte> Xml { get; init; }

    /// <summary>True when no check halted the row and it was not held.</summary>
    public bool Passed => ReasonCode is null && !OwnerCheckHeld;
}
