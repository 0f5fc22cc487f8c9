/*
 * Implements ILocalAccounts with an empty directory: every query answers empty, null or false, and
 * each call that would create or edit a group throws LocalAccountsException with one fixed code.
 */
namespace Lanmedor.Core;

/// <summary>A host with no local account directory: nothing is listed or resolves, and a group
/// cannot be created or edited.</summary>
public sealed class NoLocalAccounts : ILocalAccounts
{
    /// <summary>
    /// Holds no state, so one shared instance serves every caller.
    /// </summary>
    public static readonly NoLocalAccounts Instance = new();

    private const string FailedCode = "local_group_failed";

    public IReadOnlyList<LocalAccount> List() => [];

    public string? ResolveName(string sid) => null;

    public bool IsGroup(string sid) => false;

    public bool IsRpManagedGroup(string groupSid) => false;

    public IReadOnlyList<string>? MembersOf(string groupSid) => null;

    public string? FindRpManagedGroup(RpManagedGroupPurpose purpose) => null;

    /// <summary>
    /// No group is ever created, so callers must catch LocalAccountsException rather than expect a
    /// SID.
    /// </summary>
    public string CreateRpManagedGroup(RpManagedGroupPurpose purpose, bool slovakName) => throw new LocalAccountsException(FailedCode);

    public void AddMember(string groupSid, string memberSid) => throw new LocalAccountsException(FailedCode);

    public void RemoveMember(string groupSid, string memberSid) => throw new LocalAccountsException(FailedCode);

    public bool IsDomainJoined => false;

    public string? ComputerAccountName => null;
}
