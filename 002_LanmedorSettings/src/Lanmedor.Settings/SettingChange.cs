using System.Globalization;

namespace Lanmedor.Settings;

/// <summary>
/// One difference between two setting snapshots, with its summary line and, where it
/// concerns a single company, that company's id.
/// </summary>
internal sealed record SettingChange(string Category, string Field, string? Old, string? New, SummaryLine Line, string? CompanyId = null);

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
