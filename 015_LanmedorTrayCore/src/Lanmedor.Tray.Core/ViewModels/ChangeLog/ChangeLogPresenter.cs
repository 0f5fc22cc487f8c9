using System.Globalization;
using Lanmedor.Contracts.Settings;
using Lanmedor.Tray.Core.ViewModels.Settings;

namespace Lanmedor.Tray.Core.ViewModels.ChangeLog;

/// <summary>One row ready to render: a local timestamp, the OS account, the change.</summary>
public sealed record ChangeLogRow(string When, string Who, string What);

/// <summary>
/// Turns an append-only <see cref="ChangeLogEntryV1"/> into operator text.
///
/// Specific wording per kind is the point of the log: its whole job is answering what
/// changed and who did it.
/// </summary>
public static class ChangeLogPresenter
{
    /// <summary>
    /// 1024 * 1024 * 1024 is 1,073,741,824, which still fits in int before it widens to long. So
    /// 1,610,612,736 bytes shows as 1.5.
    /// </summary>
    const long GiB = 1024 * 1024 * 1024;

    /// <summary>One ready row: a local timestamp, the resolved operator, the change.</summary>
    public static ChangeLogRow Row(ChangeLogEntryV1 entry, TimeProvider time, CultureInfo culture)
    {
        // Every argument is dereferenced below, so null fails here rather than partway through
        // formatting.
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(culture);

        // The installer's seed row is named here, not printed raw.
        string who = IsInstallerSeed(entry)
            ? LaneText.Get("Log_Installer", culture)
            : entry.WindowsUser;

        return new ChangeLogRow(
            LaneText.LocalTime(entry.Utc, time, culture),
            who,
            Describe(entry, culture));
    }

    /// <summary>
    /// The installer's first seed of the access roster, stamped with the
    /// <c>installer</c> account and the SYSTEM SID. Matched by the exact stamp, never
    /// by category alone: an operator row says who, and must keep saying so.
    /// </summary>
    static bool IsInstallerSeed(ChangeLogEntryV1 entry)
        => string.Equals(entry.Category, "access", StringComparison.Ordinal)
            && string.Equals(entry.WindowsUser, "installer", StringComparison.Ordinal)
            && string.Equals(entry.UserSid, "S-1-5-18", StringComparison.Ordinal);

    /// <summary>
    /// One clear operator sentence for the row's category and field. Unknown
    /// categories fall back to a generic "field: old to new" line rather than hiding
    /// the entry: append-only means a newer writer's rows are still worth showing.
    /// </summary>
    public static string Describe(ChangeLogEntryV1 entry, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(culture);

        switch (entry.Category)
        {
            case "key":
                // A key field with no company id still reads with an empty id. Any state other
                // than removed or suspended, null included, reads as replaced.
                string id = Company(entry.Field, ".key") ?? string.Empty;
                return entry.New switch
                {
                    "removed" => Text("Log_KeyRemoved", id),
                    "suspended" => Text("Log_KeySuspended", id),
                    _ => Text("Log_KeyReplaced", id),
                };

            // A "root" row with any other field skips both guards and reaches the generic line.
            case "root" when entry.Field == "root":
                return Text("Log_Root", Value(entry.New, culture));

            case "root" when entry.Field == "pendingRoot":
                // A null new value means the pending move was cleared, so the old destination is
                // named.
                return entry.New is { } destination
                    ? Text("Log_PendingRootSet", destination)
                    : Text("Log_PendingRootCleared", Value(entry.Old, culture));

            case "breaker":
                // Without a company id, the raw field is shown rather than nothing.
                return Text("Log_BreakerReset", Company(entry.Field, ".identityBreaker") ?? entry.Field);

            // A routing row whose field is not "routing[...]" falls through to the generic line.
            case "routing" when Bracketed(entry.Field, "routing[", "]") is { } key:
                // Rows with both sides null, or both set, fall to the changed form, and the null
                // sides render as not set.
                return (entry.Old, entry.New) switch
                {
                    (null, { } added) => Text("Log_RoutingAdded", key, Target(added, culture)),
                    ({ }, null) => Text("Log_RoutingRemoved", key),
                    _ => Text(
                        "Log_RoutingChanged", key, Target(entry.Old, culture), Target(entry.New, culture)),
                };

            case "company":
                // A company field this presenter has no wording for still shows, through the
                // generic line.
                return CompanyLine(entry, culture) ?? Generic(entry, culture);

            // Only the exact installer stamp gets this wording. Every other access row goes
            // through the generic line.
            case "access" when IsInstallerSeed(entry):
                return Text("Log_AccessSeededByInstaller");

            default:
                return Generic(entry, culture);
        }

        string Text(string key, params object?[] args) => LaneText.Format(key, culture, args);
    }

    /// <summary>A company's own changed field, in operator words.</summary>
    static string? CompanyLine(ChangeLogEntryV1 entry, CultureInfo culture)
    {
        if (Company(entry.Field, ".mode") is { } id)
        {
            return Text("Log_CompanyMode", id, Mode(entry.Old, culture), Mode(entry.New, culture));
        }

        if (Company(entry.Field, ".branches") is { } branches)
        {
            // A branch row with no new value is a removal, and the folder comes from the old
            // value.
            return entry.New is null
                ? Text("Log_BranchRemoved", branches, Folder(entry.Old))
                : Text("Log_BranchAdded", branches, Folder(entry.New));
        }

        if (Company(entry.Field, ".keyExpiresAt") is { } expires)
        {
            return Text("Log_KeyExpiry", expires, Date(entry.New, culture));
        }

        // Added/removed rows are written with only the bare company field (no
        // sub-field), so the catch-all name match runs after the sub-field cases.
        if (Company(entry.Field, string.Empty) is { } bare)
        {
            return entry.New switch
            {
                null => Text("Log_CompanyRemoved", bare),
                "sandbox" => Text("Log_CompanyAddedSandbox", bare),
                _ => Text("Log_CompanyAdded", bare),
            };
        }

        return null;

        string Text(string key, params object?[] args) => LaneText.Format(key, culture, args);
    }

    /// <summary>The honest fallback: name the field, both values, append-only.</summary>
    static string Generic(ChangeLogEntryV1 entry, CultureInfo culture)
    {
        // Dots become underscores in the resource key, so "a.bBytes" looks up
        // "Log_Field_a_bBytes".
        string key = "Log_Field_" + entry.Field.Replace('.', '_');
        string fieldName = UiStrings.PagesC.Get(key, culture);
        // A lookup that returns its own key means there is no translation, so the raw dotted field
        // name is shown instead.
        if (string.Equals(fieldName, key, StringComparison.Ordinal))
        {
            fieldName = entry.Field;
        }

        return LaneText.Format(
            "Log_Value_Invariant",
            culture,
            fieldName,
            FieldValue(entry.Field, entry.Old, culture),
            FieldValue(entry.Field, entry.New, culture));
    }

    /// <summary>A value rendered for a human by its field's wire type.</summary>
    static string FieldValue(string field, string? value, CultureInfo culture)
    {
        if (value is null)
        {
            return LaneText.Get("Log_NotSet", culture);
        }

        // Only fields ending in "Bytes" whose value parses as an invariant integer get the GiB
        // form. Anything else falls through and is shown raw.
        if (field.EndsWith("Bytes", StringComparison.Ordinal)
            && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long bytes))
        {
            return LaneText.Format("Common_Gb_Invariant", culture, (bytes / (double)GiB).ToString("0.##", culture));
        }

        if (field.EndsWith("Percent", StringComparison.Ordinal)
            && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double percent))
        {
            // Percent fields are stored as fractions, so 0.25 shows as 25.
            return LaneText.Format("Common_Percent", culture, (percent * 100).ToString("0.##", culture));
        }

        // Only the exact lowercase "true" and "false" become On and Off.
        return value switch
        {
            "true" => LaneText.Get("Common_On", culture),
            "false" => LaneText.Get("Common_Off", culture),
            _ => value,
        };
    }

    /// <summary>An optional text value, with the shared "not set" fallback.</summary>
    static string Value(string? value, CultureInfo culture) => value ?? LaneText.Get("Log_NotSet", culture);

    /// <summary>A closed lane-mode wire value, named.</summary>
    static string Mode(string? wire, CultureInfo culture) => wire switch
    {
        "sandbox" => LaneText.Get("Log_ModeSandbox", culture),
        "live" => LaneText.Get("Log_ModeLive", culture),
        _ => Value(wire, culture),
    };

    /// <summary>A branch storage key (api/project) as the operator's folder path.</summary>
    static string Folder(string? branch) => branch?.Replace('/', '\\') ?? string.Empty;

    /// <summary>A wire timestamp as a locale-short date, or the raw text if unreadable.</summary>
    static string Date(string? utc, CultureInfo culture)
        => utc is not null
            && DateTimeOffset.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at.UtcDateTime.ToString("d", culture)
            : Value(utc, culture);

    /// <summary>A routing key's destination as its storage key plus module and branch.</summary>
    static string Target(string? target, CultureInfo culture)
    {
        if (target is null)
        {
            return Value(target, culture);
        }

        string[] parts = target.Split('/');
        // Fewer than four segments cannot hold an id, module, branch and state, so the raw text is
        // shown.
        if (parts.Length < 4)
        {
            return target;
        }

        // Everything before the last three segments is the storage key, so a key that contains
        // slashes survives. For example, "api/proj/mod/main/inactive" gives id "api/proj", module
        // "mod" and branch "main".
        string id = string.Join('/', parts[..^3]);
        string named = $"{id} · {parts[^3]} · {parts[^2]}";
        // Only the exact last segment "inactive" adds the marker. Any other state shows as the
        // plain name.
        return parts[^1] == "inactive"
            ? LaneText.Format("Log_TargetInactive", culture, named)
            : named;
    }

    /// <summary>A company field's id, from <c>companies[id].member</c>, or null.</summary>
    static string? Company(string field, string suffix)
        => Bracketed(field, "companies[", "]" + suffix);

    /// <summary>The bracketed content of a <c>prefixed[content]suffixed</c> name.</summary>
    static string? Bracketed(string field, string prefix, string suffix)
        => field.Length > prefix.Length + suffix.Length
           && field.StartsWith(prefix, StringComparison.Ordinal)
           && field.EndsWith(suffix, StringComparison.Ordinal)
            ? field[prefix.Length..^suffix.Length]
            : null;
}
