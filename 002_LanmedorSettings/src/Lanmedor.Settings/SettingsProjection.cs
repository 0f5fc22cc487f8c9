/*
 * Projects a contract settings snapshot onto engine domain objects, turning routing rules into
 * routing targets and companies into companies with their branches. Both public methods reject a
 * null snapshot and share one module mapping, which throws on any module outside the four it
 * knows.
 */
using Lanmedor.Contracts.Settings;
using Lanmedor.Core.Domain;
using Domain = Lanmedor.Core.Domain;

namespace Lanmedor.Settings;

/// <summary>Maps the versioned contract model onto the engine's intrinsic domain model.</summary>
public static class SettingsProjection
{
    /// <summary>Routing rules become the engine routing table, each keeping its active flag.</summary>
    public static IReadOnlyList<RoutingTarget> RoutingTable(RpSettingsV1 settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // ToList makes the projection eager, so an unknown module throws here rather than later
        // when the result is enumerated.
        return settings.Routing.Select(r => new RoutingTarget(r.ParticipantId, r.CompanyId, Module(r.Module), r.Dic, r.Active)).ToList();
    }

    public static IReadOnlyList<Company> Companies(RpSettingsV1 settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Only a Live contract mode maps to Live; every other contract mode maps to Sandbox.
        return settings.Companies
            .Select(c => new Company(c.CompanyId, c.Mode == Contracts.CompanyMode.Live ? Domain.CompanyMode.Live : Domain.CompanyMode.Sandbox,
                c.Branches.Select(b => new Branch(Module(b.Module), b.Dic)).ToList()))
            .ToList();
    }

    private static Domain.ModuleId Module(Contracts.ModuleId module) => module switch
    {
        Contracts.ModuleId.PU => Domain.ModuleId.Pu,
        Contracts.ModuleId.JU => Domain.ModuleId.Ju,
        Contracts.ModuleId.SKLD => Domain.ModuleId.Skld,
        Contracts.ModuleId.SERV => Domain.ModuleId.Serv,
        _ => throw new ArgumentOutOfRangeException(nameof(module)),
    };
}
