using System.Globalization;
using Lanmedor.Contracts;
using Lanmedor.Ipc;
using Lanmedor.Settings;

namespace Lanmedor.Tray.Core.ViewModels.Overview;

/// <summary>
/// The state formatter. Pure functions only: the language arrives as a
/// <see cref="CultureInfo"/> and the words come from <see cref="UiStrings"/>.
///
/// The Slovak/English choice is
/// <see cref="CultureInfo.TwoLetterISOLanguageName"/> == "sk" and nothing else.
/// </summary>
public static class StateFormat
{
    /// <summary>The mark shown where a value is absent.</summary>
    public static string Dash(CultureInfo culture) => UiStrings.PagesB.Get("Value_Absent_Invariant", culture);

    /// <summary>Whether <paramref name="culture"/> selects the Slovak column.</summary>
    public static bool IsSlovak(CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        // Ordinal match on the two-letter code, so both "sk-SK" and neutral "sk" pick Slovak;
        // every other culture gets English.
        return string.Equals(culture.TwoLetterISOLanguageName, "sk", StringComparison.Ordinal);
    }

    /// <summary>
    /// The text of a two-language line for the current language.
    /// </summary>
    public static string Text(SummaryLine line, CultureInfo culture) =>
        IsSlovak(culture) ? line.Sk : line.En;

    /// <summary>
    /// The words for a reason code; an absent code is the dash.
    /// </summary>
    public static string Reason(string? code, CultureInfo culture) =>
        string.IsNullOrEmpty(code) ? Dash(culture) : Text(ReasonText.Resolve(code), culture);

    /// <summary>A count, or the dash where the snapshot carries none.</summary>
    public static string Count(long? value, CultureInfo culture) =>
        value is long count ? count.ToString("N0", culture) : Dash(culture);

    /// <summary>
    /// A percentage, rounded to a whole number (midpoint away from zero).
    /// </summary>
    public static string Percent(double? value, CultureInfo culture) =>
        value is double number
            ? UiStrings.PagesB.Format("Format_Percent", culture, Math.Round(number, MidpointRounding.AwayFromZero))
            : Dash(culture);

    /// <summary>
    /// An age in seconds, shown as under a minute, minutes, hours or days.
    /// </summary>
    public static string Age(long? seconds, CultureInfo culture)
    {
        if (seconds is not long value)
        {
            return Dash(culture);
        }
        // Negative ages clamp to zero and so read as under a minute.
        var span = TimeSpan.FromSeconds(Math.Max(0, value));
        // 59 seconds is still under a minute; 60 seconds moves to minutes.
        if (span.TotalMinutes < 1)
        {
            return UiStrings.PagesB.Get("Format_AgeUnderMinute_Invariant", culture);
        }
        if (span.TotalHours < 1)
        {
            // Casts truncate: 119 seconds shows 1 minute, 5,399 seconds shows 89 minutes.
            return UiStrings.PagesB.Format("Format_AgeMinutes_Invariant", culture, (int)span.TotalMinutes);
        }
        // 23 hours 59 minutes still shows 23 hours; 24 hours and up show whole days.
        return span.TotalDays < 1
            ? UiStrings.PagesB.Format("Format_AgeHours_Invariant", culture, (int)span.TotalHours)
            : UiStrings.PagesB.Format("Format_AgeDays_Invariant", culture, (int)span.TotalDays);
    }

    /// <summary>A past instant, in relative form while it is less than a day old.</summary>
    public static string Ago(DateTimeOffset? atUtc, DateTimeOffset nowUtc, TimeZoneInfo zone, CultureInfo culture)
    {
        if (atUtc is not DateTimeOffset at)
        {
            return Dash(culture);
        }
        var gap = nowUtc - at;
        // A negative gap, meaning an instant later than nowUtc, also lands here and reads as now.
        if (gap < TimeSpan.FromMinutes(1))
        {
            return UiStrings.PagesB.Get("Format_AgoNow", culture);
        }
        if (gap < TimeSpan.FromHours(1))
        {
            return UiStrings.PagesB.Format("Format_AgoMinutes", culture, (int)gap.TotalMinutes);
        }
        // From one day on, the relative form gives way to the local date and time.
        return gap < TimeSpan.FromDays(1)
            ? UiStrings.PagesB.Format("Format_AgoHours", culture, (int)gap.TotalHours)
            : LocalDateTime(at, nowUtc, zone, culture);
    }

    /// <summary>
    /// An absolute instant in the given zone: the time alone for today, else date and time.
    /// </summary>
    public static string LocalDateTime(DateTimeOffset? atUtc, DateTimeOffset nowUtc, TimeZoneInfo zone, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(zone);
        if (atUtc is not DateTimeOffset at)
        {
            return Dash(culture);
        }
        var local = TimeZoneInfo.ConvertTime(at, zone);
        // "Today" is the day containing nowUtc in the same zone, not the UTC day.
        var today = TimeZoneInfo.ConvertTime(nowUtc, zone).Date;
        return local.Date == today
            ? UiStrings.PagesB.Format("Format_TodayAt", culture, local.ToString("t", culture))
            : local.ToString("g", culture);
    }

    /// <summary>A date alone, in the given zone.</summary>
    public static string Date(DateTimeOffset? atUtc, TimeZoneInfo zone, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(zone);
        return atUtc is DateTimeOffset at
            ? TimeZoneInfo.ConvertTime(at, zone).ToString("d", culture)
            : Dash(culture);
    }

    /// <summary>A day span with the plural form the language needs.</summary>
    public static string Days(int days, CultureInfo culture) =>
        UiStrings.PagesB.Format(days == 1
                ? "Format_Days_One"
                : IsSlovak(culture) && days is >= 2 and <= 4
                    ? "Format_Days_Few"
                    : "Format_Days_Many",
            culture,
            days);

    /// <summary>
    /// Whole days until a deadline, rounded up and never below zero.
    /// </summary>
    public static int? DaysUntil(DateTimeOffset? atUtc, DateTimeOffset nowUtc)
    {
        if (atUtc is not DateTimeOffset at)
        {
            return null;
        }
        // Ceiling then clamp: 1.2 days left gives 2, and a deadline already past gives 0.
        var remaining = (at - nowUtc).TotalDays;
        return (int)Math.Max(0, Math.Ceiling(remaining));
    }

    /// <summary>
    /// The company mode in words: sandbox or live.
    /// </summary>
    public static string Mode(CompanyMode mode, CultureInfo culture) =>
        UiStrings.PagesB.Get(mode == CompanyMode.Sandbox ? "Mode_Sandbox" : "Mode_Live", culture);

    /// <summary>
    /// The one mapping from a service failure to its user-facing words, so the cockpit
    /// never shows a .NET type name. Anything not recognized yields null.
    /// </summary>
    public static string? Fault(Exception fault, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(fault);
        // Arms are tried in order, so an IpcTimeoutException gets the timeout reason even if it is
        // also a TimeoutException; any other fault returns null.
        return fault switch
        {
            IpcTimeoutException => Reason("ipc_timeout", culture),
            IOException or TimeoutException => UiStrings.Tray.Get("ServiceUnreachable", culture),
            _ => null,
        };
    }
}
