using Lanmedor.Contracts;
using DomainAxis = Lanmedor.Core.Domain.Axis;
using DomainAxisState = Lanmedor.Core.Domain.AxisState;
using DomainCompanyMode = Lanmedor.Core.Domain.CompanyMode;
using DomainModuleId = Lanmedor.Core.Domain.ModuleId;

namespace Lanmedor.FileContract;

/// <summary>The total, exhaustively-switched mapping between domain values and the wire contract's own enums.</summary>
internal static class WireMap {
    public static ModuleId Module(DomainModuleId module) => module switch {
        DomainModuleId.Invoices => ModuleId.Invoices,
        DomainModuleId.Claims => ModuleId.Claims,
        DomainModuleId.ClaimsPaymentOrders => ModuleId.ClaimsPaymentOrders,
        DomainModuleId.Payment => ModuleId.Payment,
        _ => throw new ArgumentOutOfRangeException(nameof(module), module, null),
    };

    public static DomainModuleId Module(ModuleId module) => module switch {
        ModuleId.Invoices => DomainModuleId.Invoices,
        ModuleId.Claims => DomainModuleId.Claims,
        ModuleId.ClaimsPaymentOrders => DomainModuleId.ClaimsPaymentOrders,
        ModuleId.Payment => DomainModuleId.Payment,
        _ => throw new ArgumentOutOfRangeException(nameof(module), module, null),
    };

    public static CompanyMode Mode(DomainCompanyMode mode) => mode switch {
        DomainCompanyMode.Test => CompanyMode.Test,
        DomainCompanyMode.Prod => CompanyMode.Prod,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null),
    };

    public static StatusAxis Axis(DomainAxis axis) => axis switch {
        DomainAxis.ERP => StatusAxis.ERP,
        DomainAxis.Bitrix => StatusAxis.Bitrix,
        DomainAxis.Document => StatusAxis.Document,
        DomainAxis.Email => StatusAxis.Email,
        DomainAxis.Request => StatusAxis.Request,
        _ => throw new ArgumentOutOfRangeException(nameof(axis), axis, null),
    };

    public static DomainAxis Axis(StatusAxis axis) => axis switch {
        StatusAxis.ERP => DomainAxis.ERP,
        StatusAxis.Bitrix => DomainAxis.Bitrix,
        StatusAxis.Document => DomainAxis.Document,
        StatusAxis.Email => DomainAxis.Email,
        StatusAxis.Request => DomainAxis.Request,
        _ => throw new ArgumentOutOfRangeException(nameof(axis), axis, null),
    };

    public static AxisState State(DomainAxisState state) => state switch {
        DomainAxisState.Received => AxisState.RECEIVED,
        DomainAxisState.Sending => AxisState.SENDING,
        DomainAxisState.Sent_To_Document_Content => AxisState.SENT_TO_DOCUMENT_CONTENT,
        DomainAxisState.Sent_Document_Content_Failed => AxisState.SENT_DOCUMENT_CONTENT_FAILED,
        DomainAxisState.Sent_To_Bitrix24 => AxisState.SENT_TO_BITRIX24,
        DomainAxisState.Sent_Bitrix24_Failed => AxisState.SENT_BITRIX24_FAILED,
        DomainAxisState.Delivering => AxisState.DELIVERING,
        DomainAxisState.Delivered => AxisState.DELIVERED,
        DomainAxisState.Delivery_Failed => AxisState.DELIVERY_FAILED,
        DomainAxisState.Delivery_Timeout => AxisState.DELIVERY_TIMEOUT,
        DomainAxisState.Imported_To_ERP => AxisState.IMPORTED_TO_ERP,
        DomainAxisState.Saved => AxisState.SAVED,
        DomainAxisState.Approved => AxisState.APPROVED,
        DomainAxisState.Partially_Paid => AxisState.PARTIALLY_PAID,
        DomainAxisState.Paid => AxisState.PAID,
        DomainAxisState.Rejected => AxisState.REJECTED,
        DomainAxisState.Cancelled => AxisState.CANCELLED,
        DomainAxisState.ACKNOWLEDGED_BY_ERP => AxisState.ACKNOWLEDGED_BY_ERP,
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, null),
    };
}
