/*
 * Compares a current and a proposed access policy and returns one planned change line per
 * differing field, each wrapping an ActionChange that carries a field path, old and new wire
 * values and a localized summary line. Top-level fields come first, in a fixed order: admin group,
 * write access, then contact. After them comes at most one line for the company list as a whole.
 * Then every company is visited in ordinal order, giving per-SID level lines, then an owner-check
 * line, then owner additions and removals. The caller's name function turns SIDs into display
 * names and is called only for summaries.
 */
using Lanmedor.Contracts.Settings;

namespace Lanmedor.Settings;

/// <summary>
/// The per-field change lines for the access change engine (D44). Pure: the caller
/// supplies the display-name lookup. A cell absent from the proposal is <c>none</c>.
/// A switch between an empty and a non-empty company list adds one field line for the
/// list itself, next to the per-company lines.
/// </summary>
internal static class AccessDiff
{
    /// <summary>
    /// Stamped onto every ActionChange that Line builds, so all lines from this class share one
    /// category.
    /// </summary>
    private const string Category = "access";

    public static List<AccessChangeService.PlannedLine> Compute(
        RpAccessV1 current,
        RpAccessV1 proposed,
        string? createdAdminGroupName,
        Func<string, string> name)
    {
        var lines = new List<AccessChangeService.PlannedLine>();
        string? currentAdmin = current?.AdminGroupSid;
        // A newly created admin group forces this line even when both SIDs are equal, for example
        // both null.
        if (createdAdminGroupName is not null || !string.Equals(currentAdmin, proposed.AdminGroupSid, StringComparison.Ordinal))
        {
            // A null SID stands for the built-in administrators, so it gets a localized label
            // rather than a name lookup.
            object from = currentAdmin is null ? new SettingsText.Localized("Value_AccessBuiltinAdmins") : name(currentAdmin);
            object to = createdAdminGroupName is not null
                ? createdAdminGroupName
                : proposed.AdminGroupSid is null ? new SettingsText.Localized("Value_AccessBuiltinAdmins") : name(proposed.AdminGroupSid);
            // The new wire value falls back to the created group's name when the proposal has no
            // SID yet.
            lines.Add(Line("admin-group-set", "adminGroupSid", currentAdmin,
                proposed.AdminGroupSid ?? createdAdminGroupName, SettingsText.Line("Line_AccessAdminGroupChanged", from, to)));
        }

        // Nullable comparison, so a missing current policy counts as null and differs from any set
        // write mode.
        if (current?.WriteAccess != proposed.WriteAccess)
        {
            lines.Add(Line("other", "writeAccess", Wire(current?.WriteAccess), Wire(proposed.WriteAccess),
                SettingsText.Line("Line_AccessWriteAccess", WriteLabel(current?.WriteAccess), WriteLabel(proposed.WriteAccess))));
        }

        if (!string.Equals(current?.AdminContact, proposed.AdminContact, StringComparison.Ordinal))
        {
            lines.Add(Line("other", "adminContact", current?.AdminContact, proposed.AdminContact,
                SettingsText.Line("Line_AccessContact", current?.AdminContact, proposed.AdminContact)));
        }

        // A missing list counts as empty; a CompanyId repeated within one side makes ToDictionary
        // throw ArgumentException.
        var currentEntries = (current?.Companies ?? [])
            .ToDictionary(c => c.CompanyId, c => c, StringComparer.Ordinal);
        var proposedEntries = (proposed.Companies ?? [])
            .ToDictionary(c => c.CompanyId, c => c, StringComparer.Ordinal);

        // Only a switch between empty and non-empty adds this line. A change between two non-empty
        // lists adds none here, only the per-company lines below.
        if (currentEntries.Count == 0 && proposedEntries.Count > 0)
        {
            lines.Add(Line("companies-changed", "companies", "[]", "assigned",
                SettingsText.Line("Line_AccessModelB")));
        }
        else if (currentEntries.Count > 0 && proposedEntries.Count == 0)
        {
            lines.Add(Line("companies-cleared", "companies", "assigned", "[]",
                SettingsText.Line("Line_AccessModelA")));
        }

        // The union covers companies that were added, removed or kept, and the ordinal sort makes
        // the line order repeatable.
        foreach (var companyId in currentEntries.Keys.Union(proposedEntries.Keys, StringComparer.Ordinal)
                     .OrderBy(x => x, StringComparer.Ordinal))
        {
            var before = currentEntries.GetValueOrDefault(companyId);
            var after = proposedEntries.GetValueOrDefault(companyId);

            // Each SID from either side's viewers or managers is compared. For example, a SID in
            // Viewers before and in Managers after turns "view" into "manage".
            foreach (var sid in Sids(before).Union(Sids(after), StringComparer.Ordinal)
                         .OrderBy(x => x, StringComparer.Ordinal))
            {
                var o = Level(before, sid);
                var n = Level(after, sid);
                if (o != n)
                {
                    lines.Add(Line("companies-changed", $"companies[{companyId}].access[{sid}]", o, n,
                        SettingsText.Line("Line_AccessCompanyLevel", companyId, name(sid), LevelLabel(o), LevelLabel(n)), companyId));
                }
            }

            // A company missing on one side counts as the enum default, so a new company whose
            // check is the default adds no check line.
            var oldCheck = before?.OutboundOwnerCheck ?? default;
            var newCheck = after?.OutboundOwnerCheck ?? default;
            if (oldCheck != newCheck)
            {
                lines.Add(Line("companies-changed", $"companies[{companyId}].outboundOwnerCheck",
                    Wire(oldCheck), Wire(newCheck),
                    SettingsText.Line("Line_AccessOwnerCheck", companyId, CheckLabel(oldCheck), CheckLabel(newCheck)), companyId));
            }

            var oldOwners = (before?.OutboundOwners ?? []).ToHashSet(StringComparer.Ordinal);
            var newOwners = (after?.OutboundOwners ?? []).ToHashSet(StringComparer.Ordinal);
            // Additions are listed before removals, each sorted ordinally. Owner sets are compared
            // as sets, so reordering the list adds no line.
            foreach (var sid in newOwners.Except(oldOwners).OrderBy(x => x, StringComparer.Ordinal))
            {
                lines.Add(Line("companies-changed", $"companies[{companyId}].outboundOwners", null, sid,
                    SettingsText.Line("Line_AccessOwnerAdded", companyId, name(sid)), companyId));
            }

            foreach (var sid in oldOwners.Except(newOwners).OrderBy(x => x, StringComparer.Ordinal))
            {
                lines.Add(Line("companies-changed", $"companies[{companyId}].outboundOwners", sid, null,
                    SettingsText.Line("Line_AccessOwnerRemoved", companyId, name(sid)), companyId));
            }
        }

        return lines;
    }

    /// <summary>
    /// companyId is left null for top-level fields and set for per-company lines.
    /// </summary>
    private static AccessChangeService.PlannedLine Line(string kind, string field, string? old, string? @new,
        SummaryLine line, string? companyId = null)
        => new(kind, new ActionChange(Category, field, old, @new, line, companyId));

    private static IEnumerable<string> Sids(CompanyAccessV1? entry)
        => (entry?.Viewers ?? []).Concat(entry?.Managers ?? []);

    private static string Level(CompanyAccessV1? entry, string sid)
    {
        // Managers are checked first, so a SID listed as both manager and viewer reads as
        // "manage".
        if (entry?.Managers?.Contains(sid, StringComparer.Ordinal) == true) return "manage";
        if (entry?.Viewers?.Contains(sid, StringComparer.Ordinal) == true) return "view";
        return "none";
    }

    /// <summary>
    /// Any level other than "manage" or "view", in practice "none", maps to the None label.
    /// </summary>
    private static SettingsText.Localized LevelLabel(string level) => new(level switch
    {
        "manage" => "Value_AccessManage",
        "view" => "Value_AccessView",
        _ => "Value_AccessNone",
    });

    private static SettingsText.Localized WriteLabel(AccessWriteMode? mode) => new(mode switch
    {
        AccessWriteMode.Admins => "Value_WriteAccessAdmins",
        AccessWriteMode.Interactive => "Value_WriteAccessInteractive",
        _ => "Value_WriteAccessDefault",
    });

    private static SettingsText.Localized CheckLabel(OutboundOwnerCheck check) => new(check switch
    {
        OutboundOwnerCheck.Warn => "Value_OwnerCheckWarn",
        OutboundOwnerCheck.Enforce => "Value_OwnerCheckEnforce",
        _ => "Value_OwnerCheckOff",
    });

    /// <summary>Null when the field is absent.</summary>
    private static string? Wire(AccessWriteMode? mode) => mode switch
    {
        AccessWriteMode.Admins => "admins",
        AccessWriteMode.Interactive => "interactive",
        _ => null,
    };

    /// <summary>
    /// Any value other than Warn or Enforce is written as "off", matching CheckLabel's fallback.
    /// </summary>
    private static string Wire(OutboundOwnerCheck check) => check switch
    {
        OutboundOwnerCheck.Warn => "warn",
        OutboundOwnerCheck.Enforce => "enforce",
        _ => "off",
    };
}
