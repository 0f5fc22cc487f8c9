using Lanmedor.Contracts;

namespace Lanmedor.Tray.Core.ViewModels.Routing;

/// <summary>One place a route can send a lookup: a dictionary of a module the user has.</summary>
public sealed record RoutingTargetOption(ModuleId Module, string Dic)
{
    /// <summary>
    /// Shown text: the module's readable name, a middle dot, then the dictionary.
    /// </summary>
    public string Label => RoutingRuleRow.ModuleText(Module) + " · " + Dic;
}
