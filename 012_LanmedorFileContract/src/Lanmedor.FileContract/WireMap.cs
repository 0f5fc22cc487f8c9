/*
 * Converts between domain enums and the wire contract's enums with exhaustive switches. Module and
 * axis map both ways; mode and state map only from domain to wire. Any unlisted value throws
 * ArgumentOutOfRangeException naming the argument.
 */
using Lanmedor.Contracts;
using DomainAxis = Lanmedor.Core.Domain.Axis;
using DomainAxisState = Lanmedor.Core.Domain.AxisState;
using DomainCompanyMode = Lanmedor.Core.Domain.CompanyMode;
using DomainModuleId = Lanmedor.Core.Domain.ModuleId;

namespace Lanmedor.FileContract;

/// <summary>The total, exhaustively-switched mapping between domain values and the wire contract's own enums.</summary>
internal static class WireMap {
    /// <summary>
    /// Inverse of the next method; the two must list the same four pairs.
    /// </summary>
    public static ModuleId Module(DomainModuleId module) => module switch {
        DomainModuleId.Pu => ModuleId.PU,
        DomainModuleId.Ju => ModuleId.JU,
        DomainModuleId.Skld => ModuleId.SKLD,
        DomainModuleId.Serv => ModuleId.SERV,
        _ => throw new ArgumentOutOfRangeException(nameof(module), module, null),
    };

    public static DomainModuleId Module(ModuleId module) => module switch {
        ModuleId.PU => DomainModuleId.Pu,
        ModuleId.JU => DomainModuleId.Ju,
        ModuleId.SKLD => DomainModuleId.Skld,
        ModuleId.SERV => DomainModuleId.Serv,
        _ => throw new ArgumentOutOfRangeException(nameof(module), module, null),
    };

    /// <summary>
    /// There is no wire-to-domain mapping for mode.
    /// </summary>
    public static CompanyMode Mode(DomainCompanyMode mode) => mode switch {
        DomainCompanyMode.Live => CompanyMode.Live,
        DomainCompanyMode.Sandbox => CompanyMode.Sandbox,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null),
    };

    /// <summary>
    /// Two names differ across the boundary: Submit becomes Transfer and InboundReceive becomes
    /// Inbound. The reverse method below must mirror these pairs.
    /// </summary>
    public static StatusAxis Axis(DomainAxis axis) => axis switch {
        DomainAxis.Submit => StatusAxis.Transfer,
        DomainAxis.Validation => StatusAxis.Validation,
        DomainAxis.Delivery => StatusAxis.Delivery,
        DomainAxis.Tdd => StatusAxis.Tdd,
        DomainAxis.InboundReceive => StatusAxis.Inbound,
        _ => throw new ArgumentOutOfRangeException(nameof(axis), axis, null),
    };

    public static DomainAxis Axis(StatusAxis axis) => axis switch {
        StatusAxis.Transfer => DomainAxis.Submit,
        StatusAxis.Validation => DomainAxis.Validation,
        StatusAxis.Delivery => DomainAxis.Delivery,
        StatusAxis.Tdd => DomainAxis.Tdd,
        StatusAxis.Inbound => DomainAxis.InboundReceive,
        _ => throw new ArgumentOutOfRangeException(nameof(axis), axis, null),
    };

    /// <summary>
    /// Domain to wire only. Several wire names carry extra wording, for example Delivered to
    /// DeliveredToC3 and Stored to StoredForErp. Acknowledged maps to AcknowledgedByErp, which
    /// StatusFileWriter refuses to write.
    /// </summary>
    public static AxisState State(DomainAxisState state) => state switch {
        DomainAxisState.AcceptedByBelberia => AxisState.AcceptedByGordulitch,
        DomainAxisState.RetryPending => AxisState.RetryPending,
        DomainAxisState.PermanentError => AxisState.PermanentError,
        DomainAxisState.Rejected => AxisState.Rejected,
        DomainAxisState.Unknown => AxisState.Unknown,
        DomainAxisState.Delivered => AxisState.DeliveredToC3,
        DomainAxisState.DeliveryError => AxisState.DeliveryError,
        DomainAxisState.NotRequired => AxisState.NotRequired,
        DomainAxisState.NotStarted => AxisState.NotStarted,
        DomainAxisState.Sent => AxisState.Sent,
        DomainAxisState.Confirmed => AxisState.Confirmed,
        DomainAxisState.RejectedByFs => AxisState.RejectedByFs,
        DomainAxisState.NotFiled => AxisState.NotFiled,
        DomainAxisState.CorrectionRequired => AxisState.CorrectionRequired,
        DomainAxisState.Withdrawn => AxisState.Withdrawn,
        DomainAxisState.Superseded => AxisState.Superseded,
        DomainAxisState.Stored => AxisState.StoredForErp,
        DomainAxisState.Acknowledged => AxisState.AcknowledgedByErp,
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, null),
    };
}
