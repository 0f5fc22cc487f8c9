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
        return settings.Routing.Select(r => new RoutingTarget(r.ParticipantId, r.CompanyId, Module(r.Module), r.Dic, r.Active)).ToList();
    }

    public static IReadOnlyList<Company> Companies(RpSettingsV1 settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.Companies
            .Select(c => new Company(c.CompanyId, c.Mode == Contracts.CompanyMode.Direct ? Domain.CompanyMode.Direct : Domain.CompanyMode.Integrated,
                c.Branches.Select(b => new Branch(Module(b.Module), b.Dic)).ToList()))
            .ToList();
    }

    private static Domain.ModuleId Module(Contracts.ModuleId module) => module switch
    {
        Contracts.ModuleId.BasedKeyOnly => Domain.ModuleId.BasedKeyOnly,
        Contracts.ModuleId.BasedAcctOrKey => Domain.ModuleId.BasedAcctOrKey,
        Contracts.ModuleId.BasedIbanOrKey => Domain.ModuleId.BasedIbanOrKey,
        Contracts.ModuleId.Other => Domain.ModuleId.Other,
        _ => throw new ArgumentOutOfRangeException(nameof(module)),
    };
}
