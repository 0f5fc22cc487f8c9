using Lanmedor.Core;
using Lanmedor.Settings;

namespace Lanmedor.Ipc;

/// <summary>Who to ask for access (<c>GetAdminContacts</c>): the administrators' names and the contact line.</summary>
public sealed record GetAdminContactsResult(IReadOnlyList<string> AdminNames, bool NamesAreGroup, string? Contact);

/// <summary>The access policy as the wizards read it, with the machine autostart state (null when unknown) and the host model.</summary>
public sealed record GetAccessPolicyResult(AccessPolicyView Policy, bool? MachineAutostart, bool MultiSessionHost);

/// <summary>The local accounts the access wizards pick from.</summary>
public sealed record ListLocalAccountsResult(IReadOnlyList<LocalAccount> Accounts, bool DomainJoined, string? ComputerAccountName);
