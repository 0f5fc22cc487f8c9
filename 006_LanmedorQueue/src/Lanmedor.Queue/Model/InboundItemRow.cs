using Lanmedor.Core.Domain;

namespace Lanmedor.Queue.Model;

/// <summary>
/// Řádek inbound_items.
/// </summary>
public sealed record InboundItemRow(
  long Id,
  string CompanyId,
  string DocumentId,
  string TransmissionId,
  string SenderParticipantId,
  string ReceiverParticipantId,
  string ContentSha256,
  ModuleId Module,
  string Dic,
  DateOnly? IssueDate,
  YearSource YearSource,
  string InvoiceNumber,
  string XmlFileName,
  AxisState Status,
  DateTimeOffset ReceivedAtUtc,
  DateTimeOffset? StoredAtUtc,
  DateTimeOffset? AcknowledgedAtUtc,
  DateTimeOffset? CompletedAtUtc);
