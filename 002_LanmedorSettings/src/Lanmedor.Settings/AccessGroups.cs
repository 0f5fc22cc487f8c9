using System.Text.Json.Serialization;

namespace Lanmedor.Settings;

/// <summary>A SID with its resolved name (<see langword="null"/> when it does not resolve).</summary>
public sealed record AccountName(string Sid, string? Name, bool IsGroup);

/// <summary>A group the access policy names; its members are listed only for an RP-managed group
/// whose membership can be read.</summary>
public sealed record AccessGroupView(
    string GroupSid, string? Name, bool RpManaged, IReadOnlyList<AccountName>? Members);

/// <summary>One group operation of an access save. A member operation without a group targets the
/// group the same save creates.</summary>
public sealed record AccessGroupOp(AccessGroupOpKind Kind, string? GroupSid = null, string? MemberSid = null);

/// <summary>The kinds of <see cref="AccessGroupOp"/>.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<AccessGroupOpKind>))]
public enum AccessGroupOpKind
{
    /// <summary>Create the RP-managed administrators group.</summary>
    CreateAdminGroup,

    /// <summary>Create the RP-managed ERP users group.</summary>
    CreateErpUsersGroup,

    AddMember,

    RemoveMember,
}

/// <summary>The modes of the elevated administrator bootstrap (<c>--admin-bootstrap add-self |
/// take-over | restore-last-good</c>).</summary>
[JsonConverter(typeof(JsonStringEnumConverter<AdminBootstrapMode>))]
public enum AdminBootstrapMode
{
    /// <summary>Add the caller to the RP administrators group of a usable (or absent) policy.</summary>
    AddSelf,

    /// <summary>Make the caller an RP administrator even of a damaged policy, whose company
    /// assignments are then not carried over.</summary>
    TakeOver,

    /// <summary>Put the last good copy of a damaged policy back in place.</summary>
    RestoreLastGood,
}
