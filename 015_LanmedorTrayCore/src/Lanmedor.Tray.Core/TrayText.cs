using System.Globalization;
using Lanmedor.Settings;

namespace Lanmedor.Tray.Core;

/// <summary>The tray's two shipped languages and its own lines in both.</summary>
public static class TrayText
{
    public static readonly CultureInfo Slovak = CultureInfo.GetCultureInfo("sk");

    public static readonly CultureInfo English = CultureInfo.GetCultureInfo("en");

    /// <summary>A line of the tray's own resource set in both languages.</summary>
    public static SummaryLine Label(string key) => UiStrings.Tray.Label(key);
}

/// <summary>The words for a closed reason code, in both languages.</summary>
public static class ReasonText
{
    public static SummaryLine Resolve(string code)
    {
        var label = Lanmedor.Core.Labels.LabelCatalogue.Resolve(code);
        return new SummaryLine(label.Sk, label.En);
    }
}
