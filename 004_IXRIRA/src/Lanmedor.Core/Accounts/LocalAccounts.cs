namespace Lanmedor.Core;

/// <summary>The machine's local users and groups, and the RP-managed groups among them. Only an
/// RP-managed group (one whose comment carries the <see cref="RpManagedGroups"/> marker) takes
/// membership edits.</summary>
public interface ILocalAccounts
{
    /// <summary>The active local users, then the local groups.</summary>
    IReadOnlyList<LocalAccount> List();

    /// <summary>The account name behind a SID, or <see langword="null"/> when it does not resolve.</summary>
    string? ResolveName(string sid);

    bool IsGroup(string sid);

    bool IsRpManagedGroup(string groupSid);

    /// <summary>The member SIDs of a local group, or <see langword="null"/> when they cannot be read.</summary>
    IReadOnlyList<string>? MembersOf(string groupSid);

    /// <summary>The SID of the RP-managed group of this purpose, or <see langword="null"/>.</summary>
    string? FindRpManagedGroup(RpManagedGroupPurpose purpose);

    /// <summary>Creates the RP-managed group of this purpose, or returns the one there is; its SID.</summary>
    /// <exception cref="LocalAccountsException">The group could not be created.</exception>
    string CreateRpManagedGroup(RpManagedGroupPurpose purpose, bool slovakName);

    /// <exception cref="LocalAccountsException">The group is not RP-managed, or the edit failed.</exception>
    void AddMember(string groupSid, string memberSid);

    /// <exception cref="LocalAccountsException">The group is not RP-managed, or the edit failed.</exception>
    void RemoveMember(string groupSid, string memberSid);

    bool IsDomainJoined { get; }

    /// <summary>The machine's domain account (<c>DOMAIN\MACHINE$</c>), or <see langword="null"/>
    /// on a workgroup machine.</summary>
    string? ComputerAccountName { get; }
}

/// <summary>One local account. <paramref name="MemberCount"/> is known only for a group.</summary>
public sealed record LocalAccount(
    string Sid,
    string Name,
    string? FullName,
    LocalAccountKind Kind,
    int? MemberCount = null,
    bool RpManaged = false);

/// <summary>The kind of a local account; users are listed first.</summary>
public enum LocalAccountKind
{
    User,
    Group,
}

/// <summary>What an RP-managed group is for.</summary>
public enum RpManagedGroupPurpose
{
    /// <summary>The RP administrators, who approve access decisions.</summary>
    Administrators,

    /// <summary>The ERP users, who are granted the root's folders.</summary>
    ErpUsers,
}

/// <summary>The names and the comment marker of the RP-managed groups.</summary>
public static class RpManagedGroups
{
    private const string Marker = "[rp-managed:";

    /// <summary>The name a new group of this purpose gets.</summary>
    public static string Name(RpManagedGroupPurpose purpose, bool slovak) => purpose switch
    {
        RpManagedGroupPurpose.Administrators => slovak ? "RP Správcovia" : "RP Administrators",
        RpManagedGroupPurpose.ErpUsers => slovak ? "RP Používatelia ERP" : "RP ERP Users",
        _ => throw new ArgumentOutOfRangeException(nameof(purpose)),
    };

    /// <summary>The group comment that marks the group as RP-managed for this purpose.</summary>
    public static string Comment(RpManagedGroupPurpose purpose) =>
        "Lanmedor Resident Agent " + Marker + Token(purpose) + "]";

    /// <summary>The purpose a group comment marks, or <see langword="null"/> for an unmarked group.</summary>
    public static RpManagedGroupPurpose? PurposeOf(string? comment)
    {
        if (comment is null) return null;
        foreach (var purpose in Enum.GetValues<RpManagedGroupPurpose>())
        {
            if (comment.Contains(Marker + Token(purpose) + "]", StringComparison.Ordinal)) return purpose;
        }
        return null;
    }

    public static bool IsRpManagedComment(string? comment) => PurposeOf(comment) is not null;

    private static string Token(RpManagedGroupPurpose purpose) => purpose switch
    {
        RpManagedGroupPurpose.Administrators => "administrators",
        RpManagedGroupPurpose.ErpUsers => "erp-users",
        _ => throw new ArgumentOutOfRangeException(nameof(purpose)),
    };
}

/// <summary>A local account or group operation failed; <see cref="Code"/> is its closed code.</summary>
public sealed class LocalAccountsException : Exception
{
    public LocalAccountsException(string code)
        : base(code) => Code = code;

    public string Code { get; }

    /// <summary>The native status of the failed call, where there was one.</summary>
    public int? NativeStatus { get; init; }
}
