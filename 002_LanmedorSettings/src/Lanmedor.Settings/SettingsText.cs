/*
 * Produces each user-visible settings line as a pair of renderings, Slovak (sk-SK) and English
 * (en), by looking up the same resource key in both cultures. Arguments are localized one by one
 * before string.Format. Nested Localized keys, Gigabytes, bools and nulls each get their own
 * per-culture text instead of a culture-neutral ToString.
 */
using System.Globalization;
using System.Resources;

namespace Lanmedor.Settings;

/// <summary>Summary/log text for settings. EVERY rendering exists in BOTH cultures.</summary>
public static class SettingsText
{
    internal static readonly ResourceManager Resources = new(
        "Lanmedor.Settings.Resources.Settings",
        typeof(SettingsText).Assembly);

    public static CultureInfo Slovak { get; } = CultureInfo.GetCultureInfo(name: "sk-SK");

    public static CultureInfo English { get; } = CultureInfo.GetCultureInfo(name: "en");

    /// <summary>First = Slovak, second = English. Label for a bounded validation-error code.</summary>
    public static SummaryLine Label(string code)
    {
        ArgumentException.ThrowIfNullOrEmpty(code);

        var key = "Error_" + code;

        // A missing Error_ resource falls back to the raw code: if Error_root_invalid is absent,
        // both slots read "root_invalid". Format, by contrast, throws when a template is missing.
        return new SummaryLine(
            Sk: Resources.GetString(key, Slovak) ?? code,
            En: Resources.GetString(key, English) ?? code);
    }

    /// <summary>Both renderings of an action taken, with its arguments already localized.</summary>
    public static SummaryLine ActionLine(string key, params object?[] args) => Line(key, args);

    internal static SummaryLine Line(string key, params object?[] args) =>
        new(
            Sk: Format(key, Slovak, args),
            En: Format(key, English, args));

    private static string Format(string key, CultureInfo culture, object?[] args)
    {
        var template = Resources.GetString(key, culture)
                       ?? throw new InvalidOperationException($"Missing settings resource: {key}");

        var localized = new object[args.Length];
        for (var i = 0; i < args.Length; i++)
        {
            localized[i] = FormatArgument(args[i], culture);
        }

        return string.Format(culture, template, localized);
    }

    private static string FormatArgument(object? value, CultureInfo culture)
    {
        // The Localized and Gigabytes records are matched before the IFormattable and ToString
        // fallbacks, and a Localized argument recurses into Format with its own key and arguments.
        // Gigabytes divides by 2^30 and keeps at most two decimals in the culture's style. For
        // example, 1,610,612,736 bytes is 1.5, rendered "1,5" for sk-SK and "1.5" for en, and then
        // inserted into the Value_Gb_Invariant template.
        return value switch
        {
            null => Resources.GetString("Value_NotSet", culture) ?? string.Empty,
            Localized nested => Format(nested.Key, culture, nested.Args),
            Gigabytes gigabytes => Format(
                "Value_Gb_Invariant",
                culture,
                new object[] { (gigabytes.Bytes / (double)Gigabytes.BytesPerGb).ToString("0.##", culture) }),
            bool flag => Resources.GetString(flag ? "Value_On" : "Value_Off", culture) ?? string.Empty,
            IFormattable formattable => formattable.ToString(null, culture),
            _ => value.ToString() ?? string.Empty,
        };
    }

    internal sealed record Localized(string Key, params object?[] Args);

    internal sealed record Gigabytes(long Bytes)
    {
        internal const long BytesPerGb = 1024L * 1024L * 1024L;
    }
}
