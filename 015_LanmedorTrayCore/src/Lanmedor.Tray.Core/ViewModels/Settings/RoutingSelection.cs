using Lanmedor.Contracts;

namespace Lanmedor.Tray.Core.Wizard;

/// <summary>
/// One row of the read-only intake-routing table — pure data.
/// </summary>
public sealed record RoutingSelection(string ParticipantId, ModuleId Module, string Dic);
