/*
 * Declares immutable view records for an access-policy snapshot and for admin contact details,
 * plus a static catalog of string result codes for access changes. The codes are plain constants,
 * and one read-only list gathers them in declaration order.
 */
using Lanmedor.Contracts.Settings;
using System.Collections.Generic;
using System.Text.Json;

namespace Lanmedor.Settings;

/// <summary>
/// Record equality compares each member by value, but Names and the nullable Document compare by
/// reference, so two views with equal list contents can still differ.
/// </summary>
public sealed record AccessPolicyView(RpAccessV1? Document, string Fingerprint, bool Exists, bool Usable,
    IReadOnlyList<AccountName> Names, AccessGroupView? AdminGroup, bool LastGoodAvailable);

/// <summary>
/// Contact is nullable, so readers must handle a view that has names but no contact.
/// </summary>
public sealed record AdminContactsView(IReadOnlyList<string> AdminNames, bool NamesAreGroup, string? Contact);

/// Shell access-change result: conflict, invalid, unresolvable, last-admin, non-RP group,
/// local/OS group failure, bootstrap, lease, remote/protected folder, pending root, autostart write, Lease-write failure.
public static class AccessChangeCodes
{
    /// <summary>
    /// Const values are inlined into calling assemblies, so changing one needs callers rebuilt.
    /// </summary>
    public const string Conflict = "access_change_conflict";
    public const string Invalid = "access_change_invalid";
    public const string AccountUnresolvable = "account_unresolvable";
    public const string LastAdmin = "access_last_admin";
    public const string GroupNotRpManaged = "group_not_rp_managed";
    public const string LocalGroupFailed = "local_group_failed";
    public const string BootstrapNotElevated = "bootstrap_not_elevated";
    public const string BootstrapAdminGroupForeign = "bootstrap_admin_group_foreign";
    public const string LeaseOwnerAlive = "lease_owner_alive";
    public const string LeaseNotForeign = "lease_not_foreign";
    public const string FolderFixRemote = "folder_fix_remote";
    public const string FolderFixReadbackMismatch = "folder_fix_readback_mismatch";
    public const string FolderFixProtected = "folder_fix_protected";
    public const string PendingRootNone = "pending_root_none";
    public const string AutostartWriteFailed = "autostart_write_failed";
    public const string LeaseWriteFailed = "lease_write_failed";

    /// <summary>
    /// Built once at type initialization and holds all sixteen codes; a new constant is absent here
    /// unless also added to this list.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Conflict, Invalid, AccountUnresolvable, LastAdmin, GroupNotRpManaged, LocalGroupFailed, BootstrapNotElevated, BootstrapAdminGroupForeign,
        LeaseOwnerAlive, LeaseNotForeign, FolderFixRemote, FolderFixReadbackMismatch, FolderFixProtected, PendingRootNone, AutostartWriteFailed,
        LeaseWriteFailed
    ];
}
