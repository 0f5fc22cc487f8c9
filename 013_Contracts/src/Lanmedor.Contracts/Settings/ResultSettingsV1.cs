namespace Lanmedor.Contracts.Settings;

/// <summary>
/// Embedded under <see cref="ResultUpdateSettingsV1.HighConfidence"/>,
/// <see cref="ResultUpdateSettingsV1.LowConfidence"/>,
/// <see cref="ResultUpdateSettingsV1.HighFieldConfidence"/>,
/// and <see cref="ResultUpdateSettingsV1.LowFieldConfidence"/>.
/// Intake eligibility gate for one work pool (spec §5.4).
/// </summary>
public sealed record ResultSettingsV1
{
    /// <summary>Enable OMR branch. Save-time invariant: at least one of OMR/XFA true.</summary>
    public required bool UseOmr { get; init; }

    /// <summary>Enable XFA branch. Save-time invariant: see <see cref="UseOmr"/>.</summary>
    public required bool UseXfa { get; init; }
}
