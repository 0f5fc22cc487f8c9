using Lanmedor.Core.Domain;

namespace Lanmedor.Queue.Model;

/// <summary>
/// Vstup pro Enqueue — záměrně jen raw pole z dokladu.
/// </summary>
public sealed record NewOutboundItem(
    string ClaimId,
    string CompanyId,
    ModuleId Module,
    string Dic,
    string ErpDocumentId,
    string InvoiceNumber,
    string IdempotencyKey,
    string XmlFileName);
