namespace Lanmedor.Core.Domain;

/// <summary>The spellings the wire, the folders and the event ids use for the domain values:
/// the same as the JSON names of their Lanmedor.Contracts twins.</summary>
public static class WireNames
{
    public static string ToWire(this ModuleId module) => module switch
    {
        ModuleId.Pu => "PU",
        ModuleId.Ju => "JU",
        ModuleId.Skld => "SKLD",
        ModuleId.Serv => "SERV",
        _ => throw new ArgumentOutOfRangeException(nameof(module), module, null),
    };

    public static string ToWire(this CompanyMode mode) => mode switch
    {
        CompanyMode.Live => "live",
        CompanyMode.Sandbox => "sandbox",
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null),
    };

    public static string ToWire(this Axis axis) => axis switch
    {
        Axis.Submit => "Transfer",
        Axis.Validation => "Validation",
        Axis.Delivery => "Delivery",
        Axis.Tdd => "Tdd",
        Axis.InboundReceive => "Inbound",
        _ => throw new ArgumentOutOfRangeException(nameof(axis), axis, null),
    };
}
