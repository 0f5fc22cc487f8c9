namespace Lanmedor.Ipc;

/// <summary>
/// Per-company effective permissions inside a <see cref="GetCallerCapabilitiesResult"/>.
/// </summary>
public sealed record CompanyCapability(string CompanyId, bool Manage);
