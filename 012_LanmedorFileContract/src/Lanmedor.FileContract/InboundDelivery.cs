using Lanmedor.Contracts;
using Lanmedor.Core.Domain;
using ModuleId = Lanmedor.Core.Domain.ModuleId;

namespace Lanmedor.FileContract;

/// <summary>
/// A received document and the routing already established for it (§7.3): which <c>Module</c>
/// was <em>addressed</em>, never read out of the content, because the content is the part
/// that has not been established yet, which is why it is being parked.
/// </summary>
/// <remarks>
/// <see cref="Document"/> is what distribution places when the transport already unwrapped
/// the business document. It is carried beside <see cref="Xml"/> rather than overwriting it,
/// because the raw envelope's hash stays what an acknowledgement must echo and the envelope
/// stays the reprocessing basis.
/// </remarks>
public sealed record InboundDelivery(
    Company Company,
    ModuleId Module,
    string Dic,
    Guid DocumentId,
    string TransmissionId,
    string SenderParticipantId,
    string ReceiverParticipantId,
    string SenderDic,
    string InvoiceNumber,
    string ContentSha256,
    ReadOnlyMemory<byte> Xml,
    DateTimeOffset ReceivedAtUtc,
    ReadOnlyMemory<byte>? Document = null);

/// <summary>
/// What distribution wrote, so a caller building its own audit entry, or acting on
/// <em>which</em> file failed, has the answer and does not have to construct the writer's
/// collision-free pair once more and guess.
/// </summary>
public sealed record InboundWriteResult(
    InboundWriteOutcome Outcome,
    ErpBranch Branch,
    string XmlFileName,
    string ManifestFileName,
    string BaseName,
    InboundManifestV1 Manifest);

/// <summary>
/// A received document the transport could not unwrap to a business document, so it was not
/// written: the typed carriage of the reason (§7.3 step 2) rather than a plain
/// <see cref="InvalidOperationException"/> the inbound daemon's catch-all would have to
/// string-match to tell a torn envelope from a filing fault. <see cref="Outcome"/> is always
/// one of the envelope's fail values, never <see cref="Rp.Xml.EnvelopeOutcome.Valid"/>.
/// </summary>
public sealed class InboundEnvelopeException : InvalidOperationException
{
    /// <summary>A fail outcome without a caller-supplied reason.</summary>
    public InboundEnvelopeException()
        : this(Rp.Xml.EnvelopeOutcome.CarrierMalformed)
    {
    }

    /// <summary>A caller-supplied reason, defaulting the outcome to the envelope's catch-all.</summary>
    public InboundEnvelopeException(string message)
        : base(message) => Outcome = Rp.Xml.EnvelopeOutcome.CarrierMalformed;

    /// <summary>Wraps an unexpected failure underneath the one the outcome names.</summary>
    public InboundEnvelopeException(string message, Exception innerException)
        : base(message, innerException) => Outcome = Rp.Xml.EnvelopeOutcome.CarrierMalformed;

    /// <summary>The envelope's opaque fail outcome, never <see cref="Rp.Xml.EnvelopeOutcome.Valid"/>.</summary>
    public InboundEnvelopeException(Rp.Xml.EnvelopeOutcome outcome)
        : base("The received document cannot be unwrapped to one business document; nothing is written.")
    {
        // The message constructors fix the outcome to CarrierMalformed; this one stores whatever
        // it is given, so keeping Valid out is the caller's rule.
        Outcome = outcome;
    }

    /// <summary>The envelope's reason, for the inbound controller to name in its refusal.</summary>
    public Rp.Xml.EnvelopeOutcome Outcome { get; }
}
