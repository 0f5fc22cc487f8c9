using System.Globalization;

namespace Lanmedor.Settings;

/// <summary>
/// One difference between two setting snapshots, with its summary line and, where it
/// concerns a single company, that company's id.
/// </summary>
internal sealed record SettingChange
{
    public SettingChange(string category, string field, string? old, string? @new, SummaryLine summary, string? company = null)
    {
        Category = category;
        Field = field;
        Old = old;
        New = @new;
        Line = summary;
        CompanyId = company;
    }

    public string Category { get; }

    public string Field { get; }

    /// <summary>The value before, <see langword="null"/> for an added value or a marker row.</summary>
    public string? Old { get; }

    /// <summary>The value after, <see langword="null"/> for a removed value.</summary>
    public string? New { get; }

    public SummaryLine Line { get; }

    public string? CompanyId { get; }
}

internal static partial class SettingsDiff
{
    /// <summary>A scalar's wire text in the change log: invariant culture, booleans as
    /// <c>true</c>/<c>false</c>, <see langword="null"/> for no value.</summary>
    internal static string? Invariant<T>(T value) => value switch
    {
        null => null,
        bool flag => flag ? "true" : "false",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };
}
