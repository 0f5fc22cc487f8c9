using Lanmedor.Core.Domain;

namespace Lanmedor.Queue.Model;

/// <summary>
/// Doručená faktura ke vložení do inbound_items. ID, statusy a časy
/// si spravuje repo (resp. migrace) — ne volající.
/// </summary>
public sealed record NewInboundItem(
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
  string XmlFileName);
