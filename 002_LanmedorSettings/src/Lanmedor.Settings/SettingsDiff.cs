/*
 * Turns two settings snapshots, plus a list of explicit key changes, into an ordered list of
 * change rows for an audit detail. Compute walks the sections in a fixed order and hands one
 * shared list to private helpers that append to it. Those helpers cover scalar fields, suspended
 * keys, companies with their branches and key expiry, and routing rules. Per-company and per-rule
 * sections index both sides by id with ordinal comparison and visit ids in ordinal order, so the
 * same input always gives the same row order. RoutingDiffers and RemovedCompanies are separate
 * queries over the same snapshot types and add no rows.
 */
using Lanmedor.Contracts;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;

namespace Lanmedor.Settings;

/// <summary>
/// Field-level change computation between two snapshots.
/// </summary>
internal static partial class SettingsDiff
{
    /// <summary>
    /// Machine-readable marker carried in <see cref="SettingChange.Old"/>/<see cref="SettingChange.New"/> of `key`-category rows for a
    /// replaced key. "replaced" tells the operator a new key was minted without revealing a byte of it.
    /// </summary>
    internal const string KeyReplaced = "replaced";

    /// <summary>Marker for a removed key.</summary>
    internal const string KeyRemoved = "removed";

    /// <summary>
    /// Marker for a key that stays stored but is no longer presented because its origin no longer matches `server.baseUrl`.
    /// `Company` carries the suspended company id.
    /// </summary>
    internal const string KeySuspended = "suspended";

    /// <summary>Machine-readable breaker value in `old`/`new` wire strings (the value then lives in the summary line).</summary>
    internal const string BreakerResetValue = "reset";

    /// <summary>A breaker-reset change, which is never inferred by diff (breaker state is runtime state, not a column, so two snapshots
    /// cannot reveal a reset happened).</summary>
    public static SettingChange BreakerReset(string companyId) => new(
        Category: "breaker",
        Field: $"companies[{companyId}].identityBreaker",
        Old: null,
        New: BreakerResetValue,
        Line: SettingsText.Line("Line_BreakerReset", companyId),
        CompanyId: companyId);

    /// <summary>Every snapshot difference, in a stable order for the audit detail.</summary>
    public static List<SettingChange> Compute(RpSettingsV1 current, RpSettingsV1 proposed, IReadOnlyList<KeyChange> keys)
    {
        // Each helper below appends to this list in call order, and that call order is the order
        // of the audit detail.
        var changes = new List<SettingChange>();

        // An ordinal comparison: two nulls count as equal, and null against a value counts as a
        // change.
        if (!string.Equals(current.Root, proposed.Root, StringComparison.Ordinal))
            changes.Add(new SettingChange("root", "root", current.Root, proposed.Root,
                SettingsText.Line("Line_ValueChanged", new SettingsText.Localized("Field_root"), current.Root, proposed.Root)));

        if (!string.Equals(current.PendingRoot, proposed.PendingRoot, StringComparison.Ordinal))
        {
            // The text depends only on the proposed side: clearing uses the old value, and setting
            // or moving uses the new one.
            var line = proposed.PendingRoot is null
                ? SettingsText.Line("Line_PendingRootCleared", current.PendingRoot)
                : SettingsText.Line("Line_PendingRootSet", proposed.PendingRoot);
            changes.Add(new SettingChange("root", "pendingRoot", current.PendingRoot, proposed.PendingRoot, line));
        }

        Scalar(changes, "server", "server.baseUrl", current.Server.BaseUrl, proposed.Server.BaseUrl);
        Scalar(changes, "server", "server.portalUrl", current.Server.PortalUrl, proposed.Server.PortalUrl);

        // Suspended keys come before companies, and both skip any company that already has an
        // entry in keys, so a company never gets a second key row from them.
        SuspendedKeys(changes, current, proposed, keys);
        Companies(changes, current.Companies, proposed.Companies, keys);

        // Explicit key changes come after all company rows and are sorted by ordinal company id. A
        // removed company that appears in keys gets its only key row here.
        foreach (var key in keys.OrderBy(k => k.CompanyId, StringComparer.Ordinal))
        {
            // A null NewKey means removal. Old is always null, so no key material goes into the
            // wire strings.
            var replaced = key.NewKey is not null;
            changes.Add(new SettingChange(
                "key",
                $"companies[{key.CompanyId}].key",
                Old: null,
                New: replaced ? KeyReplaced : KeyRemoved,
                Line: SettingsText.Line(replaced ? "Line_KeyReplaced" : "Line_KeyRemoved", key.CompanyId),
                CompanyId: key.CompanyId));
        }

        Routing(changes, current.Routing, proposed.Routing);

        Scalar(changes, "scan", "scanIntervalSeconds", current.ScanIntervalSeconds, proposed.ScanIntervalSeconds);
        Scalar(changes, "retry", "retryCap", current.RetryCap, proposed.RetryCap);
        Scalar(changes, "sse", "sseMaxCompanies", current.SseMaxCompanies, proposed.SseMaxCompanies);
        Scalar(changes, "disk", "disk.warningPercent", current.Disk.WarningPercent, proposed.Disk.WarningPercent);
        // InGb only changes the human line; Old and New still carry the raw byte counts.
        Scalar(changes, "disk", "disk.warningBytes", current.Disk.WarningBytes, proposed.Disk.WarningBytes, InGb);
        Scalar(changes, "disk", "disk.criticalPercent", current.Disk.CriticalPercent, proposed.Disk.CriticalPercent);
        Scalar(changes, "disk", "disk.criticalBytes", current.Disk.CriticalBytes, proposed.Disk.CriticalBytes, InGb);
        Scalar(changes, "update", "update.enabled", current.Update.Enabled, proposed.Update.Enabled);
        Scalar(changes, "update", "update.windowStart", current.Update.WindowStart, proposed.Update.WindowStart);
        Scalar(changes, "update", "update.windowEnd", current.Update.WindowEnd, proposed.Update.WindowEnd);
        Scalar(changes, "inbound", "inbound.writeManifest", current.WriteInboundManifest, proposed.WriteInboundManifest);

        return changes;
    }

    /// <summary>
    /// Whether the proposed routing rules differ from the current ones. Order carries no meaning: both lists are compared after
    /// sorting by participant id.
    /// </summary>
    public static bool RoutingDiffers(IReadOnlyList<RoutingRuleV1> current, IReadOnlyList<RoutingRuleV1> proposed)
    {
        // A count mismatch short-circuits. When counts are equal, [A,B] and [B,A] compare equal
        // after sorting by participant id, because OrderBy is stable. Rules that share a
        // participant id keep their input order, so swapping two of them counts as a difference.
        if (current.Count != proposed.Count)
            return true;

        var left = current.OrderBy(r => r.ParticipantId, StringComparer.Ordinal);
        var right = proposed.OrderBy(r => r.ParticipantId, StringComparer.Ordinal);
        return !left.SequenceEqual(right);
    }

    /// <summary>
    /// `key` rows for stored credentials that stay in place but are no longer presented to any company client (origin binding).
    /// Computed only when the origin actually moves: a suspended credential is one whose company is still there and whose key is
    /// not being replaced or removed.
    /// </summary>
    private static void SuspendedKeys(
        List<SettingChange> changes,
        RpSettingsV1 current,
        RpSettingsV1 proposed,
        IReadOnlyList<KeyChange> keys)
    {
        // No rows are produced when the current origin is null or when the origin is unchanged. A
        // non-null old origin with a null new origin still produces rows, with an empty origin in
        // the line.
        var old = KeyOriginBinding.OriginOf(current.Server.BaseUrl);
        var new_ = KeyOriginBinding.OriginOf(proposed.Server.BaseUrl);
        if (old is null || string.Equals(old, new_, StringComparison.Ordinal))
            return;

        // Only companies on both sides count. Removed companies get key rows in Companies, and
        // added ones have no stored key to suspend.
        var surviving = current.Companies.Select(c => c.CompanyId)
            .Intersect(proposed.Companies.Select(c => c.CompanyId), StringComparer.Ordinal);

        foreach (var id in surviving.Where(id => !keys.Any(k => string.Equals(k.CompanyId, id, StringComparison.Ordinal))).Order(StringComparer.Ordinal))
            changes.Add(new SettingChange(
                "key", $"companies[{id}].key", Old: null, New: KeySuspended,
                Line: SettingsText.Line("Line_KeySuspended", id, new_ ?? string.Empty),
                CompanyId: id));
    }

    /// <summary>
    /// Emits one row when the values differ. Old and New go through Invariant, while the line gets
    /// either the raw values or the values mapped by shown.
    /// </summary>
    private static void Scalar<T>(
        List<SettingChange> changes,
        string category,
        string field,
        T old,
        T @new,
        Func<T, object>? shown = null)
    {
        if (EqualityComparer<T>.Default.Equals(old, @new))
            return;

        // The localization key comes from the field path with dots turned into underscores, so
        // "disk.warningBytes" becomes "Field_disk_warningBytes".
        changes.Add(new SettingChange(
            category, field, Old: Invariant(old), New: Invariant(@new),
            Line: SettingsText.Line(
                "Line_ValueChanged",
                new SettingsText.Localized("Field_" + field.Replace('.', '_')),
                shown is null ? old : shown(old),
                shown is null ? @new : shown(@new))));
    }

    /// <summary>
    /// Boxes the byte count in a Gigabytes value so the line text can format it; the wire strings
    /// are not affected.
    /// </summary>
    private static object InGb(long bytes) => new SettingsText.Gigabytes(bytes);

    /// <summary>
    /// Company ids present in the current snapshot but missing from the proposed one, in ordinal order.
    /// </summary>
    public static IReadOnlyList<string> RemovedCompanies(RpSettingsV1 current, RpSettingsV1 proposed) =>
    [
        .. current.Companies.Select(c => c.CompanyId)
            .Except(proposed.Companies.Select(c => c.CompanyId), StringComparer.Ordinal)
            .Order(StringComparer.Ordinal),
    ];

    private static void Companies(
        List<SettingChange> changes,
        IReadOnlyList<CompanySettingsV1> current,
        IReadOnlyList<CompanySettingsV1> proposed,
        IReadOnlyList<KeyChange> keys)
    {
        // ToDictionary throws if a snapshot lists the same company id twice, which aborts the
        // whole Compute.
        var before = current.ToDictionary(c => c.CompanyId, StringComparer.Ordinal);
        var after = proposed.ToDictionary(c => c.CompanyId, StringComparer.Ordinal);

        // Each id in the ordinal union is classified as removed, added, or present on both sides.
        foreach (var id in before.Keys.Union(after.Keys, StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            var path = $"companies[{id}]";
            before.TryGetValue(id, out var old);
            after.TryGetValue(id, out var new_);

            // A removed company records its old mode. It also gets a key-removed row unless keys
            // already covers it, in which case the Compute loop emits that row.
            if (old is not null && new_ is null)
            {
                changes.Add(new SettingChange("company", path, WireMode(old.Mode), null, SettingsText.Line("Line_CompanyRemoved", id), id));
                if (!keys.Any(k => string.Equals(k.CompanyId, id, StringComparison.Ordinal)))
                    changes.Add(new SettingChange("key", $"{path}.key", null, KeyRemoved, SettingsText.Line("Line_KeyRemoved", id), id));
                continue;
            }

            // An added company is diffed against an empty branch list and a null expiry, so every
            // branch shows as added and any expiry shows as set.
            if (old is null && new_ is not null)
            {
                changes.Add(new SettingChange("company", path, null, WireMode(new_.Mode), SettingsText.Line("Line_CompanyAdded", id, ModeLabel(new_.Mode)), id));
                Branches(changes, id, [], new_.Branches);
                KeyExpiry(changes, id, null, new_.KeyExpiresAt);
                continue;
            }

            // Both sides are non-null here, because the two one-sided cases continued above.
            var o = old!;
            var n = new_!;
            if (o.Mode != n.Mode)
                changes.Add(new SettingChange("company", $"{path}.mode", WireMode(o.Mode), WireMode(n.Mode),
                    SettingsText.Line("Line_CompanyModeChanged", id, ModeLabel(o.Mode), ModeLabel(n.Mode)), id));
            // Branches are compared as sets, so a company whose mode changed can still get branch
            // rows in the same pass.
            Branches(changes, id, o.Branches, n.Branches);

            KeyExpiry(changes, id, o.KeyExpiresAt, n.KeyExpiresAt);
        }
    }

    private static void KeyExpiry(List<SettingChange> changes, string companyId, DateTimeOffset? old, DateTimeOffset? new_)
    {
        // Nullable equality treats two nulls as equal. DateTimeOffset equality compares instants,
        // so the same instant written with different offsets produces no row.
        if (old == new_)
            return;

        changes.Add(new SettingChange(
            "company",
            $"companies[{companyId}].keyExpiresAt",
            Old: UtcText(old),
            New: UtcText(new_),
            Line: SettingsText.Line("Line_KeyExpiryChanged", companyId, DateText(old), DateText(new_)),
            CompanyId: companyId));
    }

    private static string? UtcText(DateTimeOffset? value) => value is null ? null : RpTime.FormatUtc(value.Value);

    /// <summary>
    /// The line shows only the UTC calendar date, so an instant late in the day at a negative
    /// offset can fall on the next date.
    /// </summary>
    private static DateOnly? DateText(DateTimeOffset? value) => value is null ? null : DateOnly.FromDateTime(value.Value.UtcDateTime);

    /// <summary>
    /// Except compares with default equality and also removes duplicates. A branch that differs in
    /// any property therefore shows up as one removal plus one addition.
    /// </summary>
    private static void Branches(List<SettingChange> changes, string companyId, IReadOnlyList<BranchSettingsV1> old, IReadOnlyList<BranchSettingsV1> new_)
    {
        var path = $"companies[{companyId}].branches";

        foreach (var branch in Ordered(old.Except(new_)))
            changes.Add(new SettingChange("company", path, BranchText(branch), null, SettingsText.Line("Line_BranchRemoved", companyId, WireModule(branch.Module), branch.Dic), companyId));
        foreach (var branch in Ordered(new_.Except(old)))
            changes.Add(new SettingChange("company", path, null, BranchText(branch), SettingsText.Line("Line_BranchAdded", companyId, WireModule(branch.Module), branch.Dic), companyId));
    }

    /// <summary>
    /// Rules are keyed by participant id. A duplicate id on either side makes ToDictionary throw.
    /// </summary>
    private static void Routing(List<SettingChange> changes, IReadOnlyList<RoutingRuleV1> current, IReadOnlyList<RoutingRuleV1> proposed)
    {
        var before = current.ToDictionary(r => r.ParticipantId, StringComparer.Ordinal);
        var after = proposed.ToDictionary(r => r.ParticipantId, StringComparer.Ordinal);

        foreach (var id in before.Keys.Union(after.Keys, StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            var path = $"routing[{id}]";
            before.TryGetValue(id, out var old);
            after.TryGetValue(id, out var new_);

            if (old is not null && new_ is null)
            {
                changes.Add(new SettingChange("routing", path, TargetText(old), null, SettingsText.Line("Line_RoutingRemoved", id), old.CompanyId));
                continue;
            }

            if (old is null && new_ is not null)
            {
                // The row is attributed to the company the new rule targets.
                changes.Add(new SettingChange("routing", path, null, TargetText(new_), SettingsText.Line("Line_RoutingAdded", id, TargetLabel(new_)), new_.CompanyId));
                continue;
            }

            var o = old!;
            var n = new_!;
            // Any difference in the rule, including only its active flag, yields a changed row.
            // CompanyId is kept only when both sides target the same company, and is null
            // otherwise.
            if (o != n)
                changes.Add(new SettingChange(
                    "routing", path, TargetText(o), TargetText(n),
                    SettingsText.Line("Line_RoutingChanged", id, TargetLabel(o), TargetLabel(n)),
                    string.Equals(o.CompanyId, n.CompanyId, StringComparison.Ordinal) ? o.CompanyId : null));
        }
    }

    /// <summary>
    /// Sorts by the enum's default ordering of Module, then by Dic in ordinal order, so row order
    /// does not depend on list order.
    /// </summary>
    private static IEnumerable<BranchSettingsV1> Ordered(IEnumerable<BranchSettingsV1> branches) =>
        branches.OrderBy(b => b.Module).ThenBy(b => b.Dic, StringComparer.Ordinal);

    private static SettingsText.Localized TargetLabel(RoutingRuleV1 rule) => new(
        "Value_RoutingTarget", rule.CompanyId, WireModule(rule.Module), rule.Dic,
        new SettingsText.Localized(rule.Active ? "Value_Active" : "Value_Inactive"));

    /// <summary>
    /// Wire form: company, module, dic and state joined by slashes, for example
    /// "c1/PU/d1/inactive".
    /// </summary>
    private static string TargetText(RoutingRuleV1 rule) =>
        $"{rule.CompanyId}/{WireModule(rule.Module)}/{rule.Dic}/{(rule.Active ? "active" : "inactive")}";

    private static string BranchText(BranchSettingsV1 branch) => $"{WireModule(branch.Module)}/{branch.Dic}";

    private static SettingsText.Localized ModeLabel(CompanyMode mode) =>
        new(mode == CompanyMode.Sandbox ? "Value_ModeSandbox" : "Value_ModeLive");

    /// <summary>
    /// Every mode other than Sandbox is written as live.
    /// </summary>
    private static string WireMode(CompanyMode mode) => mode == CompanyMode.Sandbox ? "sandbox" : "live";

    /// <summary>
    /// An unlisted module value throws here, which aborts the diff that is in progress.
    /// </summary>
    private static string WireModule(ModuleId module) => module switch
    {
        ModuleId.PU => "PU",
        ModuleId.JU => "JU",
        ModuleId.SKLD => "SKLD",
        ModuleId.SERV => "SERV",
        _ => throw new ArgumentOutOfRangeException(nameof(module)),
    };
}
